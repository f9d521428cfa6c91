/*
 * Projects a ConnectedAgent into a ConnectedAgentBrief that keeps its address, session, endpoint,
 * version and connect time. It leaves out the password, token payload, callback and timer.
 */
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    public static class ConnectedAgentMapper
    {
        public static ConnectedAgentBrief ToConnectedAgentBrief(this ConnectedAgent connectedAgent)
        {
            return new ConnectedAgentBrief
            {
                PublicIp = connectedAgent.PublicIp,
                SessionId = connectedAgent.SessionId,
                EndpointInfo = connectedAgent.EndpointInfo,
                AgentVersion = connectedAgent.AgentVersion,
                ConnectedTime = connectedAgent.ConnectedTime
            };
        }
    }
}
