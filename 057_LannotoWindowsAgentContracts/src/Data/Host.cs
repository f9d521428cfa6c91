/*
 * Describes a host: its id, name, label, address, version, type, operating system and connection
 * details.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class Host
    {
        public string Id { get; set; }

        public string HostName { get; set; }

        public HostType HostType { get; set; }

        public HostConnectionDetails HostConnectionDetails { get; set; }

        public string HostLabel { get; set; }

        public string HostAddress { get; set; }

        public string Version { get; set; }

        public HostOperatingSystemTypes HostOperatingSystemType { get; set; }
    }
}
