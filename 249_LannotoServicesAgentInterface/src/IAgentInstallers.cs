/*
 * Installs and removes agents. Backup agents go onto a node with domain credentials, guest agents
 * come from a list of install parameters, hypervisor agents go onto a host, and the agent itself
 * is upgraded from a version, checksum and thumbprint.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentInstallers
    {
        /// <summary>
        /// cancelled and cancelledReason report a cancelled operation separately from the
        /// ServiceReturn status.
        /// </summary>
        [OperationContract]
        ServiceReturn InstallBackupAgent(string node, string domain, string userName, string password, out bool cancelled, string callbackToken, string hostId, out OperationCancelledReason cancelledReason);

        [OperationContract]
        ServiceReturn UninstallBackupAgent(string node, string domain, string userName, string password, out bool cancelled, string callbackToken, string hostId, out OperationCancelledReason cancelledReason);

        [OperationContract]
        ServiceReturn InstallGuestAgent(List<VssAgentInstallParameters> installInstructions);

        [OperationContract]
        ServiceReturn UpgradeAgent(string version, string checksum, string thumbprint);

        [OperationContract]
        ServiceReturn InstallHypervisorAgent(HostBase host);
    }
}
