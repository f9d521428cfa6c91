/*
 * Declares the agent's connectivity contract. It covers testing reachability of machines and
 * backup agents, checking whether an agent is installed or a sub-agent is up to date, getting
 * authentication tokens for hosts, and opening and closing console sessions. Credentials for
 * target machines go over the wire as plain string arguments.
 */
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.ServiceModel;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// Session and host-connection contract. RegisterConnection issues the session token that the
    /// operations here that take one need.
    /// </summary>
    [ServiceContract]
    public interface IAgentConnectivity
    {
        [OperationContract]
        ServiceReturn TestConnectionToMachine(string machineIpAddressOrName, string userName, string password, string domain, out HostConnectionResponse hostConnectionResponse);

        [OperationContract]
        ServiceReturn TestBackupAgentConnection(string backupAgentId);

        [OperationContract]
        ServiceReturn TestMachineConnectionStatus(HostBase host, out HostConnectionResponse hostConnectionResponse);

        [OperationContract]
        ServiceReturn IsAgentInstalled(string sessionToken, string machineIpAddressOrName, string userName,
            string password,
            string domain, out bool installed);

        [OperationContract]
        ServiceReturn Authenticate(HostBase host, out string authenticationToken);

        [OperationContract]
        ServiceReturn AuthenticateAndSaveBackupAgentToken(string sessionToken, HostBase host);

        [OperationContract]
        ServiceReturn IsSubAgentUpToDate(HostBase host, out bool upToDate);

        /// <summary>
        /// Besides the session data, this returns the address of any other connected client and two
        /// version strings through out parameters. makeConnectionPersistent corresponds to the
        /// removePersistentConnections option on UnregisterConnection.
        /// </summary>
        [OperationContract]
        ServiceReturn RegisterConnection(string domain, string username, string password, string clientProtocolVersion, string oldSessionToken, Lannoto.Contracts.Interfaces.ServiceSessionType agentServiceSessionType, bool makeConnectionPersistent, out Lannoto.Contracts.Interfaces.ServiceSessionData agentServiceSessionData, out string otherIpConnected, out string protocolVersionRequired, out string currentAgentProductVersion);

        /// <summary>
        /// removePersistentConnections defaults to true.
        /// </summary>
        [OperationContract]
        ServiceReturn UnregisterConnection(string sessionToken, bool removePersistentConnections = true);

        [OperationContract]
        ServiceReturn GetAgentMachineName(string sessionToken, out string agentMachineName);

        /// <summary>
        /// This operation returns void but is not marked IsOneWay, so WCF still uses request-reply
        /// and the caller waits for the reply.
        /// </summary>
        [OperationContract]
        void UpdateConsoleConnectionStatus(bool connected);
    }
}
