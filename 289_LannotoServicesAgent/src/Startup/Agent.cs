/*
 * Adapts an IWorker to Topshelf's ServiceControl. Start and Stop forward to the worker, log any
 * exception through the log provider with a label built from the type and method name, and report
 * success to the host either way. Both dependencies are required at construction.
 */
using System;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Workers;
using Topshelf;

namespace Lannoto.Services.Agent.Startup
{
    public class Agent : ServiceControl
    {
        private readonly ILogProvider logProvider;
        private readonly IWorker agentWorker;

        public Agent(ILogProvider logProvider, IWorker agentWorker)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }
            if (agentWorker == null)
            {
                throw new ArgumentNullException(nameof(agentWorker));
            }
            this.logProvider = logProvider;
            this.agentWorker = agentWorker;
        }

        public bool Start(HostControl hostControl)
        {
            try
            {
                this.agentWorker.Start();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }

            // Because true is returned even after a logged exception, the host records the service
            // as started.
            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            try
            {
                agentWorker.Stop();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }

            // Likewise the host always sees a successful stop, whatever the worker did.
            return true;
        }
    }
}
