using System;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.ControllersV5.Helpers
{
    /// <summary>
    /// Decides whether a backup location has to be shared so that the machine running a job can
    /// reach it. VMware hosts never need sharing.
    /// </summary>
    public class ShareableLocationProvider: IShareableLocationProvider
    {

        private readonly ILogProvider logProvider;

        public ShareableLocationProvider(ILogProvider logProvider = null)
        {
            // Falls back to a blank logger so the Trace calls below never need a null check.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        public bool MustShare(Host host, LocalBackupLocation localBackupLocation)
        {

            if (host != null)
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "host.HostAddress: " + host.HostAddress);
            // The null check above guards only the trace; a null host still throws here.
            if (host.HostType == HostType.vCenter)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No need to share since host is VMware");
                return false;
            }

            // A null ConnectedToHost means the location is provided by the local agent itself.
            if (localBackupLocation.ConnectedToHost != null)
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost.HostAddress: " + localBackupLocation.ConnectedToHost.HostAddress);
            else
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost is NULL");

            //Sharing is needed when a job that is being ran on the local agent needs to save a VM to a location that is not local
            if (host.HostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) && localBackupLocation.ConnectedToHost != null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Must share since operation is running on agent but location is connected somewhere else"));
                return true;
            }

            //Sharing is needed when a job that is being ran on a server that isnt the current agent needs to save a vm to a location provided by the agent
            if (!host.HostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) && localBackupLocation.ConnectedToHost == null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Must share since operation is not running on agent but location is connected to agent"));
                return true;
            }

            //Sharing is needed when a job that is being ran on a server that isnt the current agent and to save a vm to a location provided by an agent that isnt the same one that is running the job
            if (!host.HostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) && localBackupLocation.ConnectedToHost != null && !host.HostAddress.Equals(localBackupLocation.ConnectedToHost.HostAddress))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Must share since operation is not running on agent and location is connected to a different machine than the one running the operation"));
                return true;
            }

            // Reached when the job runs on the agent against an agent location, or runs remotely
            // against a location on the same host address.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("No need to share location since it is on the same host as the machine running the operation"));
            return false;



        }



    }
}
