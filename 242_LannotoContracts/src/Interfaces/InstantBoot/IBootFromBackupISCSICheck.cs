/*
 * iSCSI helpers for boot from backup: checking candidate ports, cleaning up open portals into a
 * record of what was removed, and finding a local IP address.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Contracts.Interfaces.InstantBoot
{
    public interface IBootFromBackupISCSICheck
    {
        int[] ISCSIPortalExists(InstantBootParameters parameters, int[] ports);
        void CleanupISCSI(OpenIscsiPortsInfo info, out OpenIscsiPortsInfo removed);
        string LocalIPAddress(HostBase host = null);
    }
}
