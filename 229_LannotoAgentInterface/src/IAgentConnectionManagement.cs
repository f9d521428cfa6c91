/*
 * WCF operations for opening a client session with this agent and for testing or authenticating
 * the machines it manages. RegisterConnection starts a session and, with the two TestConnection
 * calls, is the only operation here that takes no sessionToken; every other one takes a
 * sessionToken as its first argument.
 */
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Agent.Interface
{
	/// <summary>
	/// This interface contains all the methods that handle establishing a connection between WA/Agent
	/// </summary>
    [ServiceContract]
    public interface IAgentConnectionManagement
	{
		#region Connection Management
		[OperationContract]
		AgentServiceReturn TestConnection();

		[OperationContract]
		AgentServiceReturn TestConnectionWithStatus(out AgentServiceStatus status);

		/// <summary>
		/// Machine checks take either an address or name with user, password and domain, or a Host
		/// object, and give their results through out values.
		/// </summary>
		[OperationContract]
        AgentServiceReturn TestConnectionToMachine(string sessionToken, string machineIpAddressOrName, string userName, string password, string domain, out HostConnectionResponse hostConnectionResponse);

        [OperationContract]
        AgentServiceReturn TestMachineConnectionStatus(string sessionToken, Host host, out HostConnectionResponse hostConnectionResponse);

        [OperationContract]
        AgentServiceReturn IsAgentInstalled(string sessionToken, string machineIpAddressOrName, string userName, string password, string domain, out bool installed);

        [OperationContract]
		AgentServiceReturn CheckIfMachineIsReachable(string sessionToken, string machineIpAddressOrName, out bool reached );

		[OperationContract]
		AgentServiceReturn Authenticate(string sessionToken, Host host, out string authenticationToken);

		[OperationContract]
		AgentServiceReturn IsSubAgentUpToDate(string sessionToken, Host host, out bool upToDate);

		[OperationContract]
		AgentServiceReturn IsSubAgentAuthenticated(string sessionToken, Host host, out bool authenticated);

		/// <summary>
		/// Takes the client's protocol version, an earlier session token and the session type; out
		/// values give the new session data, another connected IP, the required protocol version
		/// and the agent product version.
		/// </summary>
		[OperationContract]
		AgentServiceReturn RegisterConnection(string clientProtocolVersion, string oldSessionToken, AgentServiceSessionType agentServiceSessionType, out AgentServiceSessionData agentServiceSessionData, out string otherIpConnected, out string protocolVersionRequired, out string currentAgentProductVersion);

        [OperationContract]
        AgentServiceReturn UnregisterConnection(string sessionToken);

        [OperationContract]
        AgentServiceReturn PollConnection(string sessionToken);

        [OperationContract]
        AgentServiceReturn GetServiceConfiguration(string sessionToken, out string listeningOnAddress, out string listeningOnPort);

        /// <summary>
        /// Takes the listening address and port as strings, the same pair GetServiceConfiguration
        /// returns.
        /// </summary>
        [OperationContract]
        AgentServiceReturn SetServiceConfiguration(string sessionToken, string listeningOnAddress, string listeningOnPort);

        [OperationContract]
        AgentServiceReturn GetAgentMachineName(string sessionToken, out string agentMachineName);

        [OperationContract]
        AgentServiceReturn GetHardwareIdFromSubAgent(string sessionToken, Host host, out string id);
        #endregion

    }
}
