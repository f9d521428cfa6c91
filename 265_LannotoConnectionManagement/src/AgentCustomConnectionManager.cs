/*
 * Supplies connection details for one backup agent service, identified through a two-way session
 * record read from the credential management service. The constructor checks its three
 * dependencies and calls Load, which builds a single cached details object holding the session's
 * address and token and the agent id stored under BackupAgentStartupHelper.BackupAgentServiceName.
 * Load also copies that address to the static StoreServiceProvider.Instance. The default and
 * managed-by lookups return the cached object, rerunning Load while it is null, and
 * GetBackupAgentId reads the same field. BuildConnectionDetails ignores the cache and builds new
 * details from a token, a locally stored token or a credential.
 */
using System.Reflection;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Providers.Deduplication.Providers;
using CredentialTypes = Lannoto.Vmb.SharedContracts.Data.Config.CredentialTypes;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;

namespace Lannoto.Connection.Management
{
    public class AgentCustomConnectionManager : IConnectionManager
    {
        private readonly ILogProvider logProvider;
        private readonly Contracts.Interfaces.CredentialManagement.IServiceCredentialManagement serviceCredentialManagement;
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Set only by Load; it stays null when there is no session data, when the session has no
        /// id for this service, or when Load failed before assigning it.
        /// </summary>
        private AgentCustomAuthConnectionDetails agentCustomAuthConnectionDetails;
        public AgentCustomConnectionManager(ILogProvider logProvider, Contracts.Interfaces.CredentialManagement.IServiceCredentialManagement serviceCredentialManagement, IProfileFolderProvider profileFolderProvider)
        {
            if (logProvider == null)
                throw new ArgumentNullException(nameof(logProvider));

            if (serviceCredentialManagement == null)
                throw new ArgumentNullException(nameof(serviceCredentialManagement));

            if (profileFolderProvider == null)
                throw new ArgumentNullException(nameof(profileFolderProvider));

            this.logProvider = logProvider;
            this.serviceCredentialManagement = serviceCredentialManagement;
            this.profileFolderProvider = profileFolderProvider;
            // Loading here lets callers ask for default details without calling Load first; a
            // failed load leaves the cache null, and PrepareDefaultConnectionDetails tries again
            // later.
            Load();
        }
        public IServiceConnectionDetails BuildConnectionDetails(string serverAddress, Credential credential, string authenticatioToken)
        {
            if (!string.IsNullOrEmpty(authenticatioToken))
            {
                return new AgentCustomAuthConnectionDetails
                {
                    ServerAddress = serverAddress,
                    Password = authenticatioToken
                };
            }
            else if (string.IsNullOrEmpty(authenticatioToken) && (serverAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || serverAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)))
            {
                return new AgentCustomAuthConnectionDetails
                {
                    ServerAddress = serverAddress,
                    Password = serviceCredentialManagement.GetAuthenticationTokenFromDisk(profileFolderProvider.SessionTokenPath),
                };
            }

            // Reached only for a non-local address with no token, so credential must be non-null
            // here; its CredentialType decides which cast is made.
            switch (credential.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    var userAccountCredential = (UserAccountCredential)credential;

                    return new AgentCustomAuthConnectionDetails
                    {
                        ServerAddress = serverAddress,
                        Username = userAccountCredential.Username,
                        Password = userAccountCredential.Password
                    };
                case CredentialTypes.Network:
                    var networkCredential = (NetworkCredential)credential;

                    // Unlike ConnectionManager, the domain is kept only in Domain and the username
                    // is passed on unchanged.
                    return new AgentCustomAuthConnectionDetails
                    {
                        ServerAddress = serverAddress,
                        Domain = networkCredential.Domain,
                        Username = networkCredential.Username,
                        Password = networkCredential.Password
                    };
                default:
                    // Any credential type other than UserAccount or Network ends here.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public IServiceConnectionDetails GetConnectionByBackupLocation(BackupLocation location) => throw new NotSupportedException();

        /// <summary>
        /// Reloads on demand so that a session created after construction is picked up; it can
        /// still return null if the session is still missing.
        /// </summary>
        private IServiceConnectionDetails PrepareDefaultConnectionDetails()
        {
            if (agentCustomAuthConnectionDetails == null)
            {
                Load();
            }
            return agentCustomAuthConnectionDetails;
        }
        /// <summary>
        /// The operating system type is ignored, and every value gets the same cached details.
        /// </summary>
        public IServiceConnectionDetails GetDefaultConnectionDetails(HostOperatingSystemType hostOperatingSystemType = HostOperatingSystemType.NullType) => PrepareDefaultConnectionDetails();

        /// <summary>
        /// The id is ignored; this manager knows only its own agent.
        /// </summary>
        public IServiceConnectionDetails GetConnectionByManagedByBackupAgentId(string id = null) => PrepareDefaultConnectionDetails();

        public IServiceConnectionDetails GetConnectionDetailsForLocalAuthentication() => throw new NotSupportedException();

        public IServiceConnectionDetails GetConnectionByHostId(string hostId) => throw new NotSupportedException();

        public void Load()
        {
            try
            {
                // Cleared first so that a load that finds no usable session leaves no earlier
                // details behind.
                agentCustomAuthConnectionDetails = null;
                var backupAgentTwoWaySessionData = serviceCredentialManagement.GetBackupAgentTwoWaySessionData();
                // Both a session and an agent id under this service's name are required;
                // BackupAgentId is a map from service name to agent id.
                if (backupAgentTwoWaySessionData == null || !backupAgentTwoWaySessionData.BackupAgentId.ContainsKey(BackupAgentStartupHelper.BackupAgentServiceName))
                {
                    // Only a session missing this service's id is traced; a missing session
                    // returns silently.
                    if (backupAgentTwoWaySessionData != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod().Name), "Two Way Session doesn't have the current service ID");
                    }
                    return;
                }

                agentCustomAuthConnectionDetails = new AgentCustomAuthConnectionDetails
                {
                    ServerAddress = backupAgentTwoWaySessionData.Address,
                    Password = backupAgentTwoWaySessionData.AuthenticationToken,
                    BackupAgentId = backupAgentTwoWaySessionData.BackupAgentId[BackupAgentStartupHelper.BackupAgentServiceName]
                };

                // Shares the address through a static instance, so later users of
                // StoreServiceProvider target the same server; this runs only after the details
                // were built.
                StoreServiceProvider.Instance.ServerAddress = agentCustomAuthConnectionDetails.ServerAddress;
            }
            catch (Exception e)
            {
                // Errors are traced and not rethrown, so construction does not fail.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name),e);
            }
            
        }
        public string GetBackupAgentId()
        {
            // Returns an empty string instead of null when nothing was loaded.
            return agentCustomAuthConnectionDetails != null ? agentCustomAuthConnectionDetails.BackupAgentId : string.Empty;
        }

        public IServiceConnectionDetails[] GetAllLocalBackupAgentConnectionDetails()
        {
            throw new NotSupportedException();
        }
    }
}
