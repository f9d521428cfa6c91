/*
 * Builds lists of VirtualMachineRestoreDetails that describe which virtual machines and backup
 * versions can be restored from a backup location. The source is chosen by the location's runtime
 * type: a host's sub-agent over a service proxy, local or network folders scanned on disk, a
 * backup server over a control session plus an offsite connection, cloud storage, or S3 buckets.
 * Every path that reads a backup-data database ends in ProcessVirtualMachineDirectory, which opens
 * the database in a VM folder (downloaded into a temporary folder first for cloud and S3) and
 * turns its history into versions and disks. UpdateRestoreDetails then rewrites folder-derived
 * paths for V7 data, and GetSpecificVirtualMachinesAvailableForRestore and
 * GetRestorableVirtualMachinesFromPaths finish by stamping each result with key-store details from
 * the configured master key. Several branches change the caller's location object while they run:
 * folder paths are put back afterwards, AosVersion is not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.BackupData.Mappers;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.S3.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Resources.Strings;
using Lannoto.Services.BackupAgent.Interface;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Interfaces;

namespace Lannoto.Providers.BackupData.Managers
{
    /// <summary>
    /// Resolves restorable VMs for each supported backup location type; apart from its injected
    /// collaborators it holds only the proxy field, so separate calls share no scan results.
    /// </summary>
    public class RestoreableBackupDataLocator : IRestoreableBackupDataLocator
    {
        /// <summary>
        /// Source of most collaborators used here: backup path providers, location preparation,
        /// temp folders, dedup configuration, cloud storage providers, history managers, the
        /// configuration database and password hashing.
        /// </summary>
        private readonly IProviderFactory providerFactory;
        /// <summary>
        /// Used only by GetServerVirtualMachinesAvailableForRestore, for the offsite connection and
        /// the WAN handshake call that lists server-side VMs.
        /// </summary>
        private readonly IBackupServerProviderFactory backupServerProviderFactory;
        /// <summary>
        /// Opens connections to a host's sub-agent; the callback handed to OpenConnection runs the
        /// remote call against the IBackupAgentService proxy.
        /// </summary>
        private readonly IProxyHelper<IBackupAgentService> backupAgentProxyHelper;
        /// <summary>
        /// Maps a host ID to the service connection details used to reach the sub-agent on that
        /// host.
        /// </summary>
        private readonly IConnectionManager connectionManager;
        /// <summary>
        /// Replaced with a new Proxy at the start of each server-location lookup and used only
        /// within that same call to start and end the control session and request V7 versions.
        /// </summary>
        private Proxy proxy;


        /// <summary>
        /// Rejects a null provider factory, backup server factory or connection manager with
        /// ArgumentNullException; the proxy helper alone is not checked here and may be null, which
        /// only matters once a local location connected to a host is queried.
        /// </summary>
        public RestoreableBackupDataLocator(IProviderFactory providerFactory, IBackupServerProviderFactory backupServerProviderFactory, IProxyHelper<IBackupAgentService> backupAgentProxyHelper, IConnectionManager connectionManager)
        {
            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }
            if (backupServerProviderFactory == null)
            {
                throw new ArgumentNullException(nameof(backupServerProviderFactory));
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException(nameof(connectionManager));
            }
            this.providerFactory = providerFactory;
            this.backupServerProviderFactory = backupServerProviderFactory;
            this.backupAgentProxyHelper = backupAgentProxyHelper;
            this.connectionManager = connectionManager;
        }

        //
        // Summary:
        //     Locates all restoreable virtual machines from the specified backup location object
        //     that match the specified optional filters for host/vms. If no filter is specified,
        //     then all machines on a backup location are retrieved.
        //
        // Parameters:
        //   location:
        //     The location to retrieve the restorable virtual machines from
        //
        //   isPrimary:
        //     Is this a primary or offsite disk?
        //
        //   configuredHostVms:
        //     An optional dictionary of hosts and vms that you would like to match these items
        //     against. Using this dictionary, you will only retrieve restorable virtual machines
        //     whose host id and vs machine system ids match any of the host ids and virtual
        //     machine system ids that are specified in the filter dictionary. Null dictionary
        //     by default.
        //
        //   configuredVmsToInclude:
        //     An optional list of virtual machines that you would like to match these items
        //     against. Using this list, you will only retrieve restorable virtual machines
        //     whose host id and vs machine system ids match any of the host ids and virtual
        //     machine system ids that are specified in the filter dictionary. Null list by
        //     default
        //
        // Returns:
        //     A List object of type Lannoto.Contracts.Data.BackupData.VirtualMachineRestoreDetails Containing
        //     the locations where the virtual machine backup data is stored for each machine
        //
        // Exceptions:
        //   T:System.Exception:
        //     Error 1: Backup Agent Proxy Helper is null. Communication with Backup Agent is
        //     not possible. Error 2: The location tpe is not valid. Either Local or Network
        //     backup locations must be selected.
        public List<VirtualMachineRestoreDetails> GetSpecificVirtualMachinesAvailableForRestore(BackupLocation location, bool isPrimary = true, Dictionary<Host, VirtualMachine> configuredHostVms = null, List<ClusterVmIdentifier> configuredVmsToInclude = null, ILogProvider logProvider = null)
        {
            // A BlankLogProvider stands in when none is passed, so every later Trace call can run
            // without a null check; the other entry points follow the same pattern.
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Location type: " + location.LocationType.ToString());
            List<VirtualMachineRestoreDetails> restoreOptions = new List<VirtualMachineRestoreDetails>();
            // Branch order matters: LocalBackupLocation is tested first, and server, cloud and S3
            // locations are only handled here when isPrimary is false. A primary server, cloud or
            // S3 location, like any unknown type, falls to the final else and throws
            // ALTERR_RESTORABLEBACKUPDATALOCATOR_002.
            if (location is LocalBackupLocation)
            {
                LocalBackupLocation localBackupLocation = (LocalBackupLocation)location;
                // A local disk attached to another host is not read from this process; the whole
                // lookup, filters included, is forwarded to that host's sub-agent.
                if (localBackupLocation.ConnectedToHost != null)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VMs available for restore must be retrieved from SubAgent");
                    // The connection is looked up by the connected host's ID before the proxy
                    // helper is checked, so a failing lookup surfaces before the null-helper error
                    // would.
                    IServiceConnectionDetails connectionByHostId = connectionManager.GetConnectionByHostId(localBackupLocation.ConnectedToHost.ID);
                    if (backupAgentProxyHelper == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Backup Agent Proxy Helper is null. Communication with Backup Agent is not possible.");
                        throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_001");
                    }

                    // The delegate runs with the sub-agent proxy; the out argument assigns the
                    // captured restoreOptions local, so the list created on entry is replaced by
                    // the remote result. requiresOnlineHost is passed as false.
                    backupAgentProxyHelper.OpenConnection(connectionByHostId, delegate (IBackupAgentService serviceProxy)
                    {
                        // Any ReturnResult other than Success raises
                        // ALTERR_RESTORABLEBACKUPDATALOCATOR_001 from inside the callback, the
                        // same code used for a missing proxy helper.
                        if (serviceProxy.GetSpecificVirtualMachinesAvailableForRestore(localBackupLocation.ConnectedToHost.AuthenticationToken, location, isPrimary, configuredHostVms, configuredVmsToInclude, out restoreOptions).ReturnResult != ServiceReturnResult.Success)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "WCF call to SubAgent was not successful");
                            throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_001");
                        }
                    }, null, ServiceTimeoutType.BackupMedium, requiresOnlineHost: false);
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VMs available for restore must be retrieved locally");
                    // With no connected host the disk is readable here, so the filtered local scan
                    // runs directly in this process.
                    restoreOptions = GetSpecificLocalVirtualMachinesAvailableForRestore(location, isPrimary, configuredHostVms, configuredVmsToInclude, logProvider);
                }
            }
            else if (location is NetworkBackupLocation)
            {
                // Network shares are scanned from this process in every case; they never go
                // through a sub-agent.
                restoreOptions = GetSpecificLocalVirtualMachinesAvailableForRestore(location, isPrimary, configuredHostVms, configuredVmsToInclude, logProvider);
            }
            else if (location is ServerBackupLocation && !isPrimary)
            {
                // Server data is tried in two generations, V7 then V6; the method throws only when
                // both flags end up set, and then throws whichever exception was recorded last.
                bool v6Failed = false;
                bool v7Failed = false;
                Exception exceptionToThrow = null;
                ServerBackupLocation serverLocation = (ServerBackupLocation)location;
                // AosVersion is written onto the caller's location object here and switched to
                // V6AndV7 before the offsite query below; neither value is put back before
                // returning.
                serverLocation.AosVersion = AosVersion.V7;
                proxy = new Proxy(providerFactory.ProfileFolderProvider, logProvider);
                // Control-channel settings for the V7 session: the location's address, control
                // port and credentials, base URL "api", an empty password hash, and HTTP rather
                // than HTTPS.
                ControlConnectionDetails controlData = new ControlConnectionDetails
                {
                    ServerAddress = serverLocation.ServerAddress,
                    ServerPort = serverLocation.ControlPort,
                    UserName = serverLocation.Credential.Username,
                    Password = serverLocation.Credential.Password,
                    BaseUrl = "api",
                    PasswordHash = "",
                    UseHttps = false
                };
                // A Restore-type session authenticated with the same username and password as the
                // control details.
                SessionDetails sessionDetails = new SessionDetails(SessionType.Restore, serverLocation.Credential.Username, serverLocation.Credential.Password);

                SessionResponse sessionResponse = proxy.Sessions.StartSession(controlData, sessionDetails);
                // A failed session start throws here, before the protocol check or any V6 attempt,
                // so nothing from this location is returned in that case.
                sessionResponse.ThrowIfError(logProvider);

                // The protocol comparison ignores case. A mismatch does not stop the call: it
                // records ALTERR_RESTORABLEBACKUPDATALOCATOR_010 with both versions joined by |^|,
                // marks V7 as failed, and the versions request still goes ahead.
                if (!sessionResponse.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Client protocol version is " + ControlConnectionDetails.ProtocolVersion + " which does not match with server version " + sessionResponse.ProtocolVersion);
                    exceptionToThrow = new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_010|^|" + ControlConnectionDetails.ProtocolVersion + "|^|" + sessionResponse.ProtocolVersion);
                    v7Failed = true;
                }

                // The JWT from the session is stored on the control details, which the versions
                // and end-session calls below receive.
                controlData.SetAuthentictedDetails(sessionResponse.Jwt);

                // The V7 request carries configuredVmsToInclude, so VM filtering for V7 happens on
                // the server; configuredHostVms plays no part in this request.
                RestoreableVersionsDetails versionsDetails = new RestoreableVersionsDetails(configuredVmsToInclude);
                RestoreableVersionsResponse versionsResponse = proxy.RestoreableOperationsProxy.GetRestoreableVersions(controlData, versionsDetails, sessionResponse.SessionId);
                // An unsuccessful response replaces any protocol-mismatch error with
                // ALTERR_RESTORABLEBACKUPDATALOCATOR_007; RestoreDetails is still read below
                // whatever Success says.
                if (!versionsResponse.Success)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "V7 Get Versions failed");
                    v7Failed = true;
                    exceptionToThrow = new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_007");
                }

                // The session is ended whatever the versions result was; an error while ending it
                // throws and leaves the method before any V7 result is added.
                proxy.Sessions.EndSession(controlData, sessionResponse.SessionId).ThrowIfError(logProvider);
                // A null or empty RestoreDetails adds nothing rather than failing.
                if (versionsResponse.RestoreDetails != null && versionsResponse.RestoreDetails.Any())
                {
                    restoreOptions.AddRange(versionsResponse.RestoreDetails);
                }

                // For CDP servers only the V7 query runs, so v6Failed stays false and the combined
                // failure check below does not throw for them.
                if (serverLocation.ServerType != ServerBackupLocationType.Cdp) //We don't support CDP with V6
                {
                    try
                    {
                        // The location is switched to V6AndV7 first; the offsite query asks only
                        // for configured VMs (getConfiguredVms true, getUnconfiguredVms false),
                        // built from configuredHostVms, together with the include list.
                        serverLocation.AosVersion = AosVersion.V6AndV7;
                        List<VirtualMachineRestoreDetails> versions = GetServerVirtualMachinesAvailableForRestore(((ServerBackupLocation)location), true, false, configuredHostVms, configuredVmsToInclude, logProvider);
                        if (versions != null && versions.Any())
                        {
                            restoreOptions.AddRange(versions);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any V6 error is logged and flagged rather than rethrown, so V7 results
                        // already added survive; the recorded exception becomes
                        // ALTERR_RESTORABLEBACKUPDATALOCATOR_008 and replaces any V7 one.
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "V6 Get Versions failed", ex);
                        v6Failed = true;
                        exceptionToThrow = new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_008");
                    }
                }

                // Example: a protocol mismatch flags V7 with code 010, then the offsite query
                // fails and flags V6 with code 008; both flags are set and the 008 exception is
                // thrown. When only one side fails, the other side's results are returned with no
                // exception.
                if (v6Failed && v7Failed)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Both V6 and V7 Get Versions failed");
                    throw exceptionToThrow;
                }
                 
            }

            #region Cloud Location

            else if (location is CloudBackupLocation && !isPrimary)
            {
                // Cloud lookups here need an explicit VM list; with configuredVmsToInclude null or
                // empty nothing is queried and the cloud contributes no entries.
                var cloudBackupLocation = (CloudBackupLocation)location;

                if (configuredVmsToInclude != null && configuredVmsToInclude.Any())
                {
                    // The cloud storage provider is disposed when the block ends, after every
                    // listed VM has been downloaded and parsed.
                    using (ICloudStorageProvider cloudProvider = providerFactory.GetCloudStorageProvider(cloudBackupLocation, logProvider))
                    {
                        // The location's credential password is used as the storage connection
                        // string.
                        CloudAccountDetails azureAccountDetails = new CloudAccountDetails
                        {
                            ConnectionString = cloudBackupLocation.Credential.Password
                        };

                        // Each filter entry becomes a cloud identifier with a null customer ID;
                        // Select is deferred, so identifiers are only created when the sequence is
                        // enumerated.
                        var cloudVmIdentifiers = configuredVmsToInclude.Select(vm => new CloudVirtualMachineIdentifier(null, vm.ClusterId, vm.VirtualMachineSystemId));

                        restoreOptions.AddRange(ProcessAzureVirtualMachineVersions(cloudVmIdentifiers, azureAccountDetails, cloudProvider, logProvider));
                    }
                }
            }

            #endregion

            #region S3 Location

            else if (location is S3BackupLocation && !isPrimary)
            {
                var s3BackupLocation = (S3BackupLocation) location;

                // As with cloud, S3 is searched only for the listed VMs; a null or empty list
                // leaves the result empty and no S3 client is created.
                if (configuredVmsToInclude != null && configuredVmsToInclude.Any())
                {
                    // The dedup configuration provider feeds both the S3 client factory and the
                    // lock timeout used for each per-VM fetch.
                    IConfigurationProvider configProvider = providerFactory.DedupProvider
                        .CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logProvider);

                    var s3ClientFactory = new S3ClientFactory(logProvider, configProvider);

                    IS3Client client = null;

                    // The finally block hands the client back to the factory through Release even
                    // when a realm query throws; the exception itself is not caught here and
                    // leaves the method.
                    try
                    {
                        client = s3ClientFactory.GetS3Client(location);
                        var s3PathProvider = new S3RootPathProvider();

                        var queryApi = new S3RootQueryProvider(client, logProvider, s3PathProvider);

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Retrieving all realm details");

                        // Every realm in the bucket is checked for every listed VM, so a VM
                        // present in two realms yields two entries, each tagged with its own
                        // realm.
                        foreach (RealmDetails realm in queryApi.GetAllRealmDetails())
                        {
                            var s3RealmPathProvider = s3PathProvider.GetRealmPathProvider(realm.DedupServiceId, 
                                realm.RealmId);

                            var realmQueryApi = new S3RealmQueryProvider(client, s3RealmPathProvider);

                            foreach (ClusterVmIdentifier vm in configuredVmsToInclude)
                            {
                                // Lookups are built with a null customer ID from the cluster and
                                // VM system IDs of the filter entry.
                                var vmId = new VirtualMachineIdentifier(null, vm.ClusterId, vm.VirtualMachineSystemId);

                                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                    $"Realm: {realm.RealmId} Lookup VM: {vmId.Summary}");

                                // The existence check avoids a fetch for VMs with no backup data
                                // in this realm; ProcessS3VirtualMachineInRealm logs its own
                                // failures and returns an empty list instead of throwing.
                                if (realmQueryApi.DoesBackupdataExist(vmId))
                                {
                                    var restoreDetails = ProcessS3VirtualMachineInRealm(client,
                                        vmId, logProvider, configProvider, realm, s3RealmPathProvider);

                                    restoreOptions.AddRange(restoreDetails);

                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"VM details found & retrieved: {restoreDetails.Count > 0}");
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (client != null)
                        {
                            s3ClientFactory.Release(client);
                            client = null;
                        }
                    }
                }
            }
            else
            {
                // Reached for unknown location types and for server, cloud or S3 locations when
                // isPrimary is true.
                throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_002");
            }

            #endregion

            #region Add key store details
            // Key-store enrichment runs after every branch, including results that came from a
            // sub-agent or a server; any failure in this block is logged and the collected options
            // are returned without ActiveEcHashInKeyStore.
            try
            {
                // The master encryption key is read from the configuration database once per call
                // and shared by every VM below.
                string encryptionKey = GetEncryptionKeyFromConfig();

                string configKeyCheckValue;
                // The key is built with AES256GCM, the dedup pepper constant and the given numeric
                // argument; only its key check value is kept, as a string, and the key object is
                // disposed straight away.
                using (EncryptionKey configKey = EncryptionKey.Create(EncryptionAlgorithm.AES256GCM, encryptionKey, Constants.DedupPwdPepper, 100000))
                {
                    configKeyCheckValue = configKey.GenerateKeyCheckValue().ToString();
                }
                
                
                //Get the info from the Keystore
                foreach (var restoreDetail in restoreOptions)
                {
                    try
                    {
                        // The format is judged from the first version only: V6 there selects V6,
                        // while a V7 first version, or no versions at all, selects V7.
                        VersionDetails aVersion = restoreDetail.VersionDetails.FirstOrDefault();
                        // Example: a VM whose first version is V6 gets a hash of its upper-cased
                        // system ID under the master key; a V7 VM gets the shared key check value
                        // computed above.
                        restoreDetail.ActiveEcHashInKeyStore = GetActiveConfigEcHashForVm(
                                            restoreDetail.VirtualMachineSystemId,
                                            encryptionKey,
                                            aVersion != null && aVersion.VersionFormat == BackupVersionFormat.V6 ? BackupVersionFormat.V6 : BackupVersionFormat.V7,
                                            configKeyCheckValue);
                    }
                    catch (Exception gehe)
                    {
                        // One VM's failure is logged and the loop moves on, leaving that VM's
                        // ActiveEcHashInKeyStore unset.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get activeconfigechash for vm: " + restoreDetail.VirtualMachineSystemId + " .  We can ignore this error but users will be prompted for decryption key when restoring from UI.", gehe.Message);
                    }
                }
            }
            catch (Exception ge)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get master encryption key from config. This could mean that no key is configured.  We can ignore this error but users will be prompted for decryption key when restoring from UI.", ge.Message);
            }
            #endregion

            // Returned whether or not the key-store step succeeded.
            return restoreOptions;
        }

        //
        // Summary:
        //     Locates all restoreable virtual machines saved to the specified backup location.
        //
        // Parameters:
        //   location:
        //     The location to scan
        //
        //   isPrimary:
        //     Is this a primary or offsite disk?
        //
        //   isConfigured:
        //     Is this a configured backup location?
        //
        // Returns:
        //     A List object of type Lannoto.Contracts.Data.BackupData.VirtualMachineRestoreDetails Containing
        //     the locations where the virtual machine backup data is stored for each machine
        //
        // Exceptions:
        //   T:System.Exception:
        //     Error 1: Backup Agent Proxy Helper is null. Communication with Backup Agent is
        //     not possible.
        //
        //     Error 2: The location tpe is not valid. Either Local or Network backup locations
        //     must be selected.
        public List<VirtualMachineRestoreDetails> GetAllVirtualMachinesAvailableForRestore(BackupLocation location, bool isPrimary, bool isConfigured, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, location.LocationType.ToString());
            List<VirtualMachineRestoreDetails> restoreOptions = new List<VirtualMachineRestoreDetails>();
            // Same dispatch as the specific lookup, except that server, cloud and S3 locations are
            // handled whatever isPrimary is, no filters exist, and no key-store details are added
            // at the end.
            if (location is LocalBackupLocation)
            {
                LocalBackupLocation localBackupLocation = (LocalBackupLocation)location;
                if (localBackupLocation.ConnectedToHost != null)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VMs available for restore must be retrieved from SubAgent");
                    IServiceConnectionDetails connectionByHostId = connectionManager.GetConnectionByHostId(localBackupLocation.ConnectedToHost.ID);
                    if (backupAgentProxyHelper == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Backup Agent Proxy Helper is null. Communication with Backup Agent is not possible.");
                        throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_001");
                    }
                                        
                    // Same sub-agent pattern as the specific lookup, forwarding isPrimary and
                    // isConfigured instead of filters and using the BackupXssmMedium timeout type.
                    backupAgentProxyHelper.OpenConnection(connectionByHostId, delegate (IBackupAgentService serviceProxy)
                    {
                        if (serviceProxy.GetAllVirtualMachinesAvailableForRestore(localBackupLocation.ConnectedToHost.AuthenticationToken, location, isPrimary, isConfigured, out restoreOptions).ReturnResult != ServiceReturnResult.Success)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "WCF call to SubAgent was not successful");
                            throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_001");
                        }
                    }, null, ServiceTimeoutType.BackupXssmMedium, requiresOnlineHost: false);
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VMs available for restore must be retrieved locally");
                    restoreOptions = GetAllLocalVirtualMachinesAvailableForRestore(location, isPrimary, isConfigured, logProvider);
                }
            }
            else if (location is NetworkBackupLocation)
            {
                restoreOptions = GetAllLocalVirtualMachinesAvailableForRestore(location, isPrimary, isConfigured, logProvider);
            }
            else if (location is ServerBackupLocation)
            {
                bool v6Failed = false;
                bool v7Failed = false;
                Exception exceptionToThrow = null;
                ServerBackupLocation serverLocation = (ServerBackupLocation)location;
                // As in the specific lookup, the caller's location is set to V7 here and to
                // V6AndV7 below, and left that way.
                serverLocation.AosVersion = AosVersion.V7;
                proxy = new Proxy(providerFactory.ProfileFolderProvider, logProvider);

                ControlConnectionDetails controlData = new ControlConnectionDetails
                {
                    ServerAddress = serverLocation.ServerAddress,
                    ServerPort = serverLocation.ControlPort,
                    UserName = serverLocation.Credential.Username,
                    Password = serverLocation.Credential.Password,
                    BaseUrl = "api",
                    PasswordHash = "",
                    UseHttps = false
                };
                SessionDetails sessionDetails = new SessionDetails(SessionType.Restore, serverLocation.Credential.Username, serverLocation.Credential.Password);

                SessionResponse sessionResponse = proxy.Sessions.StartSession(controlData, sessionDetails);
                sessionResponse.ThrowIfError(logProvider);

                // A protocol mismatch here records ALTERR_RESTORABLEBACKUPDATALOCATOR_009 rather
                // than 010, again without stopping the versions request.
                if (!sessionResponse.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Client protocol version is " + ControlConnectionDetails.ProtocolVersion + " which does not match with server version " + sessionResponse.ProtocolVersion);
                    v7Failed = true;
                    exceptionToThrow = new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_009|^|" + ControlConnectionDetails.ProtocolVersion + "|^|" + sessionResponse.ProtocolVersion);
                }

                controlData.SetAuthentictedDetails(sessionResponse.Jwt);

                // No VM list is passed, so the server is asked for every restorable V7 version.
                RestoreableVersionsDetails versionsDetails = new RestoreableVersionsDetails();
                RestoreableVersionsResponse versionsResponse = proxy.RestoreableOperationsProxy.GetRestoreableVersions(controlData, versionsDetails, sessionResponse.SessionId);
                // Failure records ALTERR_RESTORABLEBACKUPDATALOCATOR_011 and replaces any
                // protocol-mismatch error.
                if (!versionsResponse.Success)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "V7 Get Versions failed");
                    v7Failed = true;
                    exceptionToThrow = new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_011");
                }


                proxy.Sessions.EndSession(controlData, sessionResponse.SessionId).ThrowIfError(logProvider);

                if (versionsResponse.RestoreDetails != null && versionsResponse.RestoreDetails.Any())
                {
                    restoreOptions.AddRange(versionsResponse.RestoreDetails);
                }

                if (serverLocation.ServerType != ServerBackupLocationType.Cdp) //We don't support CDP with V6
                {
                    try
                    {
                        // The offsite query here asks only for unconfigured VMs (getConfiguredVms
                        // false, getUnconfiguredVms true) with no host/VM map and no include list.
                        serverLocation.AosVersion = AosVersion.V6AndV7;
                        List<VirtualMachineRestoreDetails> versions = GetServerVirtualMachinesAvailableForRestore(((ServerBackupLocation)location), false, true, null, null, logProvider);
                        if (versions != null && versions.Any())
                        {
                            restoreOptions.AddRange(versions);
                        }
                    }
                    catch(Exception ex)
                    {
                        // A V6 failure is logged and flagged with code 012; the V7 results already
                        // added are still returned unless V7 also failed.
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "V6 Get Versions failed", ex);
                        v6Failed = true;
                        exceptionToThrow = new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_012");
                    }
                }

                if (v6Failed && v7Failed)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Both V6 and V7 Get Versions failed");
                    throw exceptionToThrow;
                }
                    
            }
            else if (location is CloudBackupLocation)
            {
                // Unlike the specific lookup, this branch calls ListVirtualMachineDetails and maps
                // each item with VirtualMachineRestoreDetailsMapper instead of downloading and
                // parsing a database per VM.
                var cloudLocation = (CloudBackupLocation) location;

                using (ICloudStorageProvider cloudProvider = providerFactory.GetCloudStorageProvider(cloudLocation, logProvider))
                {
                    CloudAccountDetails azureAccountDetails = new CloudAccountDetails()
                    {
                        ConnectionString = cloudLocation.Credential.Password
                    };

                    IEnumerable<VirtualMachineRestoreDetails> versions = cloudProvider.ListVirtualMachineDetails(azureAccountDetails)
                        .Select(VirtualMachineRestoreDetailsMapper.ToVirtualMachineRestoreDetails);

                    restoreOptions.AddRange(versions);
                }
            }
            else if (location is S3BackupLocation s3BackupLocation)
            {
                // S3 locations are enumerated in full by S3RetrieveAll, realm by realm, with no
                // filter.
                IConfigurationProvider configProvider = providerFactory.DedupProvider
                    .CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logProvider);

                restoreOptions.AddRange(S3RetrieveAll(s3BackupLocation, logProvider, configProvider));
            }
            else
            {
                // Any location type not matched above ends here.
                throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_002");
            }

           

            return restoreOptions;
        }

        /// <summary>
        /// Similar to GetAllVirtualMachinesAvailableForRestore but restricted to VMs that are backed up in the specified 
        /// backup location that matches the specified configured Host and Vm object. 
        /// </summary>
        /// <param name="location"></param>
        /// <param name="isPrimary"></param>
        /// <param name="configuredHostVms"></param>
        /// <param name="configuredVmsToInclude"></param>
        /// <param name="logProvider"></param>
        /// <returns></returns>
        public List<VirtualMachineRestoreDetails> GetSpecificLocalVirtualMachinesAvailableForRestore(BackupLocation location, bool isPrimary = true, Dictionary<Host, VirtualMachine> configuredHostVms = null, List<ClusterVmIdentifier> configuredVmsToInclude = null, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }           
            logProvider.Trace(MethodBase.GetCurrentMethod().Name);

            // PrepareBackupLocation must succeed before any folder is read; a false result throws
            // ALTERR_DRIVELOCATION_001 and nothing is scanned.
            if (!providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, logProvider, location))
            {
                throw new Exception("ALTERR_DRIVELOCATION_001");
            }

            List<VirtualMachineRestoreDetails> restoreOptions = new List<VirtualMachineRestoreDetails>();

            #region V7 Versions
            // V7 data is read through the dedup repository; any failure in this whole region is
            // logged and the method carries on with the traditional folders, so a V7 problem does
            // not stop the traditional probe.
            try
            {
                IConfigurationProvider configProvider = providerFactory.DedupProvider.CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logProvider);
                // A disposable temporary folder is passed to the repository provider as a working
                // path and lives only as long as this block.
                using (var tmpReopsitoryProvider = providerFactory.GetIDisposableTempFolderProvider(logProvider, ""))
                
                {
                    // Primary and offsite V7 data sit under different root folders, so isPrimary
                    // picks V7BasePath or V7SBasePath.
                    string rootFolder = (isPrimary ? FileAndFolderNames.V7BasePath : FileAndFolderNames.V7SBasePath);
                    var repositoryProvider = new RepositoryProvider(
                        location, configProvider, tmpReopsitoryProvider.FolderPath, logProvider, rootFolder);
                    // FileMode.Open requires an existing repository; an opening failure falls to
                    // the region's catch.
                    repositoryProvider.Open(FileMode.Open);

                    //Get all V7 details in this location
                    foreach (var realm in repositoryProvider.GetAllRealms(RepositoryProvider.BackupPartitionType.Protected))
                    {
                        // Each realm of the Protected partition gets its own try, so one
                        // unreadable realm is logged and the remaining realms are still searched.
                        try
                        {
                            // SelectRealm must come before the tracking-file read and the folder
                            // lookups below, which act on the selected realm.
                            repositoryProvider.SelectRealm(realm.RealmId, FileMode.Open);

                            // Only tracking records in the Protected category are kept, each
                            // payload cast to EntityPayload carrying customer, cluster and VM IDs;
                            // the query is deferred and read by the loop below, still inside this
                            // realm's try.
                            var vmIds = from r in repositoryProvider.TrackingFile.ReadAll()
                                        where r.Category == Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.Categories.Protected
                                        select (EntityPayload)r.Payload;


                            foreach (var vmId in vmIds)
                            {
                                // Without a host/VM map no tracked VM can match, so the V7 region
                                // adds nothing when configuredHostVms is null.
                                if (configuredHostVms != null)
                                {
                                    foreach (var h in configuredHostVms)
                                    {
                                        try
                                        {
                                            // A tracked VM matches a configured pair when both its
                                            // cluster ID and its VM ID equal the pair's ClusterId
                                            // and VirtualMachineSystemId, ignoring case; nothing
                                            // else about the host is compared.
                                            if (vmId.ClusterId.Equals(h.Key.ClusterId, StringComparison.OrdinalIgnoreCase) && vmId.VmId.Equals(h.Value.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // The VM folder inside the selected realm is built
                                                // from the tracked customer, cluster and VM IDs and
                                                // then parsed like any other VM folder.
                                                string refToVmFolder = repositoryProvider.SelectedRealmPathProvider.GetVmFolder(vmId.CustomerId, vmId.ClusterId, vmId.VmId);
                                                VirtualMachineRestoreDetails details = ProcessVirtualMachineDirectory(refToVmFolder, logProvider);
                                                // The customer ID comes from the tracking record, so
                                                // each version carries the customer it was backed up
                                                // under.
                                                foreach (VersionDetails vd in details.VersionDetails)
                                                {
                                                    vd.CustomerId = vmId.CustomerId;
                                                }
                                               
                                                

                                                // SourcePath is set to the realm base path rather
                                                // than the VM folder, unlike the traditional entries
                                                // added below.
                                                details.SourcePath = repositoryProvider.SelectedRealmPathProvider.RealmBasePath;
                                                restoreOptions.Add(details);
                                            }
                                        }
                                        catch (Exception gee)
                                        {
                                            // A failure for one host/VM pair is logged and the
                                            // remaining pairs are still compared.
                                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not process VM ID " + h.Value.VirtualMachineSystemId, gee);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception gee)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Could not process Realm ID {realm.RealmId}", gee);
                        }
                    }
                }

            }
            catch (Exception ge)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "V7 versions could not be retrieved", ge);
            }
            #endregion

            #region Traditional Versions
            // Traditional folders are probed for every configured pair and each result is added
            // whatever its status, so a VM with no data there still appears, marked
            // BackupDataDoesNotExist or Error; a VM can therefore be listed by both the V7 and the
            // traditional pass.
            if (configuredHostVms != null)
            {
                foreach (var h in configuredHostVms)
                {
                    // Primary locations use the backup path provider; offsite ones use
                    // GetOffsiteBackupFolderPath, which throws for server locations. Nothing in
                    // this region catches, so such an exception ends the method.
                    string backupFolderPath = isPrimary ? providerFactory.BackupPathProvider.GetBackupFolderPath(location, h.Key, h.Value) : GetOffsiteBackupFolderPath(location, h.Key, h.Value);
                    restoreOptions.Add(ProcessVirtualMachineDirectory(backupFolderPath, logProvider));
                }
            }
            #endregion

            return restoreOptions;

        }

        /// <summary>
        /// Assumes the primary or secondary backup location beond the configured path in the location object
        /// (so if there are two locations, check both)
        /// </summary>
        /// <param name="location"></param>
        /// <param name="isPrimary"></param>
        /// <param name="isConfigured"></param>
        /// <param name="logProvider"></param>
        /// <returns></returns>
        public List<VirtualMachineRestoreDetails> GetAllLocalVirtualMachinesAvailableForRestore(BackupLocation location, bool isPrimary, bool isConfigured, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            // Unconfigured locations are scanned exactly as given; configured ones are scanned
            // twice, beneath the V6 root folder name and then beneath the V7 one.
            List<VirtualMachineRestoreDetails> allRestoreOptions = new List<VirtualMachineRestoreDetails>();
            //Configured Backup Locations won't have been created for the Offsite Backup Locations as we do not do this initially
            
            if (isConfigured)
            {
                // Pass 0 uses the V6 BackupPathProvider folder names and pass 1 the V7 ones; with
                // isPrimary false the offsite root names are used. Example: a primary local
                // location D:\Backups is scanned as D:\Backups\<V6 root> and then as
                // D:\Backups\<V7 root>.
                for (int version = 0; version < 2; version++)
                {
                    // backupKey holds the original directory or UNC path while it is altered; the
                    // finally block restores the location only when this is non-empty, so an
                    // unaltered location is left as it is.
                    string backupKey = "";

                    try
                    {
                        string path = (version == 0 ? (isPrimary ? providerFactory.BackupPathProvider.RootFolderName : providerFactory.BackupPathProvider.RootOffsiteFolderName) : (isPrimary ? providerFactory.BackupPathProviderV7.RootFolderName : providerFactory.BackupPathProviderV7.RootOffsiteFolderName));
                        // Only Local and Network location types are handled; any other type falls
                        // through the switch and contributes nothing to either pass.
                        switch (location.LocationType)
                        {
                            case LocationType.Local:
                                {
                                    LocalBackupLocation localLocation = location as LocalBackupLocation;
                                    // If the directory already ends with the root folder name,
                                    // this pass scans nothing rather than scanning the directory
                                    // itself.
                                    if (localLocation != null && !localLocation.Directory.EndsWith(path))
                                    {
                                        backupKey = localLocation.Directory;
                                        // The caller's location object is changed in place; the
                                        // finally block puts the original directory back before
                                        // the next pass, which would otherwise append its folder
                                        // to the already extended path.
                                        localLocation.Directory = Paths.Combine(backupKey, path);
                                        location = localLocation;
                                        // isConfigured is passed as true, which skips the
                                        // empty-directory check in the scan.
                                        List<VirtualMachineRestoreDetails> restoreDetails = GetRestoreableVirtualMachineFromBackupLocation(location, true, logProvider);
                                        UpdateRestoreDetails(restoreDetails, logProvider);
                                        allRestoreOptions.AddRange(restoreDetails);
                                    }
                                    break;
                                }
                            case LocationType.Network:
                                {
                                    NetworkBackupLocation networkLocation = location as NetworkBackupLocation;
                                    if (networkLocation != null)
                                    {
                                        bool appendProtectedFolder = true;
                                        // The location string is split on backslashes with empty
                                        // parts removed, so for \\server\share\folder splits[1] is
                                        // the share name.
                                        string[] splits = networkLocation.ToString().Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                                        if (splits.Length >= 2)
                                        {
                                            string splitShareName = splits[1];
                                            // A share whose name starts with Lannoto- and ends
                                            // with $ is scanned as given, without the root folder
                                            // appended; backupKey stays empty, so the finally
                                            // block leaves the location alone.
                                            if (splitShareName.StartsWith("Lannoto-") && splitShareName.EndsWith("$"))
                                            {
                                                appendProtectedFolder = false;
                                            }
                                        }
                                        if (appendProtectedFolder)
                                        {
                                            backupKey = networkLocation.UncPath;
                                            networkLocation.UncPath = Paths.Combine(backupKey, path);
                                            location = networkLocation;
                                            List<VirtualMachineRestoreDetails> restoreDetails = GetRestoreableVirtualMachineFromBackupLocation(location, true, logProvider);
                                            UpdateRestoreDetails(restoreDetails, logProvider);
                                            allRestoreOptions.AddRange(restoreDetails);
                                        }
                                        else {
                                            location = networkLocation;
                                            List<VirtualMachineRestoreDetails> restoreDetails = GetRestoreableVirtualMachineFromBackupLocation(location, true, logProvider);
                                            UpdateRestoreDetails(restoreDetails, logProvider);
                                            allRestoreOptions.AddRange(restoreDetails);
                                        }
                                    }
                                    break;
                                }
                        }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // An error in either pass, including
                        // ALTERR_RESTORABLEBACKUPDATALOCATOR_006 from UpdateRestoreDetails, is
                        // logged and the loop goes on to the next pass; that pass's results are
                        // all lost because they are added only after UpdateRestoreDetails returns.
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to process " + (version == 0 ? "V6" : "V7") + " configured scan", ex);
                        continue;
                    }
                    finally
                    {
                        // Runs after both success and failure, so the caller's location does not
                        // keep the extended path once a pass ends.
                        if (!string.IsNullOrEmpty(backupKey))
                        {
                            switch (location.LocationType)
                            {
                                case LocationType.Local:
                                    {
                                        (location as LocalBackupLocation).Directory = backupKey;
                                        location = (location as LocalBackupLocation);
                                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Local location directory set to " + backupKey);
                                        break;
                                    }
                                case LocationType.Network:
                                    (location as NetworkBackupLocation).UncPath = backupKey;
                                    location = (location as NetworkBackupLocation);
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Network location UNC set to " + backupKey);
                                    break;
                            }
                        }
                    }
                }
                return allRestoreOptions;
            }
            else
            {
                // Unconfigured locations are scanned as given with isConfigured false, so a local
                // location with an empty directory throws ALTERR_RESTORABLEBACKUPDATALOCATOR_004,
                // and any error, including from UpdateRestoreDetails, reaches the caller.
                List<VirtualMachineRestoreDetails> restoreDetails = GetRestoreableVirtualMachineFromBackupLocation(location, false, logProvider);
                UpdateRestoreDetails(restoreDetails, logProvider);
                allRestoreOptions.AddRange(restoreDetails);
                return allRestoreOptions;
            }
        }


        #region Private Methods

        /// <summary>
        /// This method will check to see if vm details has any versions - if it has, it will check the versions to 
        /// see if they are a new V7 format.  If the versions are V7 format, it will update the path of the backup data
        /// to remove the CustomerGuid and RealmId.
        /// (We do this to ensure when we call this method for the primary folder and the offsite folder the Status of the restorable vm is updated)
        /// </summary>
        /// <param name="restoreDetail"></param>
        /// <param name="logProvider"></param>
        private void UpdateRestoreDetails(VirtualMachineRestoreDetails restoreDetail, ILogProvider logProvider)
        {
            // Null details are ignored, and details without any versions are left untouched.
            if (restoreDetail != null)
            {           
                //Ensure restoredetails are not null and if they do not have any version v6 or v7, no need to process them because they will already be processed.
                if (restoreDetail.VersionDetails.Any())
                {
                    // Only when every version is V7 is the folder layout rewritten. Example:
                    // SourcePath D:\a\b\c\d\e gives customer folder c for each version, and
                    // SourcePath becomes D:\a, four levels up; a customer folder named Default, in
                    // any case, gives a null CustomerId.
                    if (restoreDetail.VersionDetails.TrueForAll(x => x.VersionFormat == BackupVersionFormat.V7))
                    {
                        //Store CustomerGuid, if it's the default guid then store this as null
                        foreach (var versionDetail in restoreDetail.VersionDetails)
                        {
                            //Set Eg V7 Customerfolder variable
                            var customerFolderName = Paths.GetFileName(Paths.GetDirectoryName(Paths.GetDirectoryName(restoreDetail.SourcePath)));

                            //Set Customerguid to V7 custoemrfolder variable (if its default then set customerguid to null)
                            versionDetail.CustomerId = customerFolderName.Equals("Default", StringComparison.OrdinalIgnoreCase) ? null : customerFolderName;
                        }

                        //Update SourcePath
                        restoreDetail.SourcePath = Paths.GetDirectoryName(
                            Paths.GetDirectoryName(
                                Paths.GetDirectoryName(Paths.GetDirectoryName(restoreDetail.SourcePath)))
                        );

                        // After the rewrite the new SourcePath must hold a realm tracking file as
                        // located by RealmPathProvider; otherwise
                        // ALTERR_RESTORABLEBACKUPDATALOCATOR_006 is thrown, with the customer IDs
                        // and new SourcePath already written onto the details.
                        if (!FileOp.Exists(new Contracts.Data.DataTransfer.Dedup.Helpers.RealmPathProvider(restoreDetail.SourcePath).TrackingFilePath))
                        {
                            throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_006");
                        }
                    }
                    else
                    {
                        //NB We don't currently update restoreDetails if the version details are V6 because we have no way of detecting if they are accessing a V7S folder which 
                        //also contains v6 backups (which would have already been picked up and processed by the V6 folder scan when they wanted to detect physical backups).
                        //This will mean that the restorestatus will not be updated - but it won't cause any actual damage.  The fact is they won't want to restore a v7 vm from
                        //a v6 backup folder anyway because the restore will fail because the v6 folder will not contain the CustomerGuid and RealmId data.

                        //So for now all we can do is check to see if its valid - its invalid if:
                        //(a) There are a mixture of V7 or V6 version formats which should not be possible - V7 should be in the NewFormat folder and V6 in the v6 format folders      
                        //(b)Checking for this wont do any good because if its invalid we dont currently stop the restore options, as it is, the user must select the restore option

                        if (restoreDetail.VersionDetails.TrueForAll(x => x.VersionFormat == BackupVersionFormat.V6))
                        {
                            // All-V6 details are returned unchanged.
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "This is a v6 version so there is nothing to update");
                            return;
                        }

                        // Details mixing V6 and V7 versions are only logged and stay unchanged;
                        // they still reach the caller.
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Backup data is invalid as it does not only contain v7 formats");
                    }
                }
            }
        }

        /// <summary>
        /// Applies the single-item rewrite to each entry in order; an exception from one entry
        /// stops the loop, leaving earlier entries rewritten and later ones not.
        /// </summary>
        private void UpdateRestoreDetails(List<VirtualMachineRestoreDetails> currentRestoreDetails, ILogProvider logProvider)
        {
            if (currentRestoreDetails != null && currentRestoreDetails.Any())
            {
                foreach (VirtualMachineRestoreDetails restoreDetail in currentRestoreDetails)
                {
                    UpdateRestoreDetails(restoreDetail, logProvider);
                }
            }
        }

        /// <summary>
        /// Finds every folder under a local or network location that holds the backup-data
        /// database, locked or unlocked, and parses each in full with
        /// ProcessVirtualMachineDirectory; GetRestoreableVirtualMachineFromBackupLocation runs the
        /// same search but builds lightweight details from marker files.
        /// </summary>
        private List<VirtualMachineRestoreDetails> ScanBackupLocation(BackupLocation location, bool isConfigured, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            List<VirtualMachineRestoreDetails> restoreOptions = new List<VirtualMachineRestoreDetails>();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name);

            if (!providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, logProvider, location))
            {
                throw new Exception("ALTERR_DRIVELOCATION_001");
            }

            string scanRoot;
            if (location is LocalBackupLocation localLocation)
            {
                // An unconfigured local location must name a directory, otherwise
                // ALTERR_RESTORABLEBACKUPDATALOCATOR_004 is thrown; configured locations skip this
                // check.
                if (!isConfigured && string.IsNullOrEmpty(localLocation.Directory))
                {
                    throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_004");
                }
                // The location's ToString value is the folder that gets searched.
                scanRoot = localLocation.ToString();
            }
            else if (location is NetworkBackupLocation networkLocation)
            {
                scanRoot = networkLocation.ToString();
            }
            else
            {
                throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_002");
            }

            // Both the plain database file name and its .Locked variant are searched recursively,
            // so a VM folder whose database is locked is still found.
            var unlockedFiles = FolderSearch.GetFilePatternRecursive(scanRoot, providerFactory.BackupPathProviderV7.BackupDataDbFileName);
            var lockedFiles = FolderSearch.GetFilePatternRecursive(scanRoot, providerFactory.BackupPathProviderV7.BackupDataDbFileName + ".Locked");
            // Every ancestor folder of a match is checked, and one named LannotoTrash in any
            // letter case excludes it. Example: E:\data\LannotoTrash\vm1\<database> is skipped
            // because its grandparent is LannotoTrash.
            var candidateFiles = unlockedFiles.Concat(lockedFiles).Where(dataFile =>
            {
                //Skip anything that sits below an LannotoTrash directory
                for (var folder = Path.GetDirectoryName(dataFile); folder != null; folder = Path.GetDirectoryName(folder))
                {
                    if (string.Equals(Path.GetFileName(folder), "LannotoTrash", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            });

            foreach (var dataFile in candidateFiles)
            {
                try
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "backupDataFile: " + dataFile);

                    // Files lying under the profile folder's parent directory are skipped,
                    // compared by case-insensitive path prefix.
                    if (dataFile.StartsWith(providerFactory.ProfileFolderProvider.ProfileFolderParent, StringComparison.OrdinalIgnoreCase))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping File: " + dataFile);
                        continue;
                    }

                    var vmFolder = Paths.GetDirectoryName(dataFile);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "backupDataParentDirectory: " + vmFolder);

                    // One entry is added per matching file, so a folder holding both a locked and
                    // an unlocked database produces two entries.
                    restoreOptions.Add(ProcessVirtualMachineDirectory(vmFolder, logProvider));
                }
                catch (Exception ex)
                {
                    // A per-file error is logged and skipped so one bad folder does not end the
                    // scan.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Processing: " + dataFile, ex);
                }
            }

            return restoreOptions;
        }

        #region Key Store Methods
        /// <summary>
        /// Opens a unit of work (created with true) on the configuration database and returns the
        /// stored master key; both the unit of work and the context are disposed before the value
        /// is returned.
        /// </summary>
        private string GetEncryptionKeyFromConfig()
        {
            using (var dbContext = providerFactory.Config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    var encKeys = uow.MasterEncryptionKeys.Get();
                    return encKeys.Key;
                }
            }
        }

        /// <summary>
        /// Returns an empty string when no key is configured; for V7 it returns the supplied key
        /// check value unchanged, and for V6 a password hash of the upper-cased VM ID under the
        /// master key. Example: vmGuid abc-1 in V6 format is hashed as ABC-1.
        /// </summary>
        private string GetActiveConfigEcHashForVm(string vmGuid, string encryptionKey, BackupVersionFormat backupVersionFormat, string activeEcHashInKeyStore)
        {
            if (String.IsNullOrEmpty(encryptionKey))
            {
                return "";
            }

            if (backupVersionFormat == BackupVersionFormat.V7)
            {
                return activeEcHashInKeyStore;
            }

            if (backupVersionFormat == BackupVersionFormat.V6 && !String.IsNullOrEmpty(encryptionKey))
            {
                return providerFactory.PasswordSecurity.HashPassword(vmGuid.ToUpper(), encryptionKey);
            }

            return "";
        }
        #endregion

        /// <summary>
        /// Parses one VM folder's backup-data database into restore details; errors in its main
        /// body are caught and reported as RestoreStatus Error rather than thrown.
        /// </summary>
        private VirtualMachineRestoreDetails ProcessVirtualMachineDirectory(string virtualMachineDirectory, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            // Details start as ClientVersion V7 whatever the database turns out to contain.
            VirtualMachineRestoreDetails virtualMachineRestoreDetails = new VirtualMachineRestoreDetails() { ClientVersion = VirtualMachineRestoreDetails.ClientVersionType.V7 };
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, virtualMachineDirectory);
            // Each call gets its own temp folder named with a new GUID, so parses running at the
            // same time do not collide; the folder is deleted in the finally block.
            string tempBackupDirectory = Paths.CombineMultiple(new string[]
            {
                this.providerFactory.ProfileFolderProvider.TempFolder,
                Guid.NewGuid().ToString()
            });
            try
            {
                FolderOp.Create(tempBackupDirectory);
                virtualMachineRestoreDetails.SourcePath = virtualMachineDirectory;
                // The history manager is given the VM folder, the temp folder and the database
                // file name; either a locked or an unlocked copy of the database counts as
                // present.
                IBackupHistoryManager backupDataManager = providerFactory.GetIBackupHistoryManagerInstance(virtualMachineDirectory, tempBackupDirectory, providerFactory.BackupPathProviderV7.BackupDataDbFileName, logProvider);
                if (backupDataManager.OriginalUnlockedDatabaseExists || backupDataManager.OriginalLockedDatabaseExists)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "OriginalDatabaseExists");
                    backupDataManager.GetBackupDataForRestore();
                    // int.MaxValue as the count asks for every successful history entry, not a
                    // limited few.
                    List<BackupHistory> versions = (from v in backupDataManager.GetLatestHistoryEntries(int.MaxValue, Contracts.Data.Controllers.BaseResult.Success, true)
                                                    select v).ToList<BackupHistory>();
                    // A database with no successful entries is reported the same way as a missing
                    // database.
                    if (versions.Count == 0)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Version Count = 0");
                        virtualMachineRestoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.BackupDataDoesNotExist;
                    }
                    else
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Version Count > 0");
                        virtualMachineRestoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.CanRestore;
                        // VM, cluster and host identity come from the first entry returned; later
                        // entries are not compared against it.
                        virtualMachineRestoreDetails.EcHash = versions[0].ECHash;
                        virtualMachineRestoreDetails.VirtualMachineName = versions[0].VirtualMachineName;
                        virtualMachineRestoreDetails.VirtualMachineSystemId = versions[0].VirtualMachineID;
                        virtualMachineRestoreDetails.ClusterId = versions[0].ClusterID;
                        virtualMachineRestoreDetails.ClusterName = versions[0].ClusterName;
                        virtualMachineRestoreDetails.HostId = versions[0].HostID;
                        virtualMachineRestoreDetails.HostName = versions[0].HostName;
                        virtualMachineRestoreDetails.HostType = versions[0].HostType;
                        virtualMachineRestoreDetails.VirtualMachineHardwareVersion = versions[0].VirtualMachineHardwareVersion;
                        // Maintained entries are skipped, and a timestamp already listed is not
                        // added again. Example: two entries with the same timestamp produce one
                        // version, built from whichever came first.
                        foreach (BackupHistory versionHistory in versions)
                        {
                            if (!versionHistory.Maintained)
                            {
                                if (!virtualMachineRestoreDetails.Versions.Contains(versionHistory.VersionTimestamp))
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Listing Version: " + versionHistory.VersionTimestamp.ToString());
                                    virtualMachineRestoreDetails.Versions.Add(versionHistory.VersionTimestamp);
                                    VersionDetails versionDetail = new VersionDetails
                                    {
                                        Version = versionHistory.VersionTimestamp,
                                        VersionFormat = versionHistory.BackupVersionFormat,
                                        TimezoneOffset = versionHistory.TimezoneOffset,
                                        TimezoneId = versionHistory.TimezoneId,
                                        ConsistencyType = versionHistory.ConsistencyType,
                                        CdpBackupHistoryType = versionHistory.CdpBackupHistoryType
                                    };
                                    Version minimumDiskFormatSupportedForRestore = new Version(7, 5, 6, 0);
                                    // new Version throws on a malformed ProductVersion string; the
                                    // outer catch then marks the whole VM as Error.
                                    Version versionBackupCreatedWith = new Version(versionHistory.ProductVersion);
                                    foreach (var file in versionHistory.Files)
                                    {
                                        // Maintained or excluded files produce no disk entry.
                                        if (!file.Maintained && !file.Excluded)
                                        {
                                            VersionRestoreDiskDetails detailsDetail = new VersionRestoreDiskDetails
                                            {
                                                BackupFilename = file.BackupFileName,
                                                SourceFilepath = file.SourceFilePath,
                                                PlatformFilepath = file.PlatformFilePath,
                                                PlatformFilename = !string.IsNullOrEmpty(file.PlatformFilePath) ? Path.GetFileName(file.PlatformFilePath) : null,
                                                ParentFilename = !string.IsNullOrEmpty(file.ParentPath) ? Path.GetFileName(file.ParentPath) : null
                                            };
                                            if (versionBackupCreatedWith.CompareTo(minimumDiskFormatSupportedForRestore) < 0)
                                            {
                                                detailsDetail.NotSupportedReason = RestoreDiskNotSupportedReason.RequiresNewerProductVersion;
                                            }
                                            else
                                            {
                                                // Disks whose platform path is empty or does not end
                                                // in .vhdx, .vhd or .vmdk (any case) are marked
                                                // Unsupported, yet still get their parent and root
                                                // flags below.
                                                if (string.IsNullOrEmpty(file.PlatformFilePath) || (!file.PlatformFilePath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) && !file.PlatformFilePath.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) && !file.PlatformFilePath.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase)))
                                                {
                                                    detailsDetail.NotSupportedReason = RestoreDiskNotSupportedReason.Unsupported;
                                                }
                                                // For HostOperatingSystem values 12 through 14 the
                                                // disk chain is worked out from parent paths; every
                                                // other value treats each disk as a standalone root.
                                                if ((int)versionHistory.HostOperatingSystem >= 12 && (int)versionHistory.HostOperatingSystem <= 14)
                                                {
                                                    // A disk is a parent when some file of the same
                                                    // version names this disk's platform path as its
                                                    // ParentPath, ignoring case. Example: if b.vhdx has
                                                    // a ParentPath equal to a.vhdx's platform path,
                                                    // a.vhdx gets IsParent true.
                                                    detailsDetail.IsParent = ((IEnumerable<BackupFile>)versionHistory.Files).Any((BackupFile f) => !string.IsNullOrEmpty(f.PlatformFilePath) && !string.IsNullOrEmpty(file.PlatformFilePath) && !string.IsNullOrEmpty(f.ParentPath) && f.ParentPath.Equals(file.PlatformFilePath, StringComparison.OrdinalIgnoreCase));
                                                    // A disk is a root when its ParentPath is the
                                                    // literal word Parent, ignoring case.
                                                    detailsDetail.IsRoot = (!string.IsNullOrEmpty(file.ParentPath) && file.ParentPath.Equals("Parent", StringComparison.OrdinalIgnoreCase));
                                                }
                                                else
                                                {
                                                    detailsDetail.IsParent = false;
                                                    detailsDetail.IsRoot = true;
                                                }
                                            }
                                            versionDetail.VersionRestoreDiskDetails.Add(detailsDetail);
                                        }
                                    }
                                    // A version is added even when every file was skipped, leaving
                                    // it with no disk entries.
                                    virtualMachineRestoreDetails.VersionDetails.Add(versionDetail);
                                }
                            }
                        }
                    }
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "BackupDataDoesNotExist");
                    virtualMachineRestoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.BackupDataDoesNotExist;
                }
                // When the database gave no name, the name is taken from the first *.details.dat
                // file in the folder with that suffix removed; for example MyVm.details.dat gives
                // MyVm.
                if (string.IsNullOrEmpty(virtualMachineRestoreDetails.VirtualMachineName))
                {
                    try
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to get Vm Details.  Try and build vm details manually.");
                        IEnumerable<string> vmFilesDetailsFiles = FolderSearch.GetFilePattern(virtualMachineDirectory, "*.details.dat");
                        IList<string> vmFilesDetailsFilesList = vmFilesDetailsFiles as IList<string> ?? vmFilesDetailsFiles.ToList<string>();
                        if (vmFilesDetailsFiles != null && vmFilesDetailsFilesList.Any<string>())
                        {
                            virtualMachineRestoreDetails.VirtualMachineName = Paths.GetFileName(vmFilesDetailsFilesList[0]).Replace(".details.dat", "");
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to get Vm Details manually - ignoring error.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error while reading marks the VM as Error; fields set before the failure
                // keep their values.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Processing 2: " + virtualMachineDirectory, ex);
                virtualMachineRestoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.Error;
            }
            finally
            {
                // Cleanup failures are only logged, so a leftover temp folder does not change the
                // returned result.
                try
                {
                    if (!string.IsNullOrEmpty(tempBackupDirectory) && FolderOp.Exists(tempBackupDirectory))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cleaning up Temporary Directory: " + tempBackupDirectory);
                        FolderOp.Delete(tempBackupDirectory, null);
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to delete Temporary Directory: ", ex);
                }
            }
            return virtualMachineRestoreDetails;

        }

        /// <summary>
        /// Downloads a VM's backup-data database from cloud storage into a fresh temp folder and
        /// parses it, once for every realm the provider reports for that VM.
        /// </summary>
        private List<VirtualMachineRestoreDetails> ProcessAzureVirtualMachineVersions(IEnumerable<CloudVirtualMachineIdentifier> cloudVmIdentifiers,
            CloudAccountDetails azureAccountDetails,
            ICloudStorageProvider cloudProvider, ILogProvider logProvider)
        {
            List<VirtualMachineRestoreDetails> restoreDetails = new List<VirtualMachineRestoreDetails>();

            try
            {
                // The provider maps each VM identifier to its realm selectors; only VMs present in
                // that map are processed.
                var cloudRealmSelectors = cloudProvider.GetRealmsForVirtualMachines(azureAccountDetails, cloudVmIdentifiers);

                // The map is flattened into VM/realm pairs. Example: vm1 found in realms r1 and r2
                // yields two pairs, two downloads and two entries.
                foreach (var (cloudVmIdentifier, cloudRealmSelector) in cloudRealmSelectors.SelectMany(kvp =>
                    kvp.Value.Select(cls => (kvp.Key, cls))))
                {
                    try
                    {
                        // Each pair gets its own disposable temp folder, so downloads for
                        // different realms do not overwrite each other.
                        using (var tempFolder = providerFactory.GetIDisposableTempFolderProvider(logProvider))
                        {
                            string directory = Paths.CombineMultiple(tempFolder.FolderPath,
                                $"{cloudVmIdentifier.ClusterId}-{cloudVmIdentifier.VirtualMachineSystemId}");

                            if (FolderOp.Exists(directory) == false)
                            {
                                FolderOp.Create(directory);
                            }

                            // CreateNew fails if the file already exists; the stream is closed by
                            // its using block before parsing, so the downloaded file is complete
                            // when ProcessVirtualMachineDirectory opens it.
                            using (FileStream stream = new FileStream(
                                Paths.Combine(directory,
                                    providerFactory.BackupPathProviderV7.BackupDataDbFileName), FileMode.CreateNew,
                                FileAccess.ReadWrite, FileShare.None))
                            {
                                // A RestoreVirtualMachine session is opened for this VM and realm
                                // just for the download and ended right after it.
                                var startResponse = cloudProvider.StartCloudSession(azureAccountDetails,
                                    CloudEnums.SessionType.RestoreVirtualMachine, cloudRealmSelector,
                                    cloudVmIdentifier, false, false, null, null, null);

                                cloudProvider.DownloadBackupData(startResponse.SessionId, stream, cloudVmIdentifier);
                                cloudProvider.EndCloudSession(startResponse.SessionId);
                            }

                            // Parsing happens inside the temp folder's using block, while the
                            // downloaded file is still present.
                            var restoreDetail = ProcessVirtualMachineDirectory(directory, logProvider);
                            foreach (VersionDetails version in restoreDetail.VersionDetails)
                            {
                                // Each version is tagged with the realm selector it was downloaded
                                // from.
                                version.RealmSelector = cloudRealmSelector.ToCloudRealmSelector();
                            }

                            restoreDetails.Add(restoreDetail);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one pair is logged and the next pair is tried.
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Failed to process CloudRealmSelector {cloudRealmSelector}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the realm lookup or its enumeration is logged and whatever was
                // collected so far is returned.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Failed to process VMs: {cloudVmIdentifiers}", ex);
            }

            return restoreDetails;
        }

        /// <summary>
        /// Fetches one VM's backup-data database from an S3 realm into a temp folder, parses it and
        /// tags each version with the realm; the list holds one entry on success and none on
        /// failure.
        /// </summary>
        private List<VirtualMachineRestoreDetails> ProcessS3VirtualMachineInRealm(IS3Client client,
            VirtualMachineIdentifier vmId, ILogProvider logProvider, IConfigurationProvider configProvider,
            RealmDetails realm, S3RealmPathProvider realmPathProvider)
        {
            List<VirtualMachineRestoreDetails> restoreDetails = new List<VirtualMachineRestoreDetails>();

            try
            {
                using (var tempFolder = providerFactory.GetIDisposableTempFolderProvider(logProvider))
                {
                    // The folder name joins customer, cluster and VM IDs; a null customer ID
                    // interpolates as empty, so cluster c1 and VM v1 give -c1-v1.
                    string directory = Paths.CombineMultiple(tempFolder.FolderPath,
                        $"{vmId.CustomerId}-{vmId.ClusterId}-{vmId.VmId}");

                    if (FolderOp.Exists(directory) == false)
                    {
                        FolderOp.Create(directory);
                    }

                    using (FileStream stream = new FileStream(
                        Paths.Combine(directory,
                            providerFactory.BackupPathProviderV7.BackupDataDbFileName), FileMode.CreateNew,
                        FileAccess.ReadWrite, FileShare.None))
                    {
                        // The fetch is described as a BackupData record whose payload is the VM's
                        // identifier.
                        Record model = new Record(Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.Categories.BackupData, new EntityPayload(vmId));

                        S3UtilFunctions.SetupS3Api();

                        S3Api api = new S3Api(client, new S3NoConsistentService(), logProvider,
                            realmPathProvider, tempFolder.FolderPath, configProvider);

                        // The record's file is locked and fetched into the stream, with the
                        // configuration's short dedup lock timeout passed as the timeout.
                        api.LockAndFetchFile(model, stream, configProvider.DedupFileLockShortTimeout);
                    }

                    VirtualMachineRestoreDetails restoreDetail = ProcessVirtualMachineDirectory(directory,
                        logProvider);

                    foreach (VersionDetails version in restoreDetail.VersionDetails)
                    {
                        // Both a RealmSelector built from the realm details and the realm ID
                        // itself are stored on every version.
                        version.RealmSelector = new RealmSelector(realm);
                        version.RealmId = realm.RealmId;
                    }

                    restoreDetails.Add(restoreDetail);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the realm and an empty list is returned, so callers can
                // keep iterating.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Failed to process RealmSelector {realm}", ex);
            }

            return restoreDetails;
        }

        /// <summary>
        /// Builds &lt;offsite root&gt;\&lt;cluster ID&gt;\&lt;VM system ID&gt; through the two
        /// overloads below.
        /// </summary>
        private string GetOffsiteBackupFolderPath(BackupLocation backupLocation, Host host, VirtualMachine virtualMachine)
        {
            return Paths.Combine(GetOffsiteBackupFolderPath(backupLocation, host), virtualMachine.VirtualMachineSystemId);
        }

        /// <summary>
        /// Appends the host's cluster ID to the offsite root folder.
        /// </summary>
        private string GetOffsiteBackupFolderPath(BackupLocation backupLocation, Host host)
        {
            return Paths.Combine(GetOffsiteBackupFolderPath(backupLocation), host.ClusterId);
        }

        //server locations are not configured on the secondary until they are set, so we can never get here for a server backup location type
        private string GetOffsiteBackupFolderPath(BackupLocation backupLocation)
        {
            // Server locations have no folder layout here and throw
            // ALTERR_RESTORABLEBACKUPDATALOCATOR_006.
            if (backupLocation is ServerBackupLocation)
            {
                throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_006");
            }

            bool appendProtectedFolder = true;
            string location = backupLocation.ToString();

            #region Determine Offsite Path Type
            //Determine what the offsite backup location folder stucture should be
            if (location.EndsWith(@"\" + providerFactory.BackupPathProviderV7.RootOffsiteFolderName, StringComparison.OrdinalIgnoreCase) || location.EndsWith(@"\" + providerFactory.BackupPathProviderV7.RootOffsiteFolderName + @"\", StringComparison.OrdinalIgnoreCase))
            {
                // A location already ending in the V7 offsite root folder name, with or without a
                // trailing backslash and in any case, is used as it is.
                appendProtectedFolder = false;
            }

            // For a network path with at most two segments, such as \\server\<offsite root>, the
            // trailing name is the share itself, so the folder is appended after all.
            if (backupLocation is NetworkBackupLocation && !appendProtectedFolder && location.Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries).Length <= 2)
            {
                appendProtectedFolder = true;
            }

            // Shares named Lannoto-…$ do not get the folder appended, overriding both earlier
            // decisions.
            if (backupLocation is NetworkBackupLocation && appendProtectedFolder)
            {
                string[] splits = location.ToString().Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                if (splits.Length >= 2)
                {
                    string splitShareName = splits[1];
                    if (splitShareName.StartsWith("Lannoto-") && splitShareName.EndsWith("$"))
                    {
                        appendProtectedFolder = false;
                    }
                }
            }
            #endregion

            // Example, with R as the offsite root name: \\srv\data becomes \\srv\data\R, while
            // \\srv\data\R is returned unchanged.
            if (appendProtectedFolder)
            {
                return Paths.CombineMultiple(new string[] { location, providerFactory.BackupPathProviderV7.RootOffsiteFolderName });
            }
            return location;

        }

        /// <summary>
        /// Builds lightweight details for a VM folder without opening its database: status is set
        /// to CanRestore up front and identity comes from marker files and the folder name.
        /// </summary>
        private static VirtualMachineRestoreDetails GetRestoreableVirtualMachineDetails(string virtualMachineDirectory, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            //create the restore details that will be returned (and added to)
            VirtualMachineRestoreDetails virtualMachineRestoreDetails = new VirtualMachineRestoreDetails() { ClientVersion = VirtualMachineRestoreDetails.ClientVersionType.V7 };
            
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, virtualMachineDirectory);
            

            try
            {
                virtualMachineRestoreDetails.SourcePath = virtualMachineDirectory;
                virtualMachineRestoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.CanRestore;
                
                #region Retrieve Host and ClusterId (though we cannot be guaranteed that these values are configured)
                try
                {
                    // The host ID is the name of the first file ending .details_host.dat with both
                    // extensions removed. Example: h42.details_host.dat gives h42. Any error
                    // leaves HostId unset and is only logged.
                    virtualMachineRestoreDetails.HostId = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(Paths.GetFileName(FolderSearch.GetFilePattern(virtualMachineRestoreDetails.SourcePath, "*").FirstOrDefault(x=>x.EndsWith(".details_host.dat")))));
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "HostID could not be resolved from the Backup Drive file", ex);
                }
                
                try
                {
                    // The cluster ID is read the same way from a file ending .details_cluster.dat.
                    virtualMachineRestoreDetails.ClusterId = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(Paths.GetFileName(FolderSearch.GetFilePattern(virtualMachineRestoreDetails.SourcePath, "*").FirstOrDefault(x => x.EndsWith(".details_cluster.dat")))));
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "ClusterID could not be resolved from the Backup Drive file", ex);
                }

                try
                {
                    // The host name is read the same way from a file ending
                    // .details_host_name.dat.
                    virtualMachineRestoreDetails.HostName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(Paths.GetFileName(FolderSearch.GetFilePattern(virtualMachineRestoreDetails.SourcePath, "*").FirstOrDefault(x => x.EndsWith(".details_host_name.dat")))));
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "HostID could not be resolved from the Backup Drive file", ex);
                }
                #endregion

                // The VM system ID is taken as the VM folder's own name.
                virtualMachineRestoreDetails.VirtualMachineSystemId = Path.GetFileName(virtualMachineRestoreDetails.SourcePath);
                if (string.IsNullOrEmpty(virtualMachineRestoreDetails.HostName))
                {
                    // A missing host name falls back to the UiStrings unknown-host text.
                    virtualMachineRestoreDetails.HostName = UiStrings.str_UnknownHost;
                }                                           

                // The VM name comes from the first *.details.dat file with that suffix removed;
                // for example Web01.details.dat gives Web01, and a failure is only logged.
                if (string.IsNullOrEmpty(virtualMachineRestoreDetails.VirtualMachineName))
                {
                    try
                    {
                        IEnumerable<string> vmDetailsFiles = FolderSearch.GetFilePattern(virtualMachineDirectory, "*.details.dat");
                        IList<string> vmFilesDetailsFilesList = vmDetailsFiles as IList<string> ?? vmDetailsFiles.ToList();
                        if (vmDetailsFiles != null && vmFilesDetailsFilesList.Any())
                        { 
                            virtualMachineRestoreDetails.VirtualMachineName = Paths.GetFileName(vmFilesDetailsFilesList[0]).Replace(".details.dat", "");
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to get Vm Details manually - ignoring error.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Processing 2: " + virtualMachineDirectory, ex);
                virtualMachineRestoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.Error;
            }                   

            return virtualMachineRestoreDetails;
        }


        /// <summary>
        /// Recursively finds every folder under a local or network location holding the backup-data
        /// database, locked or not and outside LannotoTrash, and returns lightweight details for
        /// each from GetRestoreableVirtualMachineDetails.
        /// </summary>
        private List<VirtualMachineRestoreDetails> GetRestoreableVirtualMachineFromBackupLocation(BackupLocation location, bool isConfigured, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            //create the restore details that will be returned (and added to)
            List<VirtualMachineRestoreDetails> restoreDetailsList = new List<VirtualMachineRestoreDetails>();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name);

            if (!providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, logProvider, location))
            {
                throw new Exception("ALTERR_DRIVELOCATION_001");
            }

            string backupLocationMetadata;
            if (location is LocalBackupLocation)
            {
                // The empty-directory check applies only to unconfigured scans; configured scans
                // pass true after building the path themselves.
                if (!isConfigured && (string.IsNullOrEmpty(((LocalBackupLocation)location).Directory)))
                {
                    throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_004");
                }
                backupLocationMetadata = ((LocalBackupLocation)location).ToString();
            }
            else if (location is NetworkBackupLocation)
            {
                backupLocationMetadata = ((NetworkBackupLocation)location).ToString();
            }
            else
            {
                throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_002");
            }

            //Search for backup data files in all subfolders
            var backupDataFiles = FolderSearch.GetFilePatternRecursive(backupLocationMetadata, providerFactory.BackupPathProviderV7.BackupDataDbFileName);
            var lockedBackupDataFiles = FolderSearch.GetFilePatternRecursive(backupLocationMetadata, providerFactory.BackupPathProviderV7.BackupDataDbFileName + ".Locked");
            // The trash filter walks up from the database's parent folder until GetDirectoryName
            // returns null at the root, rejecting the file when any folder on the way is named
            // LannotoTrash in any case.
            foreach (var backupDataFile in backupDataFiles.Concat(lockedBackupDataFiles).Where(backupDataFile => {
                            
                var parentDirectory = Path.GetDirectoryName(backupDataFile);
                var checkDir = Path.GetFileName(parentDirectory);
                
                //One more check is to verify that this data is not in an LannotoTrash directory. If we find a parent directory in the hierarchy
                //that is in the LannotoTrash directory then we do not want to process this directory. 
                while (parentDirectory != null)
                {
                    if (string.Equals(checkDir,"LannotoTrash",StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }

                    //next level up in the hierarchy!
                    parentDirectory = Path.GetDirectoryName(parentDirectory);
                    checkDir = Path.GetFileName(parentDirectory);
                }
                return true;
            }))
            {
                try
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "backupDataFile: " + backupDataFile);

                    // Files under the profile folder's parent are skipped, compared by
                    // case-insensitive path prefix.
                    if (backupDataFile.StartsWith(providerFactory.ProfileFolderProvider.ProfileFolderParent, StringComparison.OrdinalIgnoreCase))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping File: " + backupDataFile);
                        continue;
                    }

                    //Get the containing directory for the backup dat file
                    var backupDataParentDirectory = Paths.GetDirectoryName(backupDataFile);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "backupDataParentDirectory: " + backupDataParentDirectory);

                    // The database's containing folder is treated as the VM folder.
                    var restoreableVmDetails = GetRestoreableVirtualMachineDetails(backupDataParentDirectory, logProvider);
                    restoreDetailsList.Add(restoreableVmDetails);
                }
                catch (Exception ex)
                {
                    // A per-file error is logged and the scan continues with the next file.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Processing: " + backupDataFile, ex);
                }
            }

            return restoreDetailsList;
        }

        #endregion


        #region Extended methods allow you to pass a collection of filesystem paths to scan for virtual machines.
        /// <summary>
        /// Parses each given VM folder in full and applies the V7 path rewrite; the location is
        /// only prepared, and the folder paths are used as given rather than joined to it.
        /// </summary>
        public List<VirtualMachineRestoreDetails> GetLocalRestorableVirtualMachinesFromPaths(BackupLocation location, IEnumerable<string> vmFolderPaths, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            //create the restore details that will be returned (and added to)
            List<VirtualMachineRestoreDetails> restoreDetailsList = new List<VirtualMachineRestoreDetails>();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name);

            if (!providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, logProvider, location))
            {
                throw new Exception("ALTERR_DRIVELOCATION_001");
            }

            
            // Each folder is handled in its own try, so a rewrite failure such as
            // ALTERR_RESTORABLEBACKUPDATALOCATOR_006 drops only that folder.
            foreach (string vmFolderPath in vmFolderPaths)
            {
                try
                {
                    VirtualMachineRestoreDetails restoreDetail = ProcessVirtualMachineDirectory(vmFolderPath, logProvider);
                    UpdateRestoreDetails(restoreDetail, logProvider);
                    restoreDetailsList.Add(restoreDetail);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Processing: " + vmFolderPath, ex);
                }
                
            }

            return restoreDetailsList;
        }
        #endregion

        /// <summary>
        /// Inefficient to use this for Prefill Machine screen but we really need it
        /// </summary>
        /// <param name="location"></param>
        /// <param name="vmFolderPaths"></param>
        /// <param name="logProvider"></param>
        /// <returns></returns>
        public List<VirtualMachineRestoreDetails> GetRestorableVirtualMachinesFromPaths(BackupLocation location, List<string> vmFolderPaths, ILogProvider logProvider = null)
        {
            if (logProvider == null)
            {
                logProvider = new BlankLogProvider();
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, location.LocationType.ToString());
            List<VirtualMachineRestoreDetails> restoreOptions = new List<VirtualMachineRestoreDetails>();
            // Dispatch follows the all-VM lookup, but local and network locations parse only the
            // given folders, and cloud entries are read as customer|cluster|VM identifiers.
            if (location is LocalBackupLocation)
            {
                LocalBackupLocation localBackupLocation = (LocalBackupLocation)location;
                if (localBackupLocation.ConnectedToHost != null)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VMs available for restore must be retrieved from SubAgent");
                    IServiceConnectionDetails connectionByHostId = connectionManager.GetConnectionByHostId(localBackupLocation.ConnectedToHost.ID);

                    backupAgentProxyHelper.OpenConnection(connectionByHostId, delegate (IBackupAgentService serviceProxy)
                    {
                        // The folder list is forwarded to the sub-agent, whose out result replaces
                        // restoreOptions.
                        if (serviceProxy.GetRestorableVirtualMachinesFromPaths(localBackupLocation.ConnectedToHost.AuthenticationToken, location, vmFolderPaths, out restoreOptions).ReturnResult != ServiceReturnResult.Success)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "WCF call to SubAgent was not successful");
                            throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_001");
                        }
                    }, null, ServiceTimeoutType.BackupMedium, requiresOnlineHost: false);
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VMs available for restore must be retrieved locally");
                    restoreOptions = GetLocalRestorableVirtualMachinesFromPaths(location, vmFolderPaths, logProvider);
                }
            }
            else if (location is NetworkBackupLocation)
            {
                restoreOptions = GetLocalRestorableVirtualMachinesFromPaths(location, vmFolderPaths, logProvider);
            }

            else if (location is ServerBackupLocation)
            {
                bool v6Failed = false;
                bool v7Failed = false;
                Exception exceptionToThrow = null;
                ServerBackupLocation serverLocation = (ServerBackupLocation)location;
                serverLocation.AosVersion = AosVersion.V7;
                proxy = new Proxy(providerFactory.ProfileFolderProvider, logProvider);
                ControlConnectionDetails controlData = new ControlConnectionDetails
                {
                    ServerAddress = serverLocation.ServerAddress,
                    ServerPort = serverLocation.ControlPort,
                    UserName = serverLocation.Credential.Username,
                    Password = serverLocation.Credential.Password,
                    BaseUrl = "api",
                    PasswordHash = "",
                    UseHttps = false
                };
                SessionDetails sessionDetails = new SessionDetails(SessionType.Restore, serverLocation.Credential.Username, serverLocation.Credential.Password);

                SessionResponse sessionResponse = proxy.Sessions.StartSession(controlData, sessionDetails);
                sessionResponse.ThrowIfError(logProvider);

                // In this method a protocol mismatch throws ALTERR_RESTORABLEBACKUPDATALOCATOR_009
                // at once, before any versions are requested.
                if (!sessionResponse.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Client protocol version is " + ControlConnectionDetails.ProtocolVersion + " which does not match with server version " + sessionResponse.ProtocolVersion);
                    throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_009|^|" + ControlConnectionDetails.ProtocolVersion + "|^|" + sessionResponse.ProtocolVersion);
                }

                controlData.SetAuthentictedDetails(sessionResponse.Jwt);

                RestoreableVersionsDetails versionsDetails = new RestoreableVersionsDetails();
                RestoreableVersionsResponse versionsResponse = proxy.RestoreableOperationsProxy.GetRestoreableVersions(controlData, versionsDetails, sessionResponse.SessionId);
                // A failed V7 request throws ALTERR_RESTORABLEBACKUPDATALOCATOR_011 at once,
                // skipping the V6 attempt.
                if (!versionsResponse.Success)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "V7 Get Versions failed");
                    throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_011");
                }

                proxy.Sessions.EndSession(controlData, sessionResponse.SessionId).ThrowIfError(logProvider);

                if (versionsResponse.RestoreDetails != null && versionsResponse.RestoreDetails.Any())
                {
                    restoreOptions.AddRange(versionsResponse.RestoreDetails);
                }

                if (serverLocation.ServerType != ServerBackupLocationType.Cdp) //We don't support CDP with V6
                {
                    try
                    {
                        serverLocation.AosVersion = AosVersion.V6AndV7;
                        // The V6 offsite query asks for unconfigured VMs only, with no map or
                        // include list.
                        List<VirtualMachineRestoreDetails> versions = GetServerVirtualMachinesAvailableForRestore(((ServerBackupLocation)location), false, true, null, null, logProvider);
                        if (versions != null && versions.Any())
                        {
                            restoreOptions.AddRange(versions);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A V6 failure is logged and flagged with code 012, and the V7 results
                        // gathered above are still returned.
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "V6 Get Versions failed", ex);
                        v6Failed = true;
                        exceptionToThrow = new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_012");
                    }
                }

                if (v6Failed && v7Failed)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Both V6 and V7 Get Versions failed");
                    throw exceptionToThrow;
                }
            }
            else if (location is CloudBackupLocation)
            {
                var cloudLocation = (CloudBackupLocation) location;

                using (ICloudStorageProvider cloudProvider = providerFactory.GetCloudStorageProvider(cloudLocation, logProvider))
                {
                    CloudAccountDetails azureAccountDetails = new CloudAccountDetails()
                    {
                        ConnectionString = cloudLocation.Credential.Password
                    };

                    // Each entry of vmFolderPaths is parsed as customer|cluster|VM by
                    // ToCloudVirtualMachineIdentifier; the Select is deferred, so a malformed
                    // entry throws only when the sequence is enumerated.
                    var cloudVmIdentifiers = vmFolderPaths.Select(ToCloudVirtualMachineIdentifier);

                    restoreOptions.AddRange(ProcessAzureVirtualMachineVersions(cloudVmIdentifiers,
                            azureAccountDetails, cloudProvider, logProvider));
                }
            }

            else if (location is S3BackupLocation s3BackupLocation)
            {
                IConfigurationProvider configProvider = providerFactory.DedupProvider
                    .CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logProvider);

                restoreOptions.AddRange(S3RetrieveAll(s3BackupLocation, logProvider, configProvider));
            }
            else
            {
                throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_002");
            }

            #region Add key store details
            // Same key-store enrichment as the specific lookup: the master key's check value for
            // V7 VMs, a per-VM hash for V6 ones, and only a log entry when anything fails.
            try
            {
                string encryptionKey = GetEncryptionKeyFromConfig();

                string configKeyCheckValue;
                using (EncryptionKey configKey = EncryptionKey.Create(EncryptionAlgorithm.AES256GCM, encryptionKey, Constants.DedupPwdPepper, 100000))
                {
                    configKeyCheckValue = configKey.GenerateKeyCheckValue().ToString();
                }
                
                //Get the info from the Keystore
                foreach (var restoreDetail in restoreOptions)
                {
                    try
                    {
                        VersionDetails aVersion = restoreDetail.VersionDetails.FirstOrDefault();
                        restoreDetail.ActiveEcHashInKeyStore = GetActiveConfigEcHashForVm(
                            restoreDetail.VirtualMachineSystemId,
                            encryptionKey,
                            aVersion != null && aVersion.VersionFormat == BackupVersionFormat.V6
                                ? BackupVersionFormat.V6
                                : BackupVersionFormat.V7,
                            configKeyCheckValue);
                    }
                    catch (Exception gehe)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get activeconfigechash for vm: " + restoreDetail.VirtualMachineSystemId +
                            " .  We can ignore this error but users will be prompted for decryption key when restoring from UI.",
                            gehe.Message);
                    }
                }
            }
            catch (Exception ge)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get master encryption key from config. This could mean that no key is configured.  We can ignore this error but users will be prompted for decryption key when restoring from UI.", ge.Message);
            }
            #endregion

            return restoreOptions;
        }

        /// <summary>
        /// Creates cloud virtual machine identifier.
        /// </summary>
        /// <param name="path">Identifier path.</param>
        /// <returns>Virtual machine identifier</returns>
        private static CloudVirtualMachineIdentifier ToCloudVirtualMachineIdentifier(string path)
        {
            // Splits on |; a blank or whitespace first part means no customer. Example: |c1|vm1
            // gives (null, c1, vm1) and cust|c1|vm1 gives (cust, c1, vm1); fewer than three parts
            // throws IndexOutOfRangeException, and extra parts are ignored.
            string[] identifierSplit = path.Split('|');

            string customerId = string.IsNullOrWhiteSpace(identifierSplit[0]) ? null : identifierSplit[0];
            string clusterId = identifierSplit[1];
            string vmId = identifierSplit[2];

            return new CloudVirtualMachineIdentifier(customerId, clusterId, vmId);
        }

        /// <summary>
        /// Lists every VM in every realm of the S3 bucket, then fetches and parses each one that
        /// has backup data; errors from the listing itself are not caught and leave the method
        /// after the client is released.
        /// </summary>
        private List<VirtualMachineRestoreDetails> S3RetrieveAll(S3BackupLocation location, ILogProvider logProvider, IConfigurationProvider configProvider)
        {
            var restoreDetails = new List<VirtualMachineRestoreDetails>();

            var s3ClientFactory = new S3ClientFactory(logProvider, configProvider);

            IS3Client client = null;

            // The current method is captured once and reused by every trace call in the loops.
            var currmethod = MethodBase.GetCurrentMethod();
            logProvider.Trace(this, currmethod, $"Retrieving all restore details in bucket {location.BucketName}");

            try
            {
                client = s3ClientFactory.GetS3Client(location);
                var s3PathProvider = new S3RootPathProvider();

                var queryApi = new S3RootQueryProvider(client, logProvider, s3PathProvider);

                logProvider.Trace(this, currmethod, $"Retrieving all realm details");

                foreach (RealmDetails realm in queryApi.GetAllRealmDetails())
                {
                    var s3RealmPathProvider = s3PathProvider.GetRealmPathProvider(realm.DedupServiceId,
                        realm.RealmId);

                    var realmQueryApi = new S3RealmQueryProvider(client, s3RealmPathProvider);

                    // VMs come from the realm's own listing rather than from a caller-supplied
                    // list.
                    foreach (var item in realmQueryApi.GetVirtualMachinesInRealm())
                    {
                        logProvider.Trace(this, currmethod,
                            $"Realm: {realm.RealmId} Lookup VM: {item.Summary}");

                        // Listed VMs without backup data in the realm are skipped without a fetch.
                        if (realmQueryApi.DoesBackupdataExist(item))
                        {
                            var details = ProcessS3VirtualMachineInRealm(client,
                                item, logProvider, configProvider, realm, s3RealmPathProvider);

                            restoreDetails.AddRange(details);

                            logProvider.Trace(this, currmethod,
                                $"Details found & retrieved: {details.Count > 0}");
                        }
                    }
                }
            }
            finally
            {
                // The client goes back to the factory whether the loops finish or throw.
                if (client != null)
                {
                    s3ClientFactory.Release(client);
                    client = null;
                }
            }

            return restoreDetails;
        }

        /// <summary>
        /// Asks the backup server, through the offsite provider and the WAN handshake proxy, for
        /// restorable VMs and stamps each result's SourcePath with the server address.
        /// </summary>
        private List<VirtualMachineRestoreDetails> GetServerVirtualMachinesAvailableForRestore(ServerBackupLocation location, bool getConfiguredVms = true, bool getUnconfiguredVms = true, Dictionary<Host, VirtualMachine> configuredHostVms = null, List<ClusterVmIdentifier> configuredVmsToInclude = null, ILogProvider logProvider = null)
        {
            List<ClusterVmIdentifier> allConfiguredVms = new List<ClusterVmIdentifier>();
            // The configured VM list is filled only when configured VMs are wanted and a non-empty
            // host/VM map is supplied; otherwise an empty list is sent. Example: a map from a host
            // in cluster c1 to VM v1 becomes [(c1, v1)].
            if (getConfiguredVms)
            {
                if (configuredHostVms != null && configuredHostVms.Any())
                {
                    foreach (var hostVm in configuredHostVms)
                    {
                        allConfiguredVms.Add(new ClusterVmIdentifier { ClusterId = hostVm.Key.ClusterId, VirtualMachineSystemId = hostVm.Value.VirtualMachineSystemId });
                    }
                }                
            }
            
            List<VirtualMachineRestoreDetails> availableVirtualMachines;
            // Connection details come from the location, and the connection is opened before the
            // handshake call that uses the same details.
            ConnectionDetail connectionDetail = this.backupServerProviderFactory.OffsiteProvider.GetConnectionDetails(location);
            this.backupServerProviderFactory.OffsiteProvider.OpenConnection(connectionDetail);
            RemoteReturn remoteReturn = this.backupServerProviderFactory.WanHandshakeProxy.GetVmsAvailableForRestore(connectionDetail, allConfiguredVms, getConfiguredVms, getUnconfiguredVms, configuredVmsToInclude, out availableVirtualMachines);
            // Any result other than Success throws ALTERR_RESTORABLEBACKUPDATALOCATOR_005 followed
            // by | and the result name.
            if (remoteReturn.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_005|" + remoteReturn.ReturnResult.ToString());
            }
            // Every returned VM gets the server address as SourcePath, replacing whatever the
            // server supplied.
            foreach (VirtualMachineRestoreDetails virtualMachineRestoreDetails in availableVirtualMachines)
            {
                virtualMachineRestoreDetails.SourcePath = location.ServerAddress;
            }
            return availableVirtualMachines;
        }
    }
}
