namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;
  using WelleRix.Contracts.Dto;

  /// <summary>
  /// Identifies one virtual machine together with its host and cluster.
  /// </summary>
  [DataContract]
  public class ClusterVmIdentifierBrief
  {
    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    public int HostType { get; set; }

    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public string HostLabel { get; set; }

    /// <summary>
    ///   The system id (which is the GUID from the vm's own perspective), this is primarily used by Hyper-V.
    /// </summary>
    /// <remarks>
    ///   It's important to note that VirtualMachine.SystemId on Vmware is the moref ID (vmware id).
    /// </remarks>
    [DataMember]
    public string VirtualMachineSystemId { get; set; }

    /// <summary>
    /// The database id, as distinct from VirtualMachineSystemId above, whose meaning depends on the
    /// host type.
    /// </summary>
    [DataMember]
    public string VirtualMachineDbId { get; set; }

    /// <summary>
    ///   Friendly Name for the virtual machine.
    /// </summary>
    [DataMember]
    public string VirtualMachineName { get; set; }
  }
}
