/*
 * Groups three strings (a virtual machine system id, a decryption key and EcHash) for
 * serialization, with no checks of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class ValidateDecryptionKeyBrief
  {
    [DataMember]
    public String VirtualMachineSystemId { get; set; }
    [DataMember]
    public String DecryptionKey { get; set; }
    [DataMember]
    public String EcHash { get; set; }
  }
}
