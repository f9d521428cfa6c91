using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    /// <summary>
    /// Numbers are grouped with gaps: Windows 10 to 16, vSphere from 50 by major and minor version
    /// (VSphere67 is 67), and Proxmox83 is 10803.
    /// </summary>
    [DataContract]
    public enum HostOperatingSystemType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Unknown1 = 1,
        [EnumMember]
        Unknown2 = 2,
        [EnumMember]
        WindowsClient = 10,
        [EnumMember]
        UnsupportedWindowsServer = 11,
        [EnumMember]
        WindowsServer2008R2 = 12,
        [EnumMember]
        WindowsServer2012 = 13,
        [EnumMember]
        WindowsServer2012R2 = 14,
        [EnumMember]
        WindowsServer2016 = 15,
        [EnumMember]
        WindowsServerBuild1709 = 16,
        [EnumMember]
        VSphere50 = 50,
        [EnumMember]
        VSphere51 = 51,
        [EnumMember]
        VSphere55 = 55,
        [EnumMember]
        VSphere60 = 60,
        [EnumMember]
        VSphere65 = 65,
        [EnumMember]
        VSphere67 = 67,
        [EnumMember]
        VSphere70 = 70,
        [EnumMember]
        VSphere80 = 80,
        [EnumMember]
        VSphere90 = 90,
        /// <summary>
        /// This value falls far outside the vSphere range, so no range check meant for vSphere
        /// numbers matches it.
        /// </summary>
        [EnumMember]
        Proxmox83 = 10803,
        [EnumMember]
        WindowsServer2008 = 17,
        [EnumMember]
        WindowsVista = 18,
        [EnumMember]
        WindowsServer2019 = 19,
        [EnumMember]
        WindowsServer2022 = 20,
        [EnumMember]
        WindowsServer2025 = 21,
        [EnumMember]
        WindowsServer2026 = 22,
        [EnumMember]
        Linux = 30,
        [EnumMember]
        LinuxWindowsControlledNas = 31,
        [EnumMember]
        LinuxDeviceControlledNas = 32,
        [EnumMember]
        NutanixHypervisor = 40,
        [EnumMember]
        VmwareVsan = 41,
        [EnumMember]
        WindowsGeneric,
        /// <summary>
        /// A Windows agent host running Azure Stack HCI.
        /// </summary>
        [EnumMember]
        AgentWindowsAzsHci = 23,
        /// <summary>
        /// A Windows Server 2016 Hyper-V host whose disks were backed up as flat images through
        /// the Microsoft VHDX backup plugin.
        /// </summary>
        [EnumMember]
        Server2016_MicrosoftVhdxBackupPlugin = 24,
        /// <summary>
        /// As Server2016_MicrosoftVhdxBackupPlugin, with changes tracked by Resilient Change
        /// Tracking (RCT).
        /// </summary>
        [EnumMember]
        Server2016_RCT_MicrosoftVhdxBackupPlugin = 25,
        // Windows Hyper-V hosts, below 50 with the other Windows hosts.
        [EnumMember]
        WindowsHyperVHost = 26,
        [EnumMember]
        WindowsHyperVHost10 = 27,
        [EnumMember]
        WindowsNanoServer = 28,
        [EnumMember]
        WindowsNanoServer2016 = 29,
        [EnumMember]
        Hyper_V = 35,
        // Just above the Windows values (all below 49): the backup provider (254) takes hosts
        // from WindowsServer2012 up to it as Hyper-V hosts.
        [EnumMember]
        WSConnectorMin = 49,
        // Linux distributions, at 100 and above, outside the Windows and vSphere ranges.
        [EnumMember]
        UltimateCore = 100,
        [EnumMember]
        Unbuntu = 101,
        [EnumMember]
        CentOs = 102,
        [EnumMember]
        RedHat = 103,
        // VMware releases by code name, in the vSphere range above VSphere51.
        [EnumMember]
        VmwareESXiCitadel1 = 52,
        [EnumMember]
        VmwareESXiCitadel1u1 = 53,
        [EnumMember]
        VmwareESXiCitadel1u2 = 54,
        [EnumMember]
        VmwareESXiCitadel1u3 = 56,
        [EnumMember]
        VmwareVcenterCitadel1GenericeVC = 57,
        [EnumMember]
        VmwareVcenterCitadel1u1 = 58,
        [EnumMember]
        VmwareVcenterCitadel1u2 = 59,
        [EnumMember]
        VmwareVcenterCitadel1u3 = 61,
        [EnumMember]
        VmwareESXiClearwater = 62,
        [EnumMember]
        VmwareVcenterClearwater = 63,
        // Hyper-V replication targets: 2012R2 Core and Windows 10 close the supported range that
        // starts at WindowsServer2012R2.
        [EnumMember]
        WindowsServer2012R2Core = 33,
        [EnumMember]
        Windows10 = 34,
        // Appended for the callers that name them (values chosen in this build: Windows kinds inside the
        // Windows range below 50, the Elastic Linux NAS with the Linux distributions).
        [EnumMember]
        Windows = 36,
        [EnumMember]
        WindowsClient7 = 37,
        [EnumMember]
        WindowsClient8 = 38,
        [EnumMember]
        WindowsClient8_1 = 39,
        [EnumMember]
        WindowsClient10 = 43,
        [EnumMember]
        WindowsClient11 = 44,
        [EnumMember]
        WindowsClient12 = 45,
        [EnumMember]
        WindowsVirtualServer2008 = 46,
        [EnumMember]
        WindowsVirtualServer2008R2 = 47,
        [EnumMember]
        WindowsVirtualServer2012 = 48,
        [EnumMember]
        LinuxElastic = 104,
        // No operating system given: the connection managers' default, where any local agent serves.
        [EnumMember]
        NullType = -1,
        // The job scheduler (250) groups backups of Hyper-V hosts from 2016 to 2019.
        HyperVWin2016 = WindowsServer2016,
        HyperVWin2019 = WindowsServer2019,
        // The agent installer's (255) server kinds; values chosen in this build in a free slot below 10.
        [EnumMember]
        Server_2008_R2_or_Newer = 7,
        [EnumMember]
        Server_FailoverCluster_2008_or_Newer = 8,
        [EnumMember]
        Server_2019_or_Newer = 9,
        // The VSS manager's (268) names for its host generations: down-level 2008 hosts (no CBT,
        // below every later server), 2012 hosts and non-clustered Windows 8 hosts.
        Win2008 = WindowsServer2008R2,
        Win2012 = WindowsServer2012,
        Win8NotClustered = WindowsClient8,
        // The snapshot queue's (276) names for the server generations it groups, in the order
        // its range check relies on.
        Win2008R2Std = WindowsServer2008R2,
        Win2012Std = WindowsServer2012,
        Win2012R2Std = WindowsServer2012R2,
        // The config sync's (168) spelling of the Ubuntu distribution.
        Ubuntu = Unbuntu,
        // The job handler (281) runs jobs of container hosts one at a time (value chosen in this build).
        [EnumMember] Container = 120,
        // The backup agent's (259) default before the host reports its system: a Windows host.
        Microsoft = Windows,
        // The offsite server library's (264) name; a Windows client below the host range.
        Windows8 = Windows,
    }
}
