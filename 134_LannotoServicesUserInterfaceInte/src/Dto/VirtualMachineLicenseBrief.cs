/*
 * Links one virtual machine, identified by id, host, cluster, system id and name, to a license id
 * and a nested LicenseDetailsBrief, all serialized as data members.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class VirtualMachineLicenseBrief
  {

    [DataMember]
    public String VirtualMachineId { get; set; }
    [DataMember]
    public String VirtualMachineHostId { get; set; }
    [DataMember]
    public String VirtualMachineName { get; set; }
    [DataMember]
    public String VirtualMachineLicenseId { get; set; }
    [DataMember]
    public String VirtualMachineClusterId { get; set; }
    [DataMember]
    public String VirtualMachineSystemId { get; set; }
    [DataMember]
    public LicenseDetailsBrief License { get; set; }
  }
}
