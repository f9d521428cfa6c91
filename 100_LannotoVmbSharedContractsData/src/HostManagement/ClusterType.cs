using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    /// <summary>
    /// Unknown is value 0; Proxmox comes last to keep earlier numbers stable.
    /// </summary>
    [DataContract]
    public enum ClusterType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        HyperV,
        [EnumMember]
        VmWare,
        [EnumMember]
        StandaloneHost,
        [EnumMember]
        Proxmox,
        [EnumMember]
        Numi,
        [EnumMember]
        Cluster,
        // The offsite server library's (264) names: a standalone host, a Windows Server failover (Hyper-V) cluster.
        Standalone = StandaloneHost,
        Wsfc = HyperV,
        // The job handler's (281) name for "any type" (no filter).
        None = Unknown,
        // Appended for the engine (221), which names them.
        [EnumMember] Vcenter = 7,
        [EnumMember] VirtualMachines = 8,
        [EnumMember] Manual = 9,
        [EnumMember] HyperVforLinux = 10,
        [EnumMember] Hci = 11
    }
}
