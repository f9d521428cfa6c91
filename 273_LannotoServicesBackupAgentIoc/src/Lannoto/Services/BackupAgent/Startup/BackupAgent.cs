/*
 * Inner Topshelf service control that starts and stops the injected worker and sends any exception
 * to the log provider's trace instead of letting it reach the host.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Workers;
using System;
using System.Reflection;
using Topshelf;

namespace Lannoto.Services.BackupAgent.Startup
{
    public class BackupAgent : ServiceControl
    {
        private readonly ILogProvider logProvider;
        private readonly IWorker backupAgentWorker;

        /// <summary>
        /// Both dependencies are required; a null for either is rejected at construction.
        /// </summary>
        public BackupAgent(ILogProvider logProvider, IWorker backupAgentWorker)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }
            if (backupAgentWorker == null)
            {
                throw new ArgumentNullException("backupAgentWorker");
            }
            this.logProvider = logProvider;
            this.backupAgentWorker = backupAgentWorker;
        }

        /// <summary>
        /// Returns true even when the worker throws. Topshelf then treats the start as successful,
        /// and the failure shows only in the trace.
        /// </summary>
        public bool Start(HostControl hostControl)
        {
            try
            {
                backupAgentWorker.Start();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
            return true;
        }

        /// <summary>
        /// Follows the same pattern as Start: a failing worker Stop is traced and still reported to
        /// Topshelf as stopped.
        /// </summary>
        public bool Stop(HostControl hostControl)
        {
            try
            {
                backupAgentWorker.Stop();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
            return true;
        }
    }
}
