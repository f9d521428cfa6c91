using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    /// <summary>
    /// Installs and removes agents on other machines using credentials passed in each call.
    /// </summary>
    [ServiceContract]
    public interface IAgentInstallers
    {
        /// <summary>
        /// cancelled and cancelledReason report why an install stopped before finishing;
        /// callbackToken and hostId travel with the request.
        /// </summary>
        [OperationContract]
        AgentServiceReturn InstallSubAgent(string sessionToken, string node, string domain, string userName, string password, out bool cancelled, string callbackToken, string hostId, out OperationCancelledReason cancelledReason);

        /// <summary>
        /// Takes the same arguments and gives the same cancellation outputs as InstallSubAgent.
        /// </summary>
        [OperationContract]
        AgentServiceReturn UninstallSubAgent(string sessionToken, string node, string domain, string userName, string password, out bool cancelled, string callbackToken, string hostId, out OperationCancelledReason cancelledReason);

        /// <summary>
        /// Each entry in installInstructions describes one guest agent install.
        /// </summary>
        [OperationContract]
        AgentServiceReturn InstallGuestAgent(string sessionToken, List<VssAgentInstallParameters> installInstructions);

        /// <summary>
        /// Install the latest version for the host OS (uses configuration to work out OS)
        /// Note: This method will never return - this is normal behaviour as the agent will be stopped in order for the installation to take place.
        /// </summary>
        /// <returns>An agent service return which will time out, no output</returns>
        [OperationContract]
        AgentServiceReturn UpgradeAgent(string sessionToken, string version, string checksum, string thumbprint);
    }
}
