using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// Unknown is value 0; Proxmox was placed last so earlier values keep their numbers.
    /// </summary>
    [DataContract]
    public enum HostType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        HyperV,
        [EnumMember]
        VmWare,
        [EnumMember]
        PhysicalServer,
        [EnumMember]
        Proxmox,
        [EnumMember]
        LannotoDrive,
        [EnumMember]
        Offsite,
        [EnumMember]
        AmsaHost,
        [EnumMember]
        BackupAgent,
        [EnumMember]
        File,
        [EnumMember]
        DiskLocation,
        // The kinds of an account's replication host link: its default local host, or a
        // recovery host.
        [EnumMember]
        Local,
        [EnumMember]
        Recovery,
        // Appended for the callers that name them; VMWare is the older spelling of VmWare. The
        // new kinds take values after the MSP client's (20 and up).
        VMWare = VmWare,
        [EnumMember]
        HyperVStandaloneHost = 21,
        [EnumMember]
        HyperVHostCluster = 22,
        [EnumMember]
        DedicatedHost = 23,
        [EnumMember]
        WindowsRemoteAgent = 24,
        // The MSP configuration provider's spellings of VmWare and HyperVStandaloneHost.
        VmwareHost = VmWare,
        HyperVStandAlone = HyperVStandaloneHost,
        // The job scheduler's (250) names for a Hyper-V host.
        HypervServer = HyperV,
        HvHost = HyperV,
        // The MSP client's (294) spellings.
        HyperVStandalone = HyperVStandaloneHost,
        HypervCluster = HyperVHostCluster,
        Vmware = VmWare,
        // Appended for the MSP client (294), which names them.
        [EnumMember] ESXI = 13,
        [EnumMember] VCENTER = 14,
        [EnumMember] HYPERVISOR = 15,
        [EnumMember] UNDEFINED = 16,
        [EnumMember] AgentLocal = 17,
        [EnumMember] M365 = 18,
        [EnumMember] Cloud = 19,
        [EnumMember]
        VMM = 20,
        // The snapshot garbage collector's (268) name for the Hyper-V hosts whose VMs it snapshots.
        VirtualMachine = HyperV,
        // The config sync's (168) name for a Proxmox host.
        PROXY = Proxmox,
        // The job handler's (281) names; Stub is a host no other part names (appended).
        VMware = VmWare,
        WINDOWS = HyperV,
        Server = PhysicalServer,
        [EnumMember] Stub = 50,
        // Appended for the restore details provider (218), which names it.
        [EnumMember] Nutanix = 51,
        // The instant boot providers' (217) names for the host kinds.
        HyperVHost = HyperV,
        VmWareHost = VmWare,
        ProxmoxHost = Proxmox,
        MSHVHostType = HyperV,
        VMwareHostType = VmWare,
        ProxmoxHostType = Proxmox,
        // The offsite server library's (264) names.
        ESXi = ESXI,
        Hyperv = HyperV,
        VCenter = VCENTER,
        vCenter = VCENTER,
        // The offsite server library's (264) names.
        VmwHost = VmWare,
        // Appended for the engine (221), which names them.
        [EnumMember] Windows = 52,
        [EnumMember] AzureStorage = 53,
        [EnumMember] VMwareESXiHyperVAgent = 54,
        [EnumMember] VirtualizationServer = 55,
        [EnumMember] ARI = 56,
        [EnumMember] HyperV2008 = 57,
        [EnumMember] HyperV2012Or2012R2 = 58,
        [EnumMember] Host = 59,
        [EnumMember] PRIMARY = 60,
        [EnumMember] External = 61,
        [EnumMember] GenericHost = 62,
        [EnumMember] System = 63
    }
}
