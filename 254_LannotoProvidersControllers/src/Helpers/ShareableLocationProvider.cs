/*
 * Decides whether a backup location has to be shared before an operation can reach it, by
 * comparing the host running the operation with the host the location is attached to. A host
 * address equal to "localhost" in any case means the operation runs on the agent. A location whose
 * ConnectedToHost is null counts as attached to the agent. Every input is traced before the
 * decision so the chosen branch can be followed in the log.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Controllers.Helpers
{
    using System;
    using System.Reflection;

    public class ShareableLocationProvider : IShareableLocationProvider
    {
        private readonly ILogProvider logProvider;

        /// <summary>
        /// The logger is optional; null becomes BlankLogProvider.
        /// </summary>
        public ShareableLocationProvider(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();
        }


        /// <summary>
        /// Share is not necessary when the location is on the same host as the operation is running
        /// </summary>
        /// <param name="host">The Host executing the operation</param>
        /// <param name="localBackupLocation">The target backup location for the operation</param>
        public bool MustShare(Host host, LocalBackupLocation localBackupLocation)
        {
            if (host != null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "host.HostAddress: " + host.HostAddress);
            }
            if (localBackupLocation.ConnectedToHost != null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost.HostAddress: " + localBackupLocation.ConnectedToHost.HostAddress);
            }
            else
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost is NULL");
            }

            // Three cases return true: agent-run with the location on another host; remote-run
            // with the location on the agent; remote-run with the location on a different host.
            // The last comparison is exact and case-sensitive, so host "HV1" and location host
            // "hv1" still count as different and return true.
            if (host.HostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase)  && localBackupLocation.ConnectedToHost != null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Must share since operation is running on agent but location is connected somewhere else");
                return true;
            }
            else if (!host.HostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) && localBackupLocation.ConnectedToHost == null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Must share since operation is not running on agent but location is connected to agent");
                return true;
            }
            else if (!host.HostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) && localBackupLocation.ConnectedToHost != null && !host.HostAddress.Equals(localBackupLocation.ConnectedToHost.HostAddress))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Must share since operation is not running on agent and location is connected to a different machine than the one running the operation");
                return true;
            }
            // Reached only for agent-run with an agent location, or remote-run with a location on
            // the same address.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"No need to share location since it is on the same host as the machine running the operation");
            return false;
        }
    }
}
