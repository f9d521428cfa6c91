using System.Reflection;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// The replication refresh (replicationRefreshAOSTimer) has no refresh operation in this
        /// build's engine, so no timer is started; the start says so in the trace.
        /// </summary>
        private void InitialiseReplicationTimer()
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Replication refresh timer not started: this build has no replication refresh.");
        }
    }
}
