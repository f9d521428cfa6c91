/*
 * Extension methods that turn shared controller and host-management enums into this provider's
 * types. ToReplicationSummaryStatus folds a result and an attachment flag into one summary status.
 * ToHostType sorts a host operating system into a host type and falls back on the enum's numeric
 * order for values it does not name.
 */
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.ReplicationSummary.Helpers
{
    public static class Map
    {
        /// <summary>
        /// An attached VM takes priority: when isVmAttached is true the result is ignored, so
        /// Failed with true still yields VmAttached.
        /// </summary>
        public static ReplicationSummaryStatus ToReplicationSummaryStatus(this BaseResult result, bool isVmAttached)
        {
            if (isVmAttached)
            {
                return ReplicationSummaryStatus.VmAttached;
            }

            switch (result)
            {
                case BaseResult.Success:
                    return ReplicationSummaryStatus.Success;
                case BaseResult.SuccessWithWarnings:
                    return ReplicationSummaryStatus.SuccessWithWarnings;
                // NotAvailable and Corrupted have no status of their own and are reported as
                // Incomplete, as is any value not listed here.
                case BaseResult.Incomplete:
                case BaseResult.NotAvailable:
                case BaseResult.Corrupted:
                    return ReplicationSummaryStatus.Incomplete;
                case BaseResult.Failed:
                    return ReplicationSummaryStatus.Failed;
                default:
                    return ReplicationSummaryStatus.Incomplete;
            }
        }

        /// <summary>
        /// The named values fall into three groups: the WindowsVirtualServer values give VMWare,
        /// the WindowsClient values give HyperVStandaloneHost and the WindowsServer values give
        /// HyperVHostCluster.
        /// </summary>
        public static Vmb.SharedContracts.Data.Config.HostType ToHostType(this Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOsType)
        {
            switch (hostOsType)
            {
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsVirtualServer2008:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsVirtualServer2008R2:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsVirtualServer2012:
                    return Vmb.SharedContracts.Data.Config.HostType.VMWare;
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient7:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient8:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient8_1:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient10:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient11:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient12:
                    return Vmb.SharedContracts.Data.Config.HostType.HyperVStandaloneHost;
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2008:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2008R2:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2012:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2012R2:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2019:
                case Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2022:
                    return Vmb.SharedContracts.Data.Config.HostType.HyperVHostCluster;
            }

            // Values outside the switch are judged by their numeric position. Anything at or above
            // WindowsServer2008 counts as a cluster host and anything below counts as a standalone
            // host, so the result depends on the enum's member order.
            if (hostOsType >= Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2008)
            {
                return Vmb.SharedContracts.Data.Config.HostType.HyperVHostCluster;
            }

            return Vmb.SharedContracts.Data.Config.HostType.HyperVStandaloneHost;
        }
    }
}
