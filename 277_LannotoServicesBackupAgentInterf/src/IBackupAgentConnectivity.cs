using System.ServiceModel;

using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.BackupAgent.Interface
{
    /// <summary>
    /// Success of the ServiceReturn only says the call ran; the test outcome is carried in the
    /// result or out values.
    /// </summary>
    [ServiceContract]
    public interface IBackupAgentConnectivity
    {
        /// <summary>
        /// Used to test agent to server connectivity. Called by agent.
        /// </summary>
        [OperationContract]
        ServiceReturn<BackupAgentTestConnectionResult> TestConnection();

        /// <summary>
        /// Used to test server to/from agent connectivity, a two-way-simple connection test. Called by server.
        /// </summary>
        [OperationContract]
        ServiceReturn<BackupAgentTestConnectionResult> TestConnection2WaySimple(string backupAgentId = "");

        /// <summary>
        /// Used to test server to/from agent connectivity. Called by server.
        /// </summary>
        [OperationContract]
        ServiceReturn<BackupAgentConnectionStatus> TestConnection2Way(string authenticationToken, string backupAgentId, string agentId);

        /// <summary>
        /// Check if connecting agent is authenticated, required before communicating with agent. Called by server.
        /// </summary>
        [OperationContract]
        ServiceReturn IsAuthenticated(string sessionToken, out bool authenticated);

        /// <summary>
        /// Authenticate to agent, required before communicating with agent. Called by server. 
        /// </summary>
        [OperationContract]
        ServiceReturn Authenticate(string username, string password, string domain, out string authenticationToken);

        /// <summary>
        /// The version comes back as a string through the out parameter, not as the ServiceReturn
        /// value.
        /// </summary>
        [OperationContract]
        ServiceReturn GetProtocolVersion(out string version);

        /// <summary>
        /// The id comes back through the out parameter and is read only when the call succeeds.
        /// </summary>
        [OperationContract]
        ServiceReturn GetHardwareId(out string id);
    }
}
