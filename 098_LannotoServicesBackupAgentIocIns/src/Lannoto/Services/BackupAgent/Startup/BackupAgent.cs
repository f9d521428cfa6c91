/*
 * Topshelf service control that forwards start and stop to the injected IWorker and logs any
 * failures; BackupAgentServiceControl resolves it by the name BackupAgent.
 */
using System;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Workers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Topshelf;

namespace Lannoto.Services.BackupAgent.Startup
{
    public class BackupAgent : ServiceControl
    {
        private readonly ILogProvider logProvider;
        private readonly IWorker backupAgentWorker;

        public BackupAgent(ILogProvider logProvider,
            IWorker backupAgentWorker)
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
        /// Exceptions from the worker are traced with a type-and-method label and then swallowed;
        /// true is returned either way, so Topshelf always sees a successful start.
        /// </summary>
        public bool Start(HostControl hostControl)
        {
            try
            {
                backupAgentWorker.Start();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
            return true;
        }

        /// <summary>
        /// Uses the same contract as Start: a failing worker stop is only traced, and the host
        /// still sees success.
        /// </summary>
        public bool Stop(HostControl hostControl)
        {
            try
            {
                backupAgentWorker.Stop();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
            return true;
        }
    }
}
