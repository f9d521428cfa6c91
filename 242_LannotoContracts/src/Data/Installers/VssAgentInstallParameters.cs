/*
 * Holds host and VM identifiers plus credentials as the parameters for a VSS agent install.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.Installers
{
    public class VssAgentInstallParameters
    {
        public string HostId { get; set; }
        public string VmDbId { get; set; }
        public string VmSystemId { get; set; }
        public NetworkCredential Credentials { get; set; }

        public VssAgentInstallParameters()
        {
            // Credentials starts non-null, so callers can set its fields right after construction
            // without a null check.
            Credentials = new NetworkCredential();
        }
    }
}
