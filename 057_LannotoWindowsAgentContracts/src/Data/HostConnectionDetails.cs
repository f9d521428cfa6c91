/*
 * Holds the ports, domain and credentials used to connect to a host.
 */
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class HostConnectionDetails
    {
        public IEnumerable<int> HostPorts { get; set; }

        public string Domain { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
