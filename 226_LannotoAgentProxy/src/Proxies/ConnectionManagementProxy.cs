using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Agent.Proxy.Proxies
{
    /// <summary>
    /// Proxy for AgentService connection management
    /// </summary>
    public static class ConnectionManagementProxy
    {
        /// <summary>
        /// Provides empty session data and a default AgentService result without contacting the AgentService
        /// </summary>
        /// <param name="connectionDetails">The AgentService connection details</param>
        /// <param name="clientProtocolVersion">Protocol version accepted by client</param>
        /// <param name="oldSessionToken">specifies a dead session token to be destroyed</param>
        /// <param name="agentServiceSessionData">Session details from the agent service</param>
        /// <param name="logProvider">A log provider for the Agent Interface</param>
        /// <returns>AgentService ServerReturn</returns>
        public static AgentServiceReturn RegisterConnection(
            AgentServiceConnectionDetails connectionDetails,
            string clientProtocolVersion,
            string oldSessionToken,
            out AgentServiceSessionData agentServiceSessionData,
            ILogProvider logProvider = null)
        {
            agentServiceSessionData = new AgentServiceSessionData();

            AgentServiceReturn retVal = new AgentServiceReturn();

            return retVal;
        }
    }
}
