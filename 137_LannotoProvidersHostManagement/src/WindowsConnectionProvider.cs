/*
 * Tests and authenticates connections to Windows machines by calling TestConnection on the backup
 * agent through a proxy helper, and keeps the session token and agent id as files in the profile's
 * tokens folder. Connection details come from the connection manager, either built from an address
 * with credentials or looked up by a managed-by agent id. TestConnection turns every outcome,
 * exceptions included, into a connection status, and ToHostConnectionResponse maps that status to
 * a failure reason. Only the local machine can report its operating system here.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Authentication;
using System.ServiceModel.Security;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.HostManagement.Helpers;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason;

namespace Lannoto.Providers.HostManagement
{
    /// <summary>
    /// Reaches Windows machines through the backup agent that runs on them: a connection test is
    /// the agent's TestConnection; an answer is a success, with the agent's host name and
    /// protocol version. Tokens go
    /// through the service credential management, into the profile's tokens folder.
    /// </summary>
    public class WindowsConnectionProvider : IWindowsConnectionProvider
    {
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly string protocolVersion;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Supplies the connection details every test passes to the proxy helper, built fresh or
        /// found by agent id.
        /// </summary>
        private readonly IConnectionManager connectionManager;
        private readonly IServiceCredentialManagement credentialManagement;
        /// <summary>
        /// Opens an agent connection for each test and runs the given call on the proxy.
        /// </summary>
        private readonly IProxyHelper<IBackupAgentService> backupAgentProxyHelper;

        public WindowsConnectionProvider(IProfileFolderProvider profileFolderProvider, string protocolVersion, ILogProvider logProvider, IConnectionManager connectionManager, IServiceCredentialManagement credentialManagement)
        {
            this.profileFolderProvider = profileFolderProvider;
            this.protocolVersion = protocolVersion;
            // A null log provider is replaced here, so the Trace calls in the catch blocks need no
            // null check.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.connectionManager = connectionManager;
            this.credentialManagement = credentialManagement;
            // Built with the field, not the argument, so the helper also gets the blank provider
            // when null was passed.
            backupAgentProxyHelper = new BackupAgentProxyHelper<IBackupAgentService>(this.logProvider);
        }

        /// <summary>The file beside the session token that holds this installation's agent id.</summary>
        private string AgentIdPath => Path.Combine(profileFolderProvider.TokensFolderParent, "AgentId");

        public HostConnectionResponse AuthenticateLocalAdminUsingWindowsCredentials(string username, string password, string domain)
        {
            return credentialManagement.AuthenticateLocalAdminUsingWindowsCredentials(username, password, domain);
        }

        public HostConnectionResponse AuthenticateConnectionToHost(string machineIpAddressOrName, string username, string password, string domain)
        {
            // An empty or null domain leaves the name alone; otherwise it is qualified, e.g.
            // domain "CORP" and user "admin" give "CORP\admin".
            string user = string.IsNullOrEmpty(domain) ? username : domain + "\\" + username;
            // The credential gets a new Guid string as its first argument and no token is passed.
            IServiceConnectionDetails connectionDetails = connectionManager.BuildConnectionDetails(machineIpAddressOrName, new UserAccountCredential(Guid.NewGuid().ToString(), user, password), null);
            return ToHostConnectionResponse(TestConnection(connectionDetails));
        }

        public BackupAgentTestConnectionResult TestBackupAgentConnectionStatus(string backupAgentId)
        {
            // Returns the raw agent result without mapping it to a failure reason.
            return TestConnection(connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentId));
        }

        public HostConnectionResponse TestMachineConnectionStatus(HostBase host)
        {
            // A host with no managed-by agent id is reached by its own address, credentials and
            // token; otherwise through the connection stored for that agent.
            IServiceConnectionDetails connectionDetails = string.IsNullOrEmpty(host.ManagedByBackupAgentId)
                ? connectionManager.BuildConnectionDetails(host.HostAddress, host.Credentials, host.AuthenticationToken)
                : connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
            return ToHostConnectionResponse(TestConnection(connectionDetails));
        }

        public Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetOperatingSystem(string machineIpAddressOrName, string username, string password, string domain)
        {
            if (CheckIfLocal(machineIpAddressOrName))
            {
                return OsEnvironmentHelper.GetHostOperatingSystemType();
            }

            // Nothing here asks a remote machine for its system; host management asks the
            // backup agent that runs on it.
            throw new NotSupportedException(machineIpAddressOrName);
        }

        public bool CheckIfMachineIsReachable(string machineIpAddressOrName)
        {
            try
            {
                using (var ping = new Ping())
                {
                    // Waits up to 5000 ms; any reply status other than Success, such as a timeout,
                    // gives false.
                    return ping.Send(machineIpAddressOrName, 5000).Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as a name that cannot be resolved, are traced and reported as
                // unreachable rather than thrown.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        public void SaveAuthenticationTokenToDisk(string authenticationToken)
        {
            // The credential management gets both the parent folder and the token's full path.
            credentialManagement.SaveAuthenticationTokenToDisk(profileFolderProvider.TokensFolderParent, profileFolderProvider.SessionTokenPath, authenticationToken);
        }

        public string GetAuthenticationTokenFromDisk()
        {
            return credentialManagement.GetAuthenticationTokenFromDisk(profileFolderProvider.SessionTokenPath);
        }

        public void SaveAgentId(string agentId)
        {
            // Created first so the write cannot fail on a missing folder; an existing folder is
            // left as it is.
            Directory.CreateDirectory(profileFolderProvider.TokensFolderParent);
            // Overwrites any earlier id.
            File.WriteAllText(AgentIdPath, agentId);
        }

        public string GetAgentId()
        {
            // Trim strips a trailing newline or spaces from the file; a missing file gives null
            // rather than an exception.
            return File.Exists(AgentIdPath) ? File.ReadAllText(AgentIdPath).Trim() : null;
        }

        public string GetHostname()
        {
            return Dns.GetHostName();
        }

        private static bool CheckIfLocal(string machineIpAddressOrName)
        {
            // Matching is textual: a fully qualified name or another address of this machine
            // counts as remote, so GetOperatingSystem throws for it.
            return string.IsNullOrEmpty(machineIpAddressOrName)
                   || machineIpAddressOrName.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                   || machineIpAddressOrName == "127.0.0.1"
                   || machineIpAddressOrName.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The agent's own answer; an agent that refuses the credentials is FailedAuthentication,
        /// one that cannot be reached is BackupAgentOffline, one that answers with a failure is Failed.
        /// </summary>
        private BackupAgentTestConnectionResult TestConnection(IServiceConnectionDetails connectionDetails)
        {
            try
            {
                // Set inside the delegate; it stays null if the helper never runs the call.
                ServiceReturn<BackupAgentTestConnectionResult> result = null;
                backupAgentProxyHelper.OpenConnection(connectionDetails, delegate (IBackupAgentService serviceProxy)
                {
                    result = serviceProxy.TestConnection();
                });

                // Success needs all three: a result, a Success return code and data; the agent's
                // status field is overwritten with Success.
                if (result != null && result.ReturnResult == ServiceReturnResult.Success && result.ReturnData != null)
                {
                    // The agent answered: its host name, agent id and protocol version stand.
                    result.ReturnData.BackupAgentConnectionStatus = BackupAgentConnectionStatus.Success;
                    return result.ReturnData;
                }

                // A null result or a failure answer gives Failed, with this provider's protocol
                // version rather than the agent's.
                return new BackupAgentTestConnectionResult(protocolVersion, BackupAgentConnectionStatus.Failed);
            }
            catch (Exception ex) when (ex is AuthenticationException || ex is MessageSecurityException)
            {
                // Authentication and message security exceptions are caught by the filtered clause
                // first, so they become FailedAuthentication instead of falling into the general
                // clause below.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new BackupAgentTestConnectionResult(protocolVersion, BackupAgentConnectionStatus.FailedAuthentication);
            }
            catch (Exception ex)
            {
                // Any other exception, from opening the connection or from the call, counts as the
                // agent being offline.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return new BackupAgentTestConnectionResult(protocolVersion, BackupAgentConnectionStatus.BackupAgentOffline);
            }
        }

        private static HostConnectionResponse ToHostConnectionResponse(BackupAgentTestConnectionResult result)
        {
            FailedHostConnectionReason reason;
            // Statuses without their own case, including Failed from TestConnection, fall to the
            // default: Failed gives BackupAgentDisconnected.
            switch (result.BackupAgentConnectionStatus)
            {
                case BackupAgentConnectionStatus.Success:
                    reason = FailedHostConnectionReason.None;
                    break;
                case BackupAgentConnectionStatus.FailedAuthentication:
                    reason = FailedHostConnectionReason.FailedAuthentication;
                    break;
                case BackupAgentConnectionStatus.AlreadyManaged:
                    reason = FailedHostConnectionReason.AlreadyManaged;
                    break;
                case BackupAgentConnectionStatus.BackupAgentOffline:
                    reason = FailedHostConnectionReason.NoResponse;
                    break;
                default:
                    reason = FailedHostConnectionReason.BackupAgentDisconnected;
                    break;
            }

            // On failures built inside TestConnection the version is this provider's protocol
            // version.
            return new HostConnectionResponse { MachineName = result.HostName, Version = result.ProtocolVersion, FailedHostConnectionReason = reason };
        }
    }
}
