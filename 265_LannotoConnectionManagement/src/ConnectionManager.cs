/*
 * Resolves which backup agent connection to use and builds connection details from tokens or
 * credentials. Agent connection details and their supported host OS types are loaded from
 * configuration into two dictionaries keyed by agent Id, refilled together by Load. Load runs once
 * in the constructor and again whenever a lookup by agent Id misses. Every read of those
 * dictionaries holds the reader side of a static lock, and Load holds the writer side. Lookups
 * either pick a local agent, optionally filtered by OS type, or find an agent by the Id that
 * manages a host or backup location.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Contracts.Mappers.Connections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.PathBuilders;
using CredentialTypes = Lannoto.Vmb.SharedContracts.Data.Config.CredentialTypes;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;

namespace Lannoto.Connection.Management
{
    public class ConnectionManager : IConnectionManager
    {
        /// <summary>
        /// Opened for each Load and host lookup as a unit of work that is disposed right after the
        /// read.
        /// </summary>
        private readonly IConfig configProvider;
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Agent Id to connection details, rebuilt wholesale by Load; it holds the same keys as
        /// backupAgentSupportedOsTypes.
        /// </summary>
        private readonly Dictionary<string, IServiceConnectionDetails> backupAgents;
        private readonly Dictionary<string, List<HostOperatingSystemType>> backupAgentSupportedOsTypes;

        /// <summary>
        /// Static, so every ConnectionManager instance shares this one lock even though each has
        /// its own dictionaries.
        /// </summary>
        private static readonly ReaderWriterLock Rwlock = new ReaderWriterLock();

        public ConnectionManager(IConfig configProvider, IServiceCredentialManagement serviceCredentialManagement, IProfileFolderProvider profileFolderProvider)
        {
            if (configProvider == null)
                throw new ArgumentNullException(nameof(configProvider));

            if (serviceCredentialManagement == null)
                throw new ArgumentNullException(nameof(serviceCredentialManagement));

            if (profileFolderProvider == null)
                throw new ArgumentNullException(nameof(profileFolderProvider));

            this.configProvider = configProvider;
            this.serviceCredentialManagement = serviceCredentialManagement;
            this.profileFolderProvider = profileFolderProvider;
            backupAgents = new Dictionary<string, IServiceConnectionDetails>();
            backupAgentSupportedOsTypes = new Dictionary<string, List<HostOperatingSystemType>>();
            // Runs under a 100 ms writer lock, so construction can fail with the TimeoutException
            // thrown by Load.
            Load();
        }

        public IServiceConnectionDetails BuildConnectionDetails(string serverAddress, Credential credential, string authenticatioToken)
        {
            // A non-empty token takes precedence over both the localhost check and the credential,
            // so in that case credential may be null.
            if (!string.IsNullOrEmpty(authenticatioToken))
            {
                return new BackupAgentConnectionDetails
                {
                    ServerAddress = serverAddress,
                    Password = authenticatioToken
                };
            }
            else if (string.IsNullOrEmpty(authenticatioToken) && (serverAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || serverAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)))
            {
                return new BackupAgentConnectionDetails
                {
                    ServerAddress = serverAddress,
                    Password = serviceCredentialManagement.GetAuthenticationTokenFromDisk(profileFolderProvider.SessionTokenPath),
                };
            }
            // Only reached for non-local addresses without a token, so credential must be non-null
            // and of one of the two handled types.
            switch (credential.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    var userAccountCredential = (UserAccountCredential)credential;
                    return new BackupAgentConnectionDetails
                    {
                        ServerAddress = serverAddress,
                        Username = userAccountCredential.Username,
                        Password = userAccountCredential.Password
                    };
                case CredentialTypes.Network:
                    var networkCredential = (NetworkCredential)credential;
                    return new BackupAgentConnectionDetails
                    {
                        ServerAddress = serverAddress,
                        Domain = networkCredential.Domain,
                        Username = string.IsNullOrWhiteSpace(networkCredential.Domain) ? networkCredential.Username : networkCredential.Domain + "\\" + networkCredential.Username,
                        Password = networkCredential.Password
                    };
                // Any other credential type is rejected rather than producing details without a
                // username.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public IServiceConnectionDetails GetConnectionByBackupLocation(BackupLocation location)
        {
            // Only Local locations go on to the host-based lookup; every other location type gets
            // the local agent's details.
            if (location.LocationType != LocationType.Local)
            {
                return GetLocalBackupAgentConnectionDetails();
            }

            var localDestination = (LocalBackupLocation)location;

            // A local destination with no connected host Id falls back to the local agent instead
            // of an Id lookup.
            if (string.IsNullOrEmpty(localDestination.ConnectedToHost?.ID))
                return GetLocalBackupAgentConnectionDetails();

            return GetConnectionByManagedByBackupAgentId(localDestination.ConnectedToHost.ManagedByBackupAgentId);
        }

        public IServiceConnectionDetails GetConnectionDetailsForLocalAuthentication()
        {
            return GetLocalBackupAgentConnectionDetails();
        }

        /// <summary>
        /// The NullType default exists only to be rejected, so callers must always name an OS type.
        /// The result can still be null when no local agent supports it.
        /// </summary>
        public IServiceConnectionDetails GetDefaultConnectionDetails(HostOperatingSystemType hostOperatingSystemType = HostOperatingSystemType.NullType)
        {
            if (hostOperatingSystemType == HostOperatingSystemType.NullType)
            {
                throw new Exception("ERR_CONNECTIONMANAGER_001",
                    new Exception(
                        "GetDefaultConnectionDetails without providing a target HostOperatingSystemType is prohibited via Northwind Agent."));
            }

            return GetLocalBackupAgentConnectionDetails(hostOperatingSystemType);
        }

        public IServiceConnectionDetails GetConnectionByManagedByBackupAgentId(string id)
        {
            try
            {
                // Timeout.Infinite means readers wait as long as Load holds the writer lock. The
                // return inside the try still releases the lock through the finally.
                Rwlock.AcquireReaderLock(Timeout.Infinite);

                if (!string.IsNullOrEmpty(id) && backupAgents.ContainsKey(id))
                {
                    return backupAgents[id];
                }
            }
            finally
            {
                Rwlock.ReleaseReaderLock();
            }

            // On a miss, reloads configuration once and tries again, so agents added after
            // construction can be found. This second lookup runs under the reader lock.
            if (!string.IsNullOrEmpty(id))
            {
                // Load runs only after the reader lock is released: acquiring the writer lock
                // while this thread still held a reader lock would block until the 100 ms timeout.
                Load();
                try
                {
                    Rwlock.AcquireReaderLock(Timeout.Infinite);

                    if (backupAgents.ContainsKey(id))
                    {
                        return backupAgents[id];
                    }
                }
                finally
                {
                    Rwlock.ReleaseReaderLock();
                }
            }

            // Reached for a null or empty id without reloading, or when the id is still absent
            // after the reload.
            throw new Exception("ERR_CONNECTIONMANAGER_002",
                new Exception(
                    "Could not retrieve connection managed by Northwind Backup Agent."));
        }

        public IServiceConnectionDetails GetConnectionByHostId(string hostId)
        {
            string id;
            // The unit of work is disposed before the agent lookup, so a Load triggered by a miss
            // opens its own.
            using (var configUow = configProvider.GetConfigUow(true))
            {
                id = configUow.Hosts.GetHostManagedById(hostId);
            }
            return GetConnectionByManagedByBackupAgentId(id);
        }

        /// <summary>
        /// Takes no lock itself; its only caller already holds the reader lock. An agent with no
        /// entry counts as unsupported.
        /// </summary>
        private bool IsOperatingSystemTypeSupported(string backupAgentId, HostOperatingSystemType hostOperatingSystemType)
        {
            return backupAgentSupportedOsTypes.ContainsKey(backupAgentId)
                   && backupAgentSupportedOsTypes[backupAgentId].Any(x => x == hostOperatingSystemType);
        }

        private IServiceConnectionDetails GetLocalBackupAgentConnectionDetails(
            HostOperatingSystemType hostOperatingSystemType = HostOperatingSystemType.NullType)
        {
            try
            {
                Rwlock.AcquireReaderLock(Timeout.Infinite);

                // Returns the first local agent in the dictionary's enumeration order. With
                // NullType any local agent matches; otherwise it must list the OS type. Null when
                // none qualifies.
                foreach (var backupAgent in backupAgents)
                {
                    if (ConnectionMapper.IsLocalConnection(backupAgent.Value))
                    {
                        if (hostOperatingSystemType == HostOperatingSystemType.NullType 
                            || IsOperatingSystemTypeSupported(backupAgent.Key, hostOperatingSystemType)) {
                            return backupAgent.Value;
                        }
                    }
                }
            }
            finally
            {
                Rwlock.ReleaseReaderLock();
            }
            return null;
        }

        public IServiceConnectionDetails[] GetAllLocalBackupAgentConnectionDetails()
        {
            try
            {
                Rwlock.AcquireReaderLock(Timeout.Infinite);

                // ToArray runs inside the lock so the lazy Where is enumerated before the lock is
                // released; the caller gets a snapshot.
                return backupAgents.Values.Where(backupAgent => ConnectionMapper.IsLocalConnection(backupAgent)).ToArray();
            }
            finally
            {
                Rwlock.ReleaseReaderLock();
            }
        }

        public void Load()
        {
            try
            {
                // Waits at most 100 ms. On timeout, ReaderWriterLock throws ApplicationException,
                // which the outer catch turns into a TimeoutException.
                Rwlock.AcquireWriterLock(100);
                try
                {
                    // Both maps are cleared before refilling, so readers blocked by the writer
                    // lock then see only the freshly loaded set, and removed agents disappear.
                    backupAgents.Clear();
                    backupAgentSupportedOsTypes.Clear();

                    using (var configUow = configProvider.GetConfigUow(true))
                    {
                        foreach (var backupAgent in configUow.BackupAgents.Get())
                        {
                            // Add throws on a duplicate agent Id, leaving the maps partly filled.
                            // Only the agent's address, port as text, and token are kept.
                            backupAgents.Add(backupAgent.Id, new BackupAgentConnectionDetails
                            {
                                ServerAddress = backupAgent.Address,
                                ServerPort = backupAgent.Port.ToString(),
                                Password = backupAgent.AuthenticationToken
                            });

                            // Stored under the same Id so IsOperatingSystemTypeSupported can match
                            // an entry in backupAgents.
                            backupAgentSupportedOsTypes.Add(backupAgent.Id, backupAgent.HostOsTypes);
                        }
                    }
                }
                finally
                {
                    Rwlock.ReleaseWriterLock();
                }
            }
            catch (ApplicationException e)
            {
                throw new TimeoutException("Failed to acquire BackupAgent Connection details write lock in time", e);
            }
            
        }

        public string GetBackupAgentId()
        {
            // Always throws; this manager offers no single agent Id.
            throw new NotSupportedException();
        }
    }
}
