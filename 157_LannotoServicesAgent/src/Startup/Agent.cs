using System;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Logging;
using Lannoto.Services.Agent.Startup;
using Lannoto.Services.Agent.Worker;
using JetBrains.Annotations;
using Topshelf;
using IWorker = Lannoto.Contracts.Interfaces.Workers.IWorker;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;

namespace Lannoto.Services.Agent.Startup
{
    /// <summary>
    /// Startup class for the Lannoto VM Backup Agent.
    /// </summary>
    public class Agent : ServiceControl
    {
        /// <summary>
        /// Provides the means to log messages and traces.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Worker that runs the agent's services.
        /// </summary>
        private readonly IWorker agentWorker;

        /// <summary>
        /// Initializes a new instance of the <see cref="Agent" /> class.
        /// </summary>
        /// <param name="logProvider">Provides the means to log messages and traces.</param>
        /// <param name="agentWorker">Worker that runs the agent's services.</param>
        public Agent(ILogProvider logProvider, IWorker agentWorker)
        {
            // Both dependencies are required because Start and Stop use them without null checks.
            if (logProvider == null)
            {
                throw new ArgumentNullException(paramName: nameof(logProvider));
            }

            if (agentWorker == null)
            {
                throw new ArgumentNullException(paramName: nameof(agentWorker));
            }

            this.logProvider = logProvider;
            this.agentWorker = agentWorker;
        }

        /// <summary>
        /// Starts the Lannoto VM Backup Agent Service.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        public bool Start([NotNull] HostControl hostControl)
        {
            // A failure from the worker is logged and rethrown, so the start fails: on the startup
            // thread of AgentServiceControl, which ignores the result, it ends the process.
            try
            {
                this.agentWorker.Start();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }

            // Returns true only when the worker started.
            return true;
        }

        /// <summary>
        /// Stops the Lannoto VM Backup Agent Service.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        public bool Stop([NotNull] HostControl hostControl)
        {
            // Stop failures are logged and swallowed in the same way, so shutdown always reports
            // success to the host.
            try
            {
                this.agentWorker.Stop();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }

            return true;
        }
    }
}
