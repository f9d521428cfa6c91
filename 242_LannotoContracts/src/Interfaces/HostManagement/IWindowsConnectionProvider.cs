/*
 * Declares Windows connection operations: authenticating a local admin or a remote host with
 * username, password and domain, testing agent and machine connectivity, reading a remote
 * operating system, checking reachability, and persisting an authentication token and agent id.
 */
namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IWindowsConnectionProvider
    {
        /// <summary>
        /// Both authenticate methods return HostConnectionResponse; this one needs no machine
        /// address, while the next one targets a given machine.
        /// </summary>
        Contracts.Data.HostManagement.HostConnectionResponse AuthenticateLocalAdminUsingWindowsCredentials(string username, string password, string domain);

        Contracts.Data.HostManagement.HostConnectionResponse AuthenticateConnectionToHost(string machineIpAddressOrName, string username, string password, string domain);

        Contracts.Data.BackupAgents.BackupAgentTestConnectionResult TestBackupAgentConnectionStatus(string backupAgentId);

        Contracts.Data.HostManagement.HostConnectionResponse TestMachineConnectionStatus(Vmb.SharedContracts.Data.Config.HostBase host);

        Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetOperatingSystem(string machineIpAddressOrName, string username, string password, string domain);

        bool CheckIfMachineIsReachable(string machineIpAddressOrName);

        /// <summary>
        /// Paired with GetAuthenticationTokenFromDisk; the saved token is the value read back.
        /// </summary>
        void SaveAuthenticationTokenToDisk(string authenticationToken);

        string GetAuthenticationTokenFromDisk();

        /// <summary>
        /// Paired with GetAgentId, which reads back what this stores.
        /// </summary>
        void SaveAgentId(string agentId);
        string GetAgentId();

        string GetHostname();
    }
}
