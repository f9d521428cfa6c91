/*
 * Describes one virtual machine together with the cluster and host it belongs to, in a form that
 * data contract serialization can send.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class VirtualMachineBrief
  {
    [DataMember]
    public String ClusterId { get; set; }
    [DataMember]
    public String HostId { get; set; }
    [DataMember]
    public Int32 HostType { get; set; }
    [DataMember]
    public Int32 HostOperatingSystem { get; set; }
    [DataMember]
    public String HostDescription { get; set; }
    [DataMember]
    public String HostLabel { get; set; }
    [DataMember]
    public String HostAddress { get; set; }

    /// <summary>
    /// Does no work, so every property starts at its default: null for strings and 0 for the Int32
    /// fields.
    /// </summary>
    public VirtualMachineBrief()
    {
    }

    [DataMember]
    public String VirtualMachineSystemId { get; set; }
    [DataMember]
    public String VirtualMachineId { get; set; }
    [DataMember]
    public String VirtualMachineType { get; set; }
    [DataMember]
    public String VirtualMachineName { get; set; }
  }
}
