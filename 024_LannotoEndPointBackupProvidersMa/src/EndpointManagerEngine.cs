/*
 * Runs the backup manager's operations on customers, policies, backup locations, endpoints,
 * licence, cloud settings and config backups. Each config read or write opens the SQLite config
 * database in its own unit of work through the Config helpers. Changes that agents must see are
 * queued as SettingsChange entries through LoadedEpSettingsProvidersHandler rather than sent
 * directly. Policy and backup location updates then upload the customer's settings and a copy of
 * the config database to the config backup location, and a failed upload starts a timer that
 * repeats the backup for all customers. The static RunningJobs map, the browsing session map, the
 * licence lock, the retry timer and the settable CmcClientProvider are shared by all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Api.Restore;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Providers.Licensing;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue;
using Lannoto.WindowsAgent.Providers.SkippedFiles;
using Newtonsoft.Json;
using WelleRix.Contracts.Dto.EndpointSdk;
using WelleRix.Contracts.Dto.Enums.Common;
using AgentDriveInfo = Lannoto.EndPointBackup.Contracts.Data.DriveInfo;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    /// <summary>
    /// The manager's operations on customers, policies, backup locations, endpoints, licence and
    /// cloud settings. It works on the config database, the key vault and the connected agents.
    /// </summary>
    public static class EndpointManagerEngine
    {
        /// <summary>
        /// BackupConfigDatabases only writes the reason to the log; it does not change what is
        /// backed up.
        /// </summary>
        public enum ConfigBackupReason
        {
            Scheduled,
            RealmSelection,
            DeletedEndpointData,
            ConfigChanged
        }

        private static readonly ITraceSource Logger = ServiceTracing.InitTraceSource("EndpointManagerEngine");
        private const string ConfigBackupFileName = "ConfigBackup.json";
        private const string ConfigDatabaseFileName = "Config.db";
        /// <summary>
        /// Makes ActivateKey and RemoveLicense take turns, so that one's read, change and save of
        /// the licence information cannot interleave with the other's; LicenseCheck and
        /// GetLicenseInformation do not take it.
        /// </summary>
        private static readonly object licenseLock = new object();
        /// <summary>
        /// Holds the retry timer. StartFailedConfigBackupTimerIfNeeded creates it only while it is
        /// null, and nothing here sets it back to null.
        /// </summary>
        private static Timer failedConfigBackupTimer;

        /// <summary>
        /// Every use goes through ?., so while this is null the cloud calls (licence poll,
        /// installation details, usage sync, backup status) are skipped without error.
        /// </summary>
        public static ICmcClientProvider CmcClientProvider { get; set; }
        public static IResultStore ResultStoreProvider { get; set; }
        /// <summary>
        /// Raised with a null sender and true or false for whether the licence is usable;
        /// RemoveLicense always sends false.
        /// </summary>
        public static EventHandler<bool> LicenseChangeEvent { get; set; }
        /// <summary>
        /// Keyed by JobProgress.Id, so a new report for the same job replaces the earlier entry.
        /// </summary>
        public static ConcurrentDictionary<string, RunningJob> RunningJobs { get; } = new ConcurrentDictionary<string, RunningJob>();

        #region Config database

        /// <summary>
        /// Opens the provider first so that DatabasePath is available, then runs work inside one
        /// unit of work. SaveChanges runs only when readOnly is false and work returned without
        /// throwing; if work throws, the usings dispose the unit and context and nothing is saved.
        /// </summary>
        private static T Config<T>(Func<IResults, T> work, bool readOnly = true)
        {
            var configProvider = ConfigProvider.GetInstance();
            configProvider.Open();
            using (IBaseContext<IConfigUow> ctx = new ConfigContext(new SqliteProvider(), new ConnectionStringDetails { DataSource = configProvider.DatabasePath }))
            using (IConfigUow uow = ctx.CreateUnitOfWork(readOnly))
            {
                var result = work(uow.Results);
                if (!readOnly)
                {
                    uow.SaveChanges();
                }

                return result;
            }
        }

        /// <summary>
        /// Always writable. A lambda whose body yields a value binds to the generic overload
        /// instead, which stays read-only unless false is passed, as UpdatePolicy and
        /// UpdateBackupLocation do.
        /// </summary>
        private static void Config(Action<IResults> work) => Config(results => { work(results); return true; }, false);

        /// <summary>
        /// Same as the writable Config, except that an exception is logged as "Failed to " plus
        /// what and turned into false rather than rethrown.
        /// </summary>
        private static bool TryConfig(string what, Action<IResults> work)
        {
            try
            {
                Config(work);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to {what}", ex);
                return false;
            }
        }

        #endregion

        #region Policies, backup locations, customers

        public static string UpdatePolicy(EndpointPolicy endpointPolicy)
        {
            // The customer's encryption key is read in the same writable unit that stores the
            // policy, and the stored policy id is returned.
            var policyId = Config(results => results.UpdatePolicy(endpointPolicy, results.GetCustomerEncryptionKey(endpointPolicy.EntityId)), false);
            // The endpoint list is read after the save, so every endpoint of the entity on this
            // policy gets its settings regenerated and pushed, without a forced backup.
            foreach (var endpoint in ConfigProvider.GetInstance().ListEndpoints(endpointPolicy.EntityId).Where(e => e.PolicyId == policyId))
            {
                QueueSettings(endpoint, false);
            }

            BackupConfigDatabases(ConfigBackupReason.ConfigChanged, endpointPolicy.EntityId);
            return policyId;
        }

        public static string UpdateBackupLocation(AzureBackupLocation backupLocation)
        {
            // The discarded out value is not needed here; only the location id is returned.
            var id = Config(results => results.UpdateBackupLocation(backupLocation, results.GetCustomerEncryptionKey(backupLocation.EntityId), out _), false);
            BackupConfigDatabases(ConfigBackupReason.ConfigChanged, backupLocation.EntityId);
            return id;
        }

        public static AzureBackupLocation GetBackupLocation(string entityId, string backupLocationId, bool includeConnectionStrings)
        {
            return Config(results => results.GetBackupLocation(entityId, backupLocationId, includeConnectionStrings));
        }

        public static List<AzureBackupLocation> ListBackupLocations(string entityId, bool withDeleted, bool includeConnectionStrings)
        {
            // A null entityId lists locations of all customers, and no customer key is passed.
            var locations = Config(results => results.ListBackupLocations(entityId, entityId == null ? null : results.GetCustomerEncryptionKey(entityId), withDeleted));
            // With connection strings requested, each listed location is read again on its own,
            // which means one more database session per location; the listed entry is kept when
            // that read returns null.
            return includeConnectionStrings
                ? locations.Select(location => GetBackupLocation(location.EntityId, location.Id, true) ?? location).ToList()
                : locations;
        }

        public static List<CustomerInfo> ListCustomers() => ConfigProvider.GetInstance().ListCustomers();

        public static void SetDefaultPolicy(string entityId, string policyId) => Config(results => results.SetDefaultPolicy(entityId, policyId));

        public static bool DeletePolicy(string entityId, string policyId)
        {
            // The count is read in one session and the delete runs in another.
            if (Config(results => results.GetPolicyEndpointCount(entityId, policyId)) > 0)
            {
                Logger.Warn($"Policy {policyId} is still assigned to endpoints");
                return false;
            }

            return TryConfig("delete policy", results => results.DeletePolicy(entityId, policyId));
        }

        public static bool DeleteBackupLocation(string entityId, string backupLocationId)
        {
            // Any policy returned for this backup location blocks the delete, and false is
            // returned before anything is changed.
            if (Config(results => results.ListPolicies(entityId, null, null, backupLocationId)).Any())
            {
                Logger.Warn($"Backup location {backupLocationId} is still used by a policy");
                return false;
            }

            return TryConfig("delete backup location", results => results.DeleteBackupLocation(entityId, backupLocationId));
        }

        public static bool DeleteCustomerWithData(string entityId)
        {
            // Every endpoint's data deletion is queued first, with endpointDeleted true, and only
            // then is the customer's config removed; the result is that of
            // DeleteCustomerWithConfig.
            foreach (var endpoint in ConfigProvider.GetInstance().ListEndpoints(entityId))
            {
                QueueDeletion(endpoint);
            }

            return ConfigProvider.GetInstance().DeleteCustomerWithConfig(entityId);
        }

        public static bool MarkCustomerDeleted(string entityId) => ConfigProvider.GetInstance().MarkAllCustomerConfigDeleted(entityId);

        public static bool UpdateGroupLabel(GroupLabel groupLabel) =>
            TryConfig("update group label", results => results.UpdateGroupLabel(groupLabel));

        public static bool UpdateEndpointGroupLabel(string endpointId, string entityId, GroupLabel groupLabel) =>
            TryConfig("update endpoint group label", results => results.UpdateEndpointGroupLabel(endpointId, entityId, groupLabel));

        public static void UpdateCustomerEncryptionKey(string entityId, string customerName, string encryptionPassword) =>
            Config(results => results.UpdateCustomerEncryptionKey(entityId, customerName, encryptionPassword));

        public static bool ValidateCustomerEncryptionKey(string entityId, string customerEncryptionPassword)
        {
            // The key is derived from the password and the config pepper and then checked against
            // the KCV stored for the customer, so a wrong password gives false without the real
            // key ever being read.
            using (var key = new CryptographyProvider().CreateEncryptionKey(customerEncryptionPassword, Security.Constants.ConfigPepper))
            {
                return key.Check(Config(results => results.GetCustomerKcv(entityId)));
            }
        }

        public static void UpdateConfigBackupLocation(string configBackupLocation) =>
            Config(results => results.UpdateConfigBackupLocation(configBackupLocation));

        public static List<BackupLocationCustomer> GetBackupLocationCustomers(string backupLocationId)
        {
            return ListBackupLocations(null, false, false)
                .Where(location => location.Id == backupLocationId)
                .Select(location => new BackupLocationCustomer())
                .ToList();
        }

        public static List<BackupLocationCustomer> GetVaultBackupLocationCustomers(string backupLocationId)
        {
            var vault = KeyVaultDbProvider.GetInstance();
            // A customer matches when any of its realms in the key vault maps to this backup
            // location, and each match adds one BackupLocationCustomer.
            return ListCustomers()
                .Where(customer => vault.GetCustomerRealms(customer.Id).Any(realm => vault.GetRealmBackupLocationId(realm).backupLocationId == backupLocationId))
                .Select(customer => new BackupLocationCustomer())
                .ToList();
        }

        #endregion

        #region Endpoints

        public static EndpointInfo GetEndpointInfo(string endpointId) => ConfigProvider.GetInstance().GetEndpointInfo(endpointId, false);

        public static EndpointInfo ApproveEndpoint(string endpointId, string replaceEndpointId, string policyId, string entityId)
        {
            var endpoint = GetEndpointInfo(endpointId);
            // A null endpoint and an endpoint of another entity are both answered with null, so
            // one customer cannot approve another's endpoint.
            if (endpoint == null || endpoint.EntityId != entityId)
            {
                Logger.Warn($"Endpoint {endpointId} not found in entity {entityId}");
                return null;
            }

            // The replaced endpoint id is stored before approval and also sent in the settings
            // change as PreviousEndpointId.
            if (!string.IsNullOrEmpty(replaceEndpointId))
            {
                Config(results => results.UpdateReplaceEndpointId(endpointId, replaceEndpointId));
            }

            endpoint.IsApproved = true;
            // With no policy given, the entity's default policy is read from config.
            endpoint.PolicyId = policyId ?? Config(results => results.GetDefaultPolicyId(entityId));
            ConfigProvider.GetInstance().UpdateEndpoint(endpoint);
            // Approval is the only place here that forces a backup after the settings change.
            QueueSettings(endpoint, true, replaceEndpointId);
            return endpoint;
        }

        public static void AssignPolicy(string policyId, string endpointId)
        {
            // There is no null or entity check here, so an unknown id makes endpoint null and the
            // next line throws NullReferenceException.
            var endpoint = GetEndpointInfo(endpointId);
            endpoint.PolicyId = policyId;
            ConfigProvider.GetInstance().UpdateEndpoint(endpoint);
            QueueSettings(endpoint, false);
        }

        public static bool UnapproveEndpoint(string endpointId, string entityId)
        {
            var endpoint = GetEndpointInfo(endpointId);
            // Same entity check as ApproveEndpoint, reported as false.
            if (endpoint == null || endpoint.EntityId != entityId)
            {
                return false;
            }

            // The endpoint is not deleted; the new approval state is pushed to it as regenerated
            // settings.
            endpoint.IsApproved = false;
            ConfigProvider.GetInstance().UpdateEndpoint(endpoint);
            QueueSettings(endpoint, false);
            return true;
        }

        public static bool DeleteEndpointData(string endpointId, string entityId, bool endpointDeleted)
        {
            // Reads with true as the second argument, whereas GetEndpointInfo passes false.
            var endpoint = ConfigProvider.GetInstance().GetEndpointInfo(endpointId, true);
            if (endpoint == null || endpoint.EntityId != entityId)
            {
                return false;
            }

            // endpointDeleted is passed through from the caller, unlike the other deletion paths,
            // which use the default true.
            QueueDeletion(endpoint, endpointDeleted);
            return true;
        }

        public static bool DisableEndpoints(bool isDisabled, List<string> endpointIds)
        {
            var changeType = isDisabled ? ChangeType.DisableEndpoint : ChangeType.EnableEndpoint;
            // Ids with no endpoint are skipped without notice, and true is returned in every case
            // once the loop ends; a null list throws.
            foreach (var endpoint in endpointIds.Select(GetEndpointInfo).Where(endpoint => endpoint != null))
            {
                LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(endpoint, new SettingsChange { ChangeType = changeType, EndpointInfo = endpoint });
            }

            return true;
        }

        public static void DeleteAllEndpointDetails(EndpointInfo endpointInfo, IList<Tuple<string, Guid>> backupLocationRealms)
        {
            // The customer key comes from the config database, while the deletion itself runs in
            // the key vault.
            var customerKey = Config(results => results.GetCustomerEncryptionKey(endpointInfo.EntityId));
            KeyVaultDbProvider.GetInstance().DeleteAllEndpointDetails(endpointInfo, backupLocationRealms, customerKey);
        }

        public static string GetEncryptionKeyFromKcv(string entityId, long kcv)
        {
            // The value returned is the key group id for the KCV. A null group is returned as
            // null, and a group that does exist but is not one of the customer's key groups
            // throws.
            var keyGroupId = KeyVaultDbProvider.GetInstance().GetKeyGroupFromKcv(kcv);
            if (keyGroupId != null && !KeyVaultDbProvider.GetInstance().GetCustomerKeyGroups(entityId).Any(group => group.Id == keyGroupId))
            {
                throw new InvalidOperationException($"Key group of KCV {kcv} does not belong to customer {entityId}");
            }

            return keyGroupId;
        }

        public static void CheckForAccessPoliciesRequireDeletion()
        {
            // Each endpoint the config database flags gets a full data deletion queued, with
            // endpointDeleted true.
            foreach (var endpoint in Config(results => results.GetEndpointsRequiringAccessPolicyDeletion()))
            {
                QueueDeletion(endpoint);
            }
        }

        public static void UpdateRunningJobs(string endpointId, string machineName, JobProgress jobProgress, bool removeFinished = false)
        {
            // Success, Failed and Aborted count as finished; every other status counts as running.
            var finished = jobProgress.JobStatus == JobStatus.Success || jobProgress.JobStatus == JobStatus.Failed || jobProgress.JobStatus == JobStatus.Aborted;
            // A finished job is removed only when removeFinished is set. For example, Failed with
            // removeFinished false is stored, or overwritten, with status Failed; the same report
            // with removeFinished true removes the entry.
            if (removeFinished && finished)
            {
                RunningJobs.TryRemove(jobProgress.Id, out _);
            }
            else
            {
                RunningJobs[jobProgress.Id] = new RunningJob { EndpointId = endpointId, EndpointName = machineName, JobProgress = jobProgress };
            }
        }

        private static void QueueSettings(EndpointInfo endpoint, bool forceBackup, string previousEndpointId = null)
        {
            // Regenerates settings and entity tokens and pushes them to the endpoint; the push
            // happens when the handler processes the change.
            LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(endpoint, new SettingsChange
            {
                ChangeType = ChangeType.GenerateSettings,
                EndpointInfo = endpoint,
                PushEndpointSettings = true,
                GenerateEntityTokens = true,
                PreviousEndpointId = previousEndpointId,
                ForceBackupAfterSettingsChange = forceBackup
            });
        }

        private static void QueueDeletion(EndpointInfo endpoint, bool endpointDeleted = true)
        {
            // Asks the settings handler to delete the endpoint's data; endpointDeleted tells it
            // whether the endpoint record is gone too.
            LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(endpoint, new SettingsChange
            {
                ChangeType = ChangeType.DeleteEndpointData,
                EndpointInfo = endpoint,
                EndpointDeleted = endpointDeleted
            });
        }

        #endregion

        #region Calls to connected endpoints

        /// <summary>
        /// Each of these calls is forwarded to the callback channel of the endpoint's agent and
        /// returns the agent's answer; nothing is written to config.
        /// </summary>
        public static CreateNewFolderResult CreateDirectoryOnEndpoint(string endpointId, string path, string folderName) =>
            EndpointManagerService.GetAgentCallback(endpointId).CreateDirectory(path, folderName);

        public static List<DirectoryDetails> ListDirectoryFromEndpoint(string endpointId, string root, bool ignoreHiddenOrSystem) =>
            EndpointManagerService.GetAgentCallback(endpointId).ListDirectory(root, ignoreHiddenOrSystem);

        public static List<AgentDriveInfo> GetDriveListFromEndpoint(string endpointId) =>
            EndpointManagerService.GetAgentCallback(endpointId).GetDriveInfo();

        public static BackupLocationAvailablityStatus TestNetworkConnectionOnEndpoint(string endpointId, string networkPath, string networkDomain, string networkUsername, string networkPassword) =>
            EndpointManagerService.GetAgentCallback(endpointId).TestNetworkConnection(networkPath, networkDomain, networkUsername, networkPassword);

        #endregion

        #region Stores: restorable versions, file browsing, skipped files

        private static IStore OpenStore(string connectionString, string backupLocationId)
        {
            // The location is built from the connection string and location id; config backup
            // imports pass a null id. Each call creates a new store, and nothing here disposes it.
            var store = new WindowsAgent.Factory.Providers(Paths.CurrentProfileName)
                .GetSblStoreProvider(WindowsAgentLocation.CreateLocationFromConnString(connectionString, backupLocationId), Logger);
            // Init must run before any other call on the store.
            store.Init(false, true);
            return store;
        }

        public static RestorableEndpoints GetRestorableEndpoints(string entityId, bool isUnconfigured)
        {
            // Connected ids are collected once for the entity and then searched for each endpoint.
            var connected = EndpointManagerService.ListConnectedEndpoints(entityId).Select(agent => agent.EndpointInfo.Id).ToList();
            return new RestorableEndpoints
            {
                RestorableEndpointDetails = ConfigProvider.GetInstance().ListRestorableEndpoints(entityId)
                    .Where(endpoint => string.IsNullOrEmpty(endpoint.PolicyId) == isUnconfigured)
                    .Select(endpoint => new RestorableEndpointDetails
                    {
                        EndpointId = endpoint.Id,
                        EntityId = endpoint.EntityId,
                        EndpointName = endpoint.MachineName,
                        GroupLabelName = endpoint.GroupLabelName,
                        IsConnected = connected.Contains(endpoint.Id),
                        IsDisabled = endpoint.IsEndpointDisabled(),
                        LatestVersion = endpoint.LatestBackupTimestamp == default(DateTime) ? (DateTime?)null : endpoint.LatestBackupTimestamp
                    })
                    .ToList()
            };
        }

        public static List<DateTime> GetRestorableVersionsForRealm(AzureBackupLocation location, string realmId) =>
            OpenStore(location.ConnectionString, location.Id).GetAllVersions(realmId);

        public static List<RestorableVersionDetails> GetRestorableVersions(string endpointId, AzureBackupLocation location)
        {
            var store = OpenStore(location.ConnectionString, location.Id);
            // Versions of all the endpoint's realms are flattened into one list, and each entry
            // carries its realm id.
            return KeyVaultDbProvider.GetInstance().GetAllEndpointRealms(endpointId)
                .SelectMany(realm => store.GetAllVersions(realm).Select(version => new RestorableVersionDetails { RealmId = realm.ToString(), Version = version }))
                .ToList();
        }

        /// <summary>
        /// A browsing session holds a restore session on the endpoint's realm open, and reads the
        /// catalogue of the chosen version. Sessions idle for 30 minutes are ended when a new one starts.
        /// </summary>
        private class FileBrowsingSession
        {
            /// <summary>
            /// The store keeps its restore session open until EndFileBrowsingSession ends it.
            /// </summary>
            public IStore Store;
            public string CataloguePath;
            /// <summary>
            /// Kept in UTC, because the idle check compares it with DateTime.UtcNow.
            /// </summary>
            public DateTime LastActivity;
        }

        /// <summary>
        /// Keyed by a new Guid string for each session, so callers can reach a session only by the
        /// id StartFileBrowsingSession returned.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FileBrowsingSession> fileBrowsingSessions = new ConcurrentDictionary<string, FileBrowsingSession>();

        public static string StartFileBrowsingSession(AzureBackupLocation location, string realmId, string endpointId, DateTime versionTimestamp)
        {
            // Idle sessions are collected into a list before any is ended, so the dictionary is
            // not changed while it is being read. A session last used 31 minutes ago is ended
            // here; one used 29 minutes ago is kept.
            foreach (var idle in fileBrowsingSessions.Where(pair => pair.Value.LastActivity < DateTime.UtcNow.AddMinutes(-30)).ToList())
            {
                EndFileBrowsingSession(idle.Key);
            }

            var store = OpenStore(location.ConnectionString, location.Id);
            // The restore session gets its own new id, separate from the browsing session id.
            // realmId must be a valid Guid string, or Guid.Parse throws before any session is
            // stored.
            store.StartRestoreSession(Guid.NewGuid(), Guid.Parse(realmId), versionTimestamp, CancellationToken.None);
            var sessionId = Guid.NewGuid().ToString();
            fileBrowsingSessions[sessionId] = new FileBrowsingSession
            {
                Store = store,
                CataloguePath = store.GetCatalogueFilePath(endpointId, versionTimestamp),
                LastActivity = DateTime.UtcNow
            };
            return sessionId;
        }

        /// <summary>
        /// An unknown or ended session id is ignored.
        /// </summary>
        public static void UpdateFileBrowsingActivityTime(string sessionId)
        {
            if (fileBrowsingSessions.TryGetValue(sessionId, out var session))
            {
                session.LastActivity = DateTime.UtcNow;
            }
        }

        public static List<FileInfoNtfs> ListFileBrowsingFilesInFolder(string sessionId, string folderId, string searchTerm, bool includeFolders)
        {
            // An unknown or ended session gives null, while an existing session whose catalogue
            // returns null gives an empty list.
            if (!fileBrowsingSessions.TryGetValue(sessionId, out var session))
            {
                return null;
            }

            // Listing also counts as activity, which keeps the session from being ended as idle.
            session.LastActivity = DateTime.UtcNow;
            using (var catalogue = new CatalogueStoreProvider(null, Logger))
            {
                // Folders are dropped unless includeFolders is set, and the search is a
                // case-insensitive substring test: "rep" matches "Report.docx". An empty search
                // keeps every entry.
                return (catalogue.GetFilesInFolder(session.CataloguePath, folderId) ?? new List<FileInfoNtfs>())
                    .Where(file => includeFolders || !file.IsDirectory())
                    .Where(file => string.IsNullOrEmpty(searchTerm) || file.FileName.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }
        }

        public static bool EndFileBrowsingSession(string sessionId)
        {
            // Removing first means a second call for the same id returns false and does not end
            // the restore session twice.
            if (!fileBrowsingSessions.TryRemove(sessionId, out var session))
            {
                return false;
            }

            session.Store.EndRestoreSession(true);
            return true;
        }

        public static List<SkippedFileInfo> GetSkippedFiles(string endpointId, string entityId, int limit, int offset, string searchTerm, out bool hasMore)
        {
            // The discarded values are only needed for uploading, and the database is downloaded
            // again on every call and disposed after reading.
            using (var skippedFiles = OpenSkippedFiles(endpointId, entityId, out _, out _, out _))
            {
                return skippedFiles.GetSkippedFiles(limit, offset, searchTerm, false, true, out hasMore, null).ToList();
            }
        }

        public static void UpdateIgnoredSkippedFiles(string endpointId, string entityId, List<string> fileIds)
        {
            var skippedFiles = OpenSkippedFiles(endpointId, entityId, out var store, out var realmId, out var key);
            try
            {
                // Dispose sits in finally, so the provider is closed before the upload; an
                // exception from SetIgnoredFiles skips the upload and propagates.
                skippedFiles.SetIgnoredFiles(fileIds, true);
            }
            finally
            {
                skippedFiles.Dispose();
            }

            // The changed database goes back to the store under the endpoint's realm, encrypted
            // with the customer key.
            store.UploadSkippedFilesDatabase(realmId, key, CancellationToken.None, true);
        }

        /// <summary>
        /// Downloads the endpoint's skipped files database from the backup location of its policy.
        /// </summary>
        private static SkippedFilesProvider OpenSkippedFiles(string endpointId, string entityId, out IStore store, out Guid realmId, out EncryptionKey key)
        {
            // The caller owns the returned provider and must dispose it; store, realmId and key
            // are handed out so that the caller can upload the database again.
            var endpoint = GetEndpointInfo(endpointId);
            // An endpoint that is missing or belongs to another entity throws here instead of
            // returning null.
            if (endpoint == null || endpoint.EntityId != entityId)
            {
                throw new InvalidOperationException($"Endpoint {endpointId} not found in entity {entityId}");
            }

            // The backup location comes from the endpoint's policy and is read with its connection
            // strings, since the store needs them.
            var policy = ConfigProvider.GetInstance().GetPolicy(entityId, endpoint.PolicyId);
            var location = GetBackupLocation(entityId, policy.BackupLocationId, true);
            store = OpenStore(location.ConnectionString, location.Id);
            realmId = endpoint.RealmId;
            key = Config(results => results.GetCustomerEncryptionKey(entityId));
            // The store chooses the local path, and the download goes there before the provider
            // opens that file.
            var path = store.GetSkippedFilesDatabasePath(realmId);
            store.DownloadSkippedFilesDatabase(path, realmId, key, CancellationToken.None, new EndPointMachineIdentifier(endpointId, entityId));
            var skippedFiles = new SkippedFilesProvider(Logger);
            skippedFiles.Open(path);
            return skippedFiles;
        }

        #endregion

        #region Licence and cloud settings

        public static LicenseInformation GetLicenseInformation() => Config(results => results.GetLicenseInformation());

        public static bool ActivateKey(string licenseKey)
        {
            lock (licenseLock)
            {
                // Activation starts from the stored information, or from an empty
                // LicenseInformation when none is stored.
                var licenseInformation = LicensingProvider.GetInstance().ActivateKey(GetLicenseInformation() ?? new LicenseInformation(), licenseKey, out var reason);
                // A key is accepted only when the provider returns information and the reason is
                // ReadyToActivate. Nothing is saved otherwise, and this method never raises
                // LicenseChangeEvent.
                if (licenseInformation == null || reason != CannotUseLicenseKeyReason.ReadyToActivate)
                {
                    return false;
                }

                Config(results => results.UpdateLicenseInformation(licenseInformation));
                return true;
            }
        }

        public static void RemoveLicense()
        {
            lock (licenseLock)
            {
                var licenseInformation = GetLicenseInformation() ?? new LicenseInformation();
                // The same object passed to ClearLicense is the one then stored.
                LicensingProvider.GetInstance().ClearLicense(licenseInformation);
                Config(results => results.UpdateLicenseInformation(licenseInformation));
            }

            // Raised after the lock is released.
            LicenseChangeEvent?.Invoke(null, false);
        }

        /// <summary>
        /// Checks the stored key again and tells LicenseChangeEvent the result when notify is set or
        /// a key was just activated.
        /// </summary>
        public static bool LicenseCheck(bool notify, bool activated)
        {
            // Not taken under licenseLock, so it reads whatever state was last saved.
            var licenseInformation = GetLicenseInformation();
            var reason = CannotUseLicenseKeyReason.Invalid;
            // The && chain stops at the first failing test, so a missing key leaves reason at
            // Invalid and DecryptKey is not called.
            var valid = licenseInformation != null && !string.IsNullOrEmpty(licenseInformation.LicenseKey)
                && LicensingProvider.GetInstance().DecryptKey(licenseInformation.LicenseKey, licenseInformation, out reason) != null
                && reason == CannotUseLicenseKeyReason.ReadyToActivate;
            if (notify || activated)
            {
                LicenseChangeEvent?.Invoke(null, valid);
            }

            return valid;
        }

        /// <summary>
        /// Fetches the latest subscription key from the cloud, when connected, and checks it.
        /// </summary>
        public static bool LicensePoll(bool notify = false)
        {
            try
            {
                // With no CmcClientProvider, latest is null and only the stored key is checked.
                var latest = CmcClientProvider?.Licensing.RetrieveLatestSubscriptionBasedLicenseKey();
                if (latest != null && !string.IsNullOrEmpty(latest.Key))
                {
                    // The result of activation is ignored; LicenseCheck below decides what is
                    // returned.
                    ActivateKey(latest.Key);
                }
            }
            catch (Exception ex)
            {
                // A failed retrieval is only logged as a warning, so the check below still runs on
                // the stored key.
                Logger.Warn("Failed to retrieve the latest subscription key", ex);
            }

            // activated is passed as false, so a key activated by this poll is announced only when
            // notify is set.
            return LicenseCheck(notify, false);
        }

        public static CmcSettings GetCmcSettings() => Config(results => results.GetCmcSettings());

        public static void UpdateCmcSettings(CmcSettings cmcSettings)
        {
            // The database is written first, and the client's cache is updated only after that
            // write succeeds.
            Config(results => results.UpdateCmcSettings(cmcSettings));
            CmcClientProvider?.UpdateCmcSettingsCache(cmcSettings);
        }

        /// <summary>
        /// Stores a new default CmcSettings and pushes it to the cache in the same way as any other
        /// update.
        /// </summary>
        public static void ClearCmcSettings() => UpdateCmcSettings(new CmcSettings());

        public static void SaveMyMspId(string myMspCustomerId) => ConfigProvider.GetInstance().UpdateMyMspId(myMspCustomerId);

        public static void UpdateInstallationDetails()
        {
            // Each of the two values is read in its own read-only session before the cloud call.
            var configBackupSet = !string.IsNullOrEmpty(Config(results => results.GetConfigBackupLocation()));
            // Reports whether a config backup location is set and whether any policy exists.
            CmcClientProvider?.Infrastructure.UpdateInstallationDetails(configBackupSet, Config(results => results.GetPolicyCount()) > 0);
        }

        public static void UpdateLastSubscriptionUsageSync() => CmcClientProvider?.Billing.SendPendingSubscriptionUsageEntries();

        #endregion

        #region Config backup

        public static void ClearDatabases()
        {
            // A null customer list counts as empty. Unlike DeleteCustomerWithData, no endpoint
            // deletions are queued.
            foreach (var customer in ListCustomers() ?? new List<CustomerInfo>())
            {
                ConfigProvider.GetInstance().DeleteCustomerWithConfig(customer.Id);
            }
        }

        /// <summary>
        /// Writes the customer's settings (ConfigBackup) and a copy of the config database to the
        /// config backup location as customer files. A failure is recorded for the retry timer.
        /// </summary>
        public static void BackupConfigDatabases(ConfigBackupReason reason, string entityId)
        {
            // The reason only appears in this log line.
            Logger.Info($"Config backup of customer {entityId}, reason {reason}");
            // Failures during local preparation are recorded as Unknown; the value changes to
            // StorageException just before the store is opened.
            var failure = FailedConfigBackupReason.Unknown;
            try
            {
                var location = GetConfigBackupLocation();
                // With no config backup location the method returns without recording a failure or
                // starting the timer.
                if (location == null)
                {
                    Logger.Info("No config backup location set");
                    return;
                }

                // Each customer has its own temp folder, and both files are overwritten on every
                // run.
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ConfigBackup", entityId)).FullName;
                // Customer, endpoints, policies and default policy come from the config database,
                // while key groups and realms with their backup location ids come from the key
                // vault; all are read in one read-only session.
                var configBackup = Config(results => new ConfigBackup
                {
                    ConfigDatabaseVersion = (int)results.GetDatabaseVersion(),
                    CustomerInfo = results.GetCustomerInfo(entityId),
                    Endpoints = results.ListEndpoints(entityId),
                    Policies = results.ListPolicies(entityId, results.GetCustomerEncryptionKey(entityId)),
                    DefaultPolicyId = results.GetDefaultPolicyId(entityId),
                    KeyGroups = KeyVaultDbProvider.GetInstance().GetCustomerKeyGroups(entityId),
                    Realms = KeyVaultDbProvider.GetInstance().GetCustomerRealms(entityId)
                        .Select(realm => new Realm { Id = realm, BackupLocationId = KeyVaultDbProvider.GetInstance().GetRealmBackupLocationId(realm).backupLocationId })
                        .ToList()
                });
                File.WriteAllText(Path.Combine(folder, ConfigBackupFileName), JsonConvert.SerializeObject(configBackup));
                // The whole config database file is copied, not only this customer's rows.
                File.Copy(ConfigProvider.GetInstance().DatabasePath, Path.Combine(folder, ConfigDatabaseFileName), true);

                failure = FailedConfigBackupReason.StorageException;
                var store = OpenStore(location.ConnectionString, location.Id);
                store.UploadCustomerFile(entityId, Path.Combine(folder, ConfigBackupFileName), CancellationToken.None);
                store.UploadCustomerFile(entityId, Path.Combine(folder, ConfigDatabaseFileName), CancellationToken.None);
                // On success the failure time is reset to DateTime.MinValue with reason Unknown,
                // which clears the customer's failed state.
                Config(results => results.UpdateLastFailedConfigBackupTime(entityId, DateTime.MinValue, FailedConfigBackupReason.Unknown));
                CmcClientProvider?.Infrastructure.UpdateConfigBackupStatus(true, FailedConfigBackupReason.Unknown);
            }
            catch (Exception ex)
            {
                Logger.Error($"Config backup of customer {entityId} failed", ex);
                // TryConfig is used so that an error while recording the failure is only logged
                // and the cloud status and timer steps still run.
                TryConfig("record the failed config backup", results => results.UpdateLastFailedConfigBackupTime(entityId, DateTime.UtcNow, failure));
                CmcClientProvider?.Infrastructure.UpdateConfigBackupStatus(false, failure);
                StartFailedConfigBackupTimerIfNeeded();
            }
        }

        public static List<CustomerInfo> GetCustomerInfoListFromConfigBackup(string mspId, string connectionString)
        {
            // mspId is used as the customer id of the backup, so the list has either no element or
            // one.
            var customer = FetchConfigBackup(OpenStore(connectionString, null), mspId)?.CustomerInfo;
            return customer == null ? new List<CustomerInfo>() : new List<CustomerInfo> { customer };
        }

        public static List<AzureBackupLocation> GetBackupLocationsFromConfigBackup(string customerId, string connectionString)
        {
            var configBackup = FetchConfigBackup(OpenStore(connectionString, null), customerId);
            // Location ids come from the backed-up realms, with duplicates removed; a missing
            // backup or realm list gives an empty list.
            var locationIds = configBackup?.Realms?.Select(realm => realm.BackupLocationId).Distinct() ?? Enumerable.Empty<string>();
            // Only Id and EntityId are set; the connection strings are not part of the config
            // backup.
            return locationIds.Select(id => new AzureBackupLocation { Id = id, EntityId = customerId }).ToList();
        }

        public static Dictionary<string, bool> ValidateCustomerEncryptionKeys(string configConnectionString, Dictionary<string, string> customerPasswords)
        {
            // One store serves every customer in the dictionary.
            var store = OpenStore(configConnectionString, null);
            return customerPasswords.ToDictionary(pair => pair.Key, pair =>
            {
                var customer = FetchConfigBackup(store, pair.Key)?.CustomerInfo;
                using (var key = new CryptographyProvider().CreateEncryptionKey(pair.Value, Security.Constants.ConfigPepper))
                {
                    // A customer with no backup, or a password whose key does not match the
                    // backed-up KCV, maps to false.
                    return customer != null && key.Check(customer.EncryptionPasswordKcv);
                }
            });
        }

        /// <summary>
        /// Fetches the customer's config backup from the store at importConnectionString and imports
        /// it into the key vault and config database. The password must match the customer's KCV.
        /// </summary>
        public static bool ImportConfigDatabases(string customerId, string password, string importConnectionString, Dictionary<string, string> backupLocationConnectionStrings)
        {
            try
            {
                var store = OpenStore(importConnectionString, null);
                var configBackup = FetchConfigBackup(store, customerId);
                var cryptographyProvider = new CryptographyProvider();
                using (var key = cryptographyProvider.CreateEncryptionKey(password, Security.Constants.ConfigPepper))
                {
                    // A missing backup and a wrong password both return false before anything is
                    // written.
                    if (configBackup == null || !key.Check(configBackup.CustomerInfo.EncryptionPasswordKcv))
                    {
                        Logger.Warn($"No config backup of customer {customerId} that the password opens");
                        return false;
                    }

                    // FetchConfigBackup has already created this folder, so the download can write
                    // into it.
                    var configDbPath = Path.Combine(Path.GetTempPath(), "ConfigBackup", customerId, ConfigDatabaseFileName);
                    store.FetchCustomerFile(customerId, configDbPath, CancellationToken.None);
                    // The password is stored AES-encrypted with the key derived from that same
                    // password.
                    KeyVaultDbProvider.GetInstance().Import(configBackup, configDbPath, key, cryptographyProvider.AesEncrypt(password, key));
                }

                // Keys are location ids and values are the new connection strings; ids not found
                // in the imported config are skipped.
                foreach (var location in backupLocationConnectionStrings)
                {
                    var backupLocation = GetBackupLocation(customerId, location.Key, false);
                    if (backupLocation != null)
                    {
                        backupLocation.ConnectionString = location.Value;
                        // Each update also runs BackupConfigDatabases for the customer.
                        UpdateBackupLocation(backupLocation);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // An exception after the import above has started returns false, and whatever was
                // already imported stays in place.
                Logger.Error($"Failed to import config backup of customer {customerId}", ex);
                return false;
            }
        }

        private static ConfigBackup FetchConfigBackup(IStore store, string customerId)
        {
            // The file is downloaded into the customer's temp folder; the folder is created if it
            // is missing.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ConfigBackup", customerId)).FullName, ConfigBackupFileName);
            store.FetchCustomerFile(customerId, path, CancellationToken.None);
            // null is returned when no file exists at the path after the fetch.
            return File.Exists(path) ? JsonConvert.DeserializeObject<ConfigBackup>(File.ReadAllText(path)) : null;
        }

        private static AzureBackupLocation GetConfigBackupLocation()
        {
            var locationId = Config(results => results.GetConfigBackupLocation());
            // The stored id is searched among the locations of all customers, with connection
            // strings, and null is returned when the id is unset or matches no location.
            return string.IsNullOrEmpty(locationId)
                ? null
                : ListBackupLocations(null, false, true).FirstOrDefault(location => location.Id == locationId);
        }

        public static void FullConfigBackup()
        {
            foreach (var customer in ListCustomers() ?? new List<CustomerInfo>())
            {
                // Customers are backed up one after another. BackupConfigDatabases catches errors
                // from its own steps, so a failing customer is recorded and the loop goes on.
                BackupConfigDatabases(ConfigBackupReason.Scheduled, customer.Id);
            }
        }

        public static void StartFailedConfigBackupTimerIfNeeded()
        {
            // The timer is created only while some config backup is failing and no timer exists
            // yet.
            if (Config(results => results.IsAnyConfigBackupFailing()) && failedConfigBackupTimer == null)
            {
                // The first run comes 15 minutes after creation and then one every hour; each run
                // backs up every customer, not only the failing ones.
                failedConfigBackupTimer = new Timer(_ => FullConfigBackup(), null, TimeSpan.FromMinutes(15), TimeSpan.FromHours(1));
            }
        }

        #endregion
    }
}
