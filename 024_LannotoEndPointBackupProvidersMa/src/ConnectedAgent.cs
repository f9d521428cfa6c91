/*
 * Holds the server-side state of one agent connected over a WCF duplex session. The parameterless
 * constructor captures the session id, callback channel and instance context from
 * OperationContext.Current, so it must run inside a service operation. The copy constructor takes
 * the data fields but not the channel. Each instance keeps the password in its own
 * LannotoProtectedMemory.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using System;
using System.ServiceModel;
using System.Threading;
using IJWTTokenPayload = Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken.ITokenPayload;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    public class ConnectedAgent
    {
        private readonly LannotoProtectedMemory agentPassword;
        private readonly InstanceContext instanceContext;
        /// <summary>
        /// ConnectedTime is stamped in UTC. Outside an operation context, SessionId, AgentCallback
        /// and instanceContext stay null.
        /// </summary>
        public ConnectedAgent()
        {
            ConnectedTime = DateTime.UtcNow;
            if (OperationContext.Current != null)
            {
                SessionId = OperationContext.Current.SessionId;
                AgentCallback = OperationContext.Current.GetCallbackChannel<IAgentCallback>();
                instanceContext = OperationContext.Current.InstanceContext;
            }
            agentPassword = new LannotoProtectedMemory();
        }

        /// <summary>
        /// The source's instance context, callback, token payload and push timer are not carried
        /// over, so the copy has no live channel.
        /// </summary>
        public ConnectedAgent(ConnectedAgent connectedAgent)
        {
            // This holder must exist before AgentPassword is assigned below, because the setter
            // writes into it.
            agentPassword = new LannotoProtectedMemory();
            PublicIp = connectedAgent.PublicIp;
            SessionId = connectedAgent.SessionId;
            AgentVersion = connectedAgent.AgentVersion;
            AgentPassword = connectedAgent?.AgentPassword;
            ConnectedTime = connectedAgent.ConnectedTime;
            AssignedPolicyStatus = connectedAgent.AssignedPolicyStatus;
            LatestSettingsLoadTime = connectedAgent.LatestSettingsLoadTime;
            EndpointInfo = new EndpointInfo(connectedAgent.EndpointInfo);
        }

        public string PublicIp { get; set; }
        public string SessionId { get; set; }
        public string AgentVersion { get; set; }
        public string AgentPassword
        {
            get => agentPassword.SensitiveInfo;
            set => agentPassword.SensitiveInfo = value;
        }
        public Timer PushNewSettingsTimer { get; set; }
        public EndpointInfo EndpointInfo { get; set; }
        public DateTime ConnectedTime { get; private set; }
        public DateTime LatestSettingsLoadTime { get; set; }
        public AssignedPolicyStatus AssignedPolicyStatus { get; set; }
        public IJWTTokenPayload TokenPayload { get; set; }
        public IAgentCallback AgentCallback { get; private set; }
        /// <summary>
        /// Reads false when EndpointInfo is null.
        /// </summary>
        public bool IsApproved => EndpointInfo?.IsApproved ?? false;
        public bool IsChannelClosed()
        {
            // A missing context counts as closed, so a copy, or an agent built outside an
            // operation, reads as disconnected.
            return (instanceContext == null) ||
            (instanceContext.State == System.ServiceModel.CommunicationState.Closed) ||
            (instanceContext.State == System.ServiceModel.CommunicationState.Closing) ||
            (instanceContext.State == System.ServiceModel.CommunicationState.Faulted);
        }

        public void Close()
        {
            // Abort tears the channel down at once rather than closing it gracefully. Nothing
            // happens when no context was captured.
            instanceContext?.Abort();
        }
    }
}
