/*
 * A static table of sub-agent startup settings. Each entry gives a service node, an installed
 * service name, a port, a VDDK version and the host OS types it serves. AllConfigs keeps a null at
 * index 0, so its entries sit at indexes 1 and 2. Those indexes match the values of
 * BackupAgentNodes.N1 (1) and N2 (2). NonNullConfigs is the same sequence with the null left out.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.BackupAgents
{
    public class BackupAgentStartupConfiguration
    {
        /// <summary>
        /// Each table entry sets this to a GUID string.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The node this sub-agent runs as; the table uses N1 and N2.
        /// </summary>
        public BackupAgentNodes ServiceNode { get; set; }

        public string InstalledServiceName { get; set; }

        /// <summary>
        /// The table gives 36021 for N1 and 36022 for N2.
        /// </summary>
        public int Port { get; set; }

        // The VDDK version we are using (such as 6.5 or 8.0)
        public int VddkMajor { get; set; }
        /// <summary>
        /// Read together with VddkMajor: 6 and 5 give 6.5 for N1, and 8 and 0 give 8.0 for N2.
        /// </summary>
        public int VddkMinor { get; set; }

        /// <summary>
        /// The two lists in the table share no OS type, so each listed type belongs to exactly one
        /// sub-agent.
        /// </summary>
        public List<HostOperatingSystemType> SupportedOsTypes { get; set; }

        /// <summary>
        /// Slot 0 is null. Code that reads this list by index or loops over all of it must handle
        /// that slot.
        /// </summary>
        public static readonly IReadOnlyList<BackupAgentStartupConfiguration> AllConfigs = new[]
        {
            null,
            new BackupAgentStartupConfiguration
            {
                Id = "e07457b3-db19-4f40-b8a8-c928d6f155db",
                ServiceNode = BackupAgentNodes.N1,
                InstalledServiceName = "Vellarel.VMBackup.SubAgent1",
                Port = 36021,
                VddkMajor = 6, VddkMinor = 5,
                SupportedOsTypes = new List<HostOperatingSystemType>
                {
                    HostOperatingSystemType.WindowsServer2008,
                    HostOperatingSystemType.WindowsServer2008R2,
                    HostOperatingSystemType.WindowsVista,
                    HostOperatingSystemType.WindowsServer2012,
                    HostOperatingSystemType.WindowsServer2012R2,
                    HostOperatingSystemType.WindowsServer2016,
                    HostOperatingSystemType.WindowsServer2019,
                    HostOperatingSystemType.Linux,
                    HostOperatingSystemType.LinuxWindowsControlledNas,
                    HostOperatingSystemType.LinuxDeviceControlledNas,
                    HostOperatingSystemType.NutanixHypervisor,
                    HostOperatingSystemType.VmwareVsan,
                },
            },
            new BackupAgentStartupConfiguration
            {
                Id = "1514684a-f4e6-411b-8353-0928131a6532",
                ServiceNode = BackupAgentNodes.N2,
                InstalledServiceName = "Vellarel.VMBackup.SubAgent2",
                Port = 36022,
                VddkMajor = 8, VddkMinor = 0,
                SupportedOsTypes = new List<HostOperatingSystemType>
                {
                    HostOperatingSystemType.WindowsServer2022,
                    HostOperatingSystemType.WindowsServer2025,
                    HostOperatingSystemType.WindowsServer2026,
                }
            },
        };

        /// <summary>
        /// Static initialisers run in text order. This line must stay below AllConfigs, or Where
        /// would get a null source and throw.
        /// </summary>
        public static readonly IReadOnlyList<BackupAgentStartupConfiguration> NonNullConfigs = AllConfigs.Where(x => x != null).ToArray();

        /// <summary>
        /// The object initialisers in AllConfigs call this constructor.
        /// </summary>
        public BackupAgentStartupConfiguration()
        {
        }
    }
}
