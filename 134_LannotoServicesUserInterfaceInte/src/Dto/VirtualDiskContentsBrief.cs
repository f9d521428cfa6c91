/*
 * Pairs a virtual disk id, held as a string, with a directory path for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class VirtualDiskContentsBrief
  {
    [DataMember]
    public String VirtualDiskId { get; set; }
    [DataMember]
    public String DirectoryPath { get; set; }
  }
}
