/*
 * Pairs a virtual disk path with an Int32 id, unlike the string id in VirtualDiskContentsBrief.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class VirtualDiskInfoBrief
  {
    [DataMember]
    public Int32 VirtualDiskId { get; set; }
    [DataMember]
    public String VirtualDiskPath { get; set; }
  }
}
