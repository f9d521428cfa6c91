/*
 * Serializable data contract that groups a cluster id, host identity, type, operating system, name
 * and label, and a virtual machine's ids and name.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.ReplicationSummary
{
  [DataContract]
  public class InfrastructureSummary
  {
    /// <summary>
    /// Only Id states IsRequired = false explicitly; the other members use the DataMember default,
    /// which is also not required.
    /// </summary>
    [DataMember(IsRequired = false)]
    public string Id { get; set; }

    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    public HostType HostType { get; set; }

    [DataMember]
    public HostOperatingSystemType HostOperatingSystemType { get; set; }

    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public string HostLabel { get; set; }

    [DataMember]
    public string VirtualMachineId { get; set; }

    [DataMember]
    public string VirtualMachineSystemId { get; set; }

    [DataMember]
    public string VirtualMachineName { get; set; }
  }
}
