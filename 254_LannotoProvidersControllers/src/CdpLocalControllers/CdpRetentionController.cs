/*
 * Runs retention for continuous-data-protection backups, either by driving a retention job on a
 * remote backup server or by working directly against a local repository, a cloud store or an S3
 * store. For the non-server path, Initialize normalizes and checks the parameters, then scans
 * every realm's per-VM backup-data database to find the newest non-maintained version of each VM
 * key and the history type of each version, collecting them in allBackupVersions. It then turns
 * per-key day policies and explicit overrides into cutoffDates. One of the Perform*Retention
 * methods then walks the same realms and hands these cutoffs to a retention provider per realm.
 * Initialize must run first, because the realm lists, repository and cutoffs it sets are what the
 * Perform methods read. The S3 client and consistent-service session are released in
 * LocalRetention's finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Wcf;
using Lannoto.Common.Backup;
using Lannoto.Contracts.BackupServer.Helpers;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Helpers;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.S3.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OffsiteServer.Client;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Interfaces;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Retention controller for one job. It reads RetentionV7Parameters from the base class and
    /// reports results through the base class's progress object, ArchivedClusterVmIdentifiers and
    /// StorageBillingVmDetailsList.
    /// </summary>
    public class CdpRetentionController : CdpBaseRetentionController
    {
        /// <summary>
        /// Used only by PerformLocalRetention, which creates one kill-list service per realm and
        /// releases it through this same factory.
        /// </summary>
        private readonly IKillListServiceFactory killListServiceFactory;
        /// <summary>
        /// Created lazily by InitializeS3ClientFactory and reused. LocalRetention's finally block
        /// hands s3Client back to it.
        /// </summary>
        private S3ClientFactory s3ClientFactory;
        /// <summary>
        /// Set by InitializeS3 and reused by PerformS3Retention for every realm. It is released and
        /// nulled in LocalRetention's finally block.
        /// </summary>
        private IS3Client s3Client;
        /// <summary>
        /// WCF wrapper whose Channel is consistentService. Both are created together in
        /// InitializeConsitentService and nulled together in ShutdownAndCloseS3ConsistentService,
        /// so a non-null client always means an open session.
        /// </summary>
        private SimpleWcfClient<IConsistentService> consistentWcfClient;
        /// <summary>
        /// Channel for the current S3 realm. SetRealm must be called on it before it is given to an
        /// S3Api or to S3RetentionProvider.
        /// </summary>
        private IConsistentService consistentService;
        /// <summary>
        /// Decodes the JSON progress payloads returned by the remote server while RemoteRetention
        /// polls.
        /// </summary>
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        /// <summary>
        /// Maps realm id to VM retention key, then to version timestamp and that version's history
        /// type. Each Initialize* method fills it once per realm. Dictionary.Add throws if a realm
        /// id is seen twice. PerformLocalRetention reads it through GetRealmVmsHistoryTypes.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>> allBackupVersions = new Dictionary<Guid, Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>>();

        // inputs
        private BackupLocation RestoreFromBackupLocation;
        /// <summary>
        /// Created only on the non-server path in MainRetentionOperations, and passed to all three
        /// retention providers.
        /// </summary>
        private IEntityHistoryManagerFactory entityHistoryManagerFactory;

        // processing
        private Guid[] realmIds;
        /// <summary>
        /// Local repository opened by InitializeLocal. PerformLocalRetention uses it to select each
        /// realm again and to get realm folder paths.
        /// </summary>
        private RepositoryProvider repo;
        /// <summary>
        /// Cloud realms listed by InitializeCloud. PerformCloudRetention iterates the same list, so
        /// both passes see the same realms.
        /// </summary>
        private List<CloudRealmVirtualMachines> cloudRealms;
        /// <summary>
        /// S3 realms listed by InitializeS3 and iterated again by PerformS3Retention.
        /// </summary>
        private List<RealmVirtualMachines> s3Realms;
        /// <summary>
        /// Builds the root and per-realm S3 paths. The scan pass and the retention pass share one
        /// instance, so both resolve the same realm paths for a given dedup service id.
        /// </summary>
        private S3RootPathProvider s3RootPathProvider = new S3RootPathProvider();
        /// <summary>
        /// Cloud provider set by InitializeCloud and reused by PerformCloudRetention for all
        /// realms.
        /// </summary>
        private ICloudStorageProvider cloudStorage;

        //result
        private Dictionary<string, DateTime> cutoffDates;
        /// <summary>
        /// Passes all shared dependencies to the base controller and keeps only the kill-list
        /// factory, which this class uses itself.
        /// </summary>
        public CdpRetentionController(Job job, IProviderFactory providerFactory, IKillListServiceFactory killListServiceFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider) : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            this.killListServiceFactory = killListServiceFactory;
        }

        /// <summary>
        /// Backend picked by Initialize from the runtime type of the restore location.
        /// LocalRetention switches on it to choose the Perform method.
        /// </summary>
        private enum RetentionType
        {
            Local = 0,
            Cloud = 1,
            S3 = 2
        }

        /// <summary>
        /// Entry point called by the base controller. A Server location type sends all the work to
        /// the remote server. Every other type runs Initialize and the retention providers in this
        /// process.
        /// </summary>
        protected override void MainRetentionOperations()
        {
            var operationName = MethodBase.GetCurrentMethod().Name;
            Log(operationName, "Main retention operations...");
            CheckControllerAbort();

            //Are we remote? If not do normal process
            if (RetentionV7Parameters.RestoreFromLocation.LocationType != LocationType.Server)
            {
                // The history-manager factory is built with no data-transfer provider. It is
                // needed only here, because RemoteRetention never builds a retention provider.
                entityHistoryManagerFactory = new EntityHistoryManagerFactory(ProviderFactory, createDataTransferrProvider: null, logProvider: Logger);
                LocalRetention();
            }
            //Else do remote process
            else
            {
                RemoteRetention();
            }
        }

        #region cloud

        /// <summary>
        /// Tests the cloud connection, lists realms, and for each VM downloads its backup-data
        /// database into a temporary folder. The copy is scanned by PreProcessVmBackupData and
        /// deleted afterwards. Returns the newest version timestamp per VM key. allBackupVersions
        /// is filled as a side effect.
        /// </summary>
        private Dictionary<string, DateTime> InitializeCloud()
        {
            var operationName = MethodBase.GetCurrentMethod().Name;

            var cloudBackupLocation = (CloudBackupLocation)RestoreFromBackupLocation;
            // The cloud connection string is taken from the password field of the location's
            // credential. PerformCloudRetention builds the same details again the same way.
            var cloudAccountDetails = new CloudAccountDetails
            {
                ConnectionString = cloudBackupLocation.Credential.Password
            };
            this.cloudStorage = ProviderFactory.GetCloudStorageProvider(cloudBackupLocation, Logger);

            // Fails the run with a coded exception before any realm is listed if the connection
            // test throws.
            CheckBackupLocationIsAvailable(cloudAccountDetails);

            this.cloudRealms = this.cloudStorage.GetAvailableRealms(cloudAccountDetails).RealmVirtualMachines;

            var latestVersions = new Dictionary<string, DateTime>();

            Log(operationName, $"computing latest version timestamps for {this.cloudRealms.Count} realm(s)");

            foreach (var realm in this.cloudRealms)
            {
                Log(operationName, $"computing latest version timestamps for realm {realm.RealmId}");
                var realmVmsDetails = new Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>();
                // The key is built with a null customer id, so VMs of different customers that
                // share cluster and VM ids map to one key. PreProcessVmBackupData merges them.
                foreach (var cloudVmIdentifier in realm.VirtualMachineIdentifiers)
                {
                    // generate key on the fly
                    var key =
                        RetentionHelper.GetRetentionKey(
                            new VirtualMachineIdentifier(null, cloudVmIdentifier.ClusterId,
                                cloudVmIdentifier.VirtualMachineSystemId));
                    Log(operationName, "computing latest version timestamps for vm " + key);

                    // Starts empty so the finally block deletes only when a folder path was
                    // actually returned by the download.
                    var vmFolderPath = string.Empty;
                    try
                    {
                        // Downloads this VM's backup-data database into a fresh temporary folder
                        // and returns that folder's path.
                        vmFolderPath = this.GetCloudBackupData(this.cloudStorage, cloudAccountDetails, realm.RealmSelector,
                            cloudVmIdentifier);

                        // Both dictionaries are updated in place across every VM of the realm.
                        // latestVersions also spans all realms, because one instance is shared by
                        // the whole loop.
                        this.PreProcessVmBackupData(vmFolderPath, key, ref latestVersions, ref realmVmsDetails);
                    }
                    finally
                    {
                        // Removes the temporary copy after it is processed, even when the scan
                        // throws. This keeps the temporary area from growing with the number of
                        // VMs.
                        if (!string.IsNullOrEmpty(vmFolderPath))
                        {
                            FolderOp.Delete(vmFolderPath);
                        }
                    }
                }

                // The realm is recorded only after all its VMs are scanned. An exception during
                // the scan leaves the realm out of allBackupVersions.
                this.allBackupVersions.Add(realm.RealmId, realmVmsDetails);
            }

            return latestVersions;
        }
        /// <summary>
        /// Downloads one VM's backup-data database through a data-transfer session, into a file
        /// named by the backup path provider inside a cluster-VM folder. Returns the folder path so
        /// the caller can scan and delete it.
        /// </summary>
        private string GetCloudBackupData(ICloudStorageProvider cloudProvider, CloudAccountDetails cloudAccountDetails, CloudRealmSelector cloudRealmSelector, CloudVirtualMachine cloudVmIdentifier)
        {
            // The folder name is cluster id and VM system id joined by a hyphen. Customer id is
            // not part of it, so two customers' VMs with the same ids use the same folder.
            // Deleting the folder after each VM keeps these from clashing.
            var destinationPath = Paths.CombineMultiple(this.TemporaryFolderProvider.FolderPath, $"{cloudVmIdentifier.ClusterId}-{cloudVmIdentifier.VirtualMachineSystemId}");
            if (!FolderOp.Exists(destinationPath))
            {
                FolderOp.Create(destinationPath);
            }

            // FileMode.CreateNew throws if the database file already exists. The caller therefore
            // must have deleted any earlier folder with the same name.
            using (var dataDbStream = new FileStream(Paths.Combine(destinationPath, this.ProviderFactory.BackupPathProviderV7.BackupDataDbFileName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // The session is opened for this realm and VM and ended once the download has
                // written into the stream.
                var cloudSessionResponse = cloudProvider.StartCloudSession(cloudAccountDetails, CloudEnums.SessionType.DATA_TRANSFER, cloudRealmSelector, cloudVmIdentifier);
                cloudProvider.DownloadBackupData(cloudSessionResponse.SessionId, dataDbStream, cloudVmIdentifier);
                cloudProvider.EndCloudSession(cloudSessionResponse.SessionId);
            }
            return destinationPath;
        }

        #endregion cloud

        #region S3

        /// <summary>
        /// Creates the S3 client factory once per controller. Later calls only log and keep the
        /// existing instance.
        /// </summary>
        private void InitializeS3ClientFactory()
        {
            var method = MethodBase.GetCurrentMethod();
            //dispose in release function
            if (s3ClientFactory == null)
            {
                Logger.Trace(this, method, "Initializing S3 Client Factory");
                s3ClientFactory = new S3ClientFactory(Logger, ConfigurationProvider);
            }
            else
            {
                Logger.Trace(this, method, "S3 Client Factory already Initialized.");
            }

        }

        /// <summary>
        /// Opens the WCF session to the consistent service only if none is open. InitializeS3 and
        /// PerformS3Retention call it at the start of each realm and close it in that realm's
        /// finally block, so every realm gets a new session.
        /// </summary>
        private void InitializeConsitentService()
        {
            if (consistentWcfClient == null)
            {
                // The dedup service address may list several servers separated by '|'. All of them
                // are passed to the client factory.
                var server = DedupServiceDetails.Address.Split('|');

                consistentWcfClient = S3ConsistentServiceClient.Create(server,
                    channel =>
                    {
                        // The channel-initialize callback registers this job, its auth token and
                        // the restore location id, then returns true.
                        channel.Initialize(Job.ID, Job.DedupServiceAuthenticationToken, RestoreFromBackupLocation.ID);
                        return true;
                    }, Logger, Job.ID, Job.DedupServiceAuthenticationToken);

                // The channel is cached so callers can use consistentService directly.
                this.consistentService = consistentWcfClient.Channel;
            }
        }
        /// <summary>
        /// Shuts down the consistent service and then closes its WCF client. Because both fields
        /// are nulled, repeated calls, such as the per-realm finally blocks followed by
        /// LocalRetention's finally block, do nothing after the first.
        /// </summary>
        private void ShutdownAndCloseS3ConsistentService()
        {
            var method = MethodBase.GetCurrentMethod();
            //shutdown and close wcf connection
            if (consistentService != null)
            {
                Logger.Trace(this, method, "Shutting down consistent service");
                // Shutdown returns the number of stale locks. Any non-zero count is only logged as
                // a warning and does not fail the run.
                var staleLockCount = consistentService?.Shutdown();
                if (staleLockCount != 0)
                {
                    Logger.Trace(this, method, $"WARNING - Consistent service stale locks count: {staleLockCount}");
                }
                // Cleared before the client is closed, so the channel is not reused after
                // shutdown.
                consistentService = null;
            }

            if (consistentWcfClient != null)
            {
                Logger.Trace(this, method, "Closing WCF session with consistent service");
                consistentWcfClient?.Close();
                consistentWcfClient = null;
            }
        }

        /// <summary>
        /// Connects to S3, lists the realms under this dedup service, and for each realm opens a
        /// consistent-service session and fetches each VM's backup-data database under a lock into
        /// a temporary folder. Returns the newest version timestamp per VM key and fills
        /// allBackupVersions.
        /// </summary>
        private Dictionary<string, DateTime> InitializeS3()
        {
            var operationName = MethodBase.GetCurrentMethod().Name;

            // The factory must exist before GetS3Client. It is kept so LocalRetention can release
            // the client through it.
            InitializeS3ClientFactory();
            // The restore location is known to be an S3BackupLocation here, because Initialize
            // chose this branch by that type.
            s3Client = s3ClientFactory.GetS3Client((S3BackupLocation)RestoreFromBackupLocation);
            // Throws a coded exception before any listing if the S3 connection test fails.
            CheckS3BackupLocationIsAvailable();
            // Realms are materialized into a list because PerformS3Retention iterates them again
            // later.
            s3Realms = new S3RootQueryProvider(s3Client, Logger, s3RootPathProvider)
            .GetAllRealmsVirtualMachine(DedupServiceDetails.Id).ToList();

            // Called once before any S3Api is built, in both this scan and the later retention
            // pass, which runs after this method.
            S3UtilFunctions.SetupS3Api();

            var latestVersions = new Dictionary<string, DateTime>();
            Log(operationName, $"Computing latest version timestamps for {s3Realms.Count} realm(s)");

            // Each realm has its own try/finally so the consistent-service session is closed even
            // when a VM in that realm fails.
            foreach (var realm in s3Realms)
            {
                try
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), realm.RealmDetails, "Processing RealmDetails : ");
                    // Opens a new consistent-service session for this realm. The previous realm's
                    // session was closed in its finally block.
                    InitializeConsitentService();
                    var realmId = realm.RealmDetails.RealmId;
                    // Binds the session to this realm before the S3Api below uses it for locking.
                    consistentService.SetRealm(realmId);
                    // The S3Api is scoped to this realm's path under the dedup service and stages
                    // files in the temporary folder.
                    var api = new S3Api(s3Client, consistentService, Logger,
                        s3RootPathProvider.GetRealmPathProvider(DedupServiceDetails.Id, realmId),
                        TemporaryFolderProvider.FolderPath, configurationProvider: ConfigurationProvider);
                    Log(operationName, $"Computing latest version timestamps for realm {realmId}");
                    var realmVmsDetails = new Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>();

                    foreach (var vmIdentifier in realm.VirtualMachineIdentifiers)
                    {
                        // Unlike the cloud branch, the key comes from the stored entity itself.
                        var key = RetentionHelper.GetRetentionKey(vmIdentifier.Entity);
                        Log(operationName, "Computing latest version timestamps for VM " + key);
                        var vmFolderPath = string.Empty;
                        try
                        {
                            // Fetches the VM's backup-data record under a lock into a temporary
                            // folder, which the finally block deletes after processing.
                            vmFolderPath = this.GetS3BackupData(api, (VirtualMachineIdentifier)vmIdentifier.Entity);

                            this.PreProcessVmBackupData(vmFolderPath, key, ref latestVersions, ref realmVmsDetails);
                        }
                        finally
                        {
                            if (!string.IsNullOrEmpty(vmFolderPath))
                            {
                                FolderOp.Delete(vmFolderPath);
                            }
                        }
                    }

                    // As in the cloud branch, the realm is recorded only if all its VMs were
                    // scanned without an exception.
                    this.allBackupVersions.Add(realmId, realmVmsDetails);
                }
                finally
                {
                    // Closes this realm's consistent-service session whether or not the scan
                    // succeeded.
                    ShutdownAndCloseS3ConsistentService();
                }
            }

            return latestVersions;
        }

        /// <summary>
        /// Fetches one VM's backup-data database from S3 into a cluster-VM temporary folder and
        /// returns that folder.
        /// </summary>
        private string GetS3BackupData(S3Api s3Api, VirtualMachineIdentifier vmIdentier)
        {
            // The folder name uses ClusterId and VmId, so the caller must delete it before the
            // same pair comes up again, or CreateNew below throws.
            var destinationPath = Paths.CombineMultiple(this.TemporaryFolderProvider.FolderPath, $"{vmIdentier.ClusterId}-{vmIdentier.VmId}");
            if (!FolderOp.Exists(destinationPath))
            {
                FolderOp.Create(destinationPath);
            }
            // Creates the target file exclusively. The fetched content is written into this
            // stream.
            using (var dataDbStream = new FileStream(Paths.Combine(destinationPath, this.ProviderFactory.BackupPathProviderV7.BackupDataDbFileName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // Locks and downloads the Backup_BackupData record for this VM, waiting at most
                // the configured short dedup lock timeout.
                s3Api.LockAndFetchFile(
                        new Record(category: Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.Categories.Backup_BackupData, payload: new EntityPayload(vmIdentier)),
                        dataDbStream, ConfigurationProvider.DedupFileLockShortTimeout);
            }

            return destinationPath;
        }
        #endregion S3

        #region local

        /// <summary>
        /// Opens the local repository, lists its realms, and scans each VM's backup-data database
        /// in place. Nothing is copied, so nothing is deleted. Returns null when the repository
        /// reports a missing realm database. Initialize and LocalRetention treat that null as a
        /// completed retention with nothing to do.
        /// </summary>
        private Dictionary<string, DateTime> InitializeLocal()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            // The repository is kept in a field because PerformLocalRetention selects realms on it
            // again.
            this.repo = new RepositoryProvider(RetentionV7Parameters.RestoreFromLocation, this.ConfigurationProvider, this.TemporaryFolderProvider.FolderPath, this.Logger, this.RetentionV7Parameters.RootFolderName);

            try
            {
                // Opening the repository can throw a ResetException. Only one reason for it is
                // tolerated below.
                this.repo.Open(FileMode.Open);
            }
            catch (ResetException ex)
            {
                Log(method, "An error occurred while opening repository", ex);

                // A missing realm database ends the whole retention as successful, by returning
                // null instead of a dictionary.
                if (ex.Detail.Reason == ResetBackupReason.MissingRealmDb)
                {
                    Log(method, "reason was a missing realm db. retention is successful");
                    return null;
                }
                // Every other reset reason fails the job.
                throw;
            }

            Log(method, "Finding involved realms: LocalAndLocalOffsite, DedupService ID = " + DedupServiceDetails.Id);
            // Only realms in the LocalAndLocalOffsite partition for this dedup service are used.
            // PerformLocalRetention later iterates the same array.
            realmIds = repo.GetAllRealms(RepositoryProvider.BackupPartitionType.LocalAndLocalOffsite, DedupServiceDetails.Id).Select(x => x.RealmId).ToArray();

            foreach (var realmId in realmIds)
                Log(method, "Realm ID: " + realmId.ToString());

            // make sure it's not null, so all the times below are mandatorily computed
            var latestVersions = new Dictionary<string, DateTime>();

            Log(method, $"computing latest version timestamps for {realmIds.Length} realm(s)");
            // Each realm is selected, health-checked and scanned in turn. A failed health check
            // throws and stops the whole initialization.
            foreach (var realmId in realmIds)
            {
                // Selecting the realm changes repo.SelectedRealmPathProvider and the TrackingFile
                // read below, so these must follow this call.
                repo.SelectRealm(realmId, FileMode.Open);

                repo.CheckRealmHealth();

                var realmVmsDetails = new Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>>();

                // Only tracking records in the Backup_BackupData category are read. Each one
                // stands for a VM with backup data in this realm.
                var vmTypeRecords = repo.TrackingFile.ReadAll().Where(x => x.Category == Categories.Backup_BackupData);
                foreach(var record in vmTypeRecords)
                {
                    // The payload of these records is expected to be an EntityPayload whose entity
                    // is a VirtualMachineIdentifier.
                    var vmIdentifier = ((EntityPayload)record.Payload).Entity as VirtualMachineIdentifier;
                    var key = RetentionHelper.GetRetentionKey(vmIdentifier);
                    // The VM folder is taken from customer, cluster and VM ids. Different
                    // customers therefore read separate folders, which can still share one
                    // retention key.
                    var vmFolderPath = repo.SelectedRealmPathProvider.GetVmFolder(vmIdentifier.CustomerId, vmIdentifier.ClusterId, vmIdentifier.VmId);
                    // Scans the database directly in the repository, with no temporary copy.
                    this.PreProcessVmBackupData(vmFolderPath, key, ref latestVersions, ref realmVmsDetails);
                }

                // Add throws if realmIds ever held the same realm twice.
                this.allBackupVersions.Add(realmId, realmVmsDetails);
            }

            return latestVersions;
        }
        #endregion local

        #region shared

        /// <summary>
        /// Loads one VM's backup history and merges it into the realm-level and location-level maps
        /// under vmKey. With no usable history, the VM gets an empty version map and no latest
        /// timestamp. It then has no cutoff unless an override supplies one.
        /// </summary>
        private void PreProcessVmBackupData(string vmFolderPath, string vmKey, ref Dictionary<string, DateTime> latestVersions, ref Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> realmVmsDetails)
        {
            // The manager reads the backup-data database file from the given folder and uses the
            // temporary folder for its own work.
            var backupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(vmFolderPath, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, Logger);
            // Must be called before history entries are requested from the manager.
            backupHistoryManager.GetBackupDataForRestore();

            // Requests successful history entries with an unbounded count, then drops maintained
            // entries. Only non-maintained versions count toward the latest version and the
            // history types.
            var nonMaintainedHistoryEntries = backupHistoryManager.GetLatestHistoryEntries(int.MaxValue, BaseResult.OperationSucceeded, false, null)
                .Where(x => !x.Maintained)
                .ToList();
            // Newest version by VersionTimestamp, or null when no non-maintained entries remain.
            var latestEntry = nonMaintainedHistoryEntries.OrderByDescending(x => x.VersionTimestamp).FirstOrDefault();

            // One history type per version timestamp. When a version has several runs, the most
            // recent run decides.
            var versionsBackupHistoryType = GetVersionsBackupHistoryType(nonMaintainedHistoryEntries);
            // A key already present means another VM folder, for example another customer's VM,
            // maps to the same key. New timestamps are added and those already present keep the
            // first value seen.
            if (realmVmsDetails.TryGetValue(vmKey, out Dictionary<DateTime, CdpBackupHistoryType> existingVersions))
            {
                foreach (var version in versionsBackupHistoryType)
                {
                    // Example: two folders share key k and both have version 10:00. The first
                    // folder's history type for 10:00 stays and the second is only logged.
                    if (existingVersions.ContainsKey(version.Key))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping {vmKey} {version.Key} already present for another customer");
                    }
                    else
                    {
                        existingVersions.Add(version.Key, version.Value);
                    }
                }
            }
            else
            {
                realmVmsDetails.Add(vmKey, versionsBackupHistoryType);
            }

            // Without a latest entry there is nothing to add to latestVersions, so this key gets
            // no policy-based cutoff.
            if (latestEntry == null)
            {
                return;
            }

            // Marks the timestamp as UTC without shifting it. Cutoffs derived from it are then
            // UTC, like the override dates that Initialize requires to be UTC.
            latestEntry.VersionTimestamp = DateTime.SpecifyKind(latestEntry.VersionTimestamp, DateTimeKind.Utc);
            // Keeps the maximum across all folders and realms sharing the key. Example: 10:00 then
            // 12:00 leaves 12:00, and a later 11:00 does not replace it.
            if (latestVersions.TryGetValue(vmKey, out DateTime currentLatest))
            {
                if (latestEntry.VersionTimestamp > currentLatest)
                {
                    latestVersions[vmKey] = latestEntry.VersionTimestamp;
                }
            }
            else
            {
                latestVersions.Add(vmKey, latestEntry.VersionTimestamp);
            }
        }

        /// <summary>
        /// Groups entries by VersionTimestamp and returns one history type per timestamp. An empty
        /// list gives an empty dictionary.
        /// </summary>
        private Dictionary<DateTime, CdpBackupHistoryType> GetVersionsBackupHistoryType(List<BackupHistory> nonMaintainedHistorEntries)
        {
            var versionsBackupHistoryType = new Dictionary<DateTime, CdpBackupHistoryType>();
            foreach (var group in nonMaintainedHistorEntries.GroupBy(x => x.VersionTimestamp))
            {
                //at this point, these BackupHistory entries are all valid to expire, it's really just a matter of how long
                //each protection run.
                if (group.Count() > 1)
                {
                    //there are multiple runs for this version timestamp, take the HistoryType from the last run
                    BackupHistory lastProtectionRun = group.OrderByDescending(x => x.OperationTimestamp).First();
                    // Example: version 08:00 with runs at 08:05 of type A and 09:10 of type B is
                    // recorded as B.
                    versionsBackupHistoryType.Add(group.Key, lastProtectionRun.CdpBackupHistoryType);
                }
                else
                {
                    // a single run for this version timestamp
                    versionsBackupHistoryType.Add(group.Key, group.First().CdpBackupHistoryType);
                }
            }
            return versionsBackupHistoryType;
        }


        /// <summary>
        /// Prepares the non-server path. It normalizes and checks the parameters, scans the
        /// location with the Initialize* method matching the location type, and builds cutoffDates.
        /// cutoffDates maps each VM key to a UTC date; presumably versions older than it are
        /// retention candidates. It stays null when InitializeLocal returns null, and
        /// LocalRetention checks for that null. Returns which Perform method to run.
        /// </summary>
        private RetentionType Initialize()
        {
            var operationName = MethodBase.GetCurrentMethod().Name;
            var retentionType = RetentionType.Local;

            RestoreFromBackupLocation = RetentionV7Parameters.RestoreFromLocation;
            // Null collections become empty so the Any checks and loops below never see null.
            RetentionV7Parameters.CutoffOverrides = RetentionV7Parameters.CutoffOverrides ?? new RetentionParameters[0];
            // A missing policy map becomes empty, like the override list above.
            RetentionV7Parameters.RetentionPolicies = RetentionV7Parameters.RetentionPolicies ?? new Dictionary<string, int>();
            // Policy keys are lowercased and trimmed to match the lowercase cluster|vm keys built
            // from overrides below. Two keys that differ only in case or spacing make ToDictionary
            // throw.
            RetentionV7Parameters.RetentionPolicies = RetentionV7Parameters.RetentionPolicies.ToDictionary(policy => policy.Key.ToLowerInvariant().Trim(), policy => policy.Value);


            // making sure there are no conflicts in parameters
            repo = null;
            // Clears earlier backend state so a Perform method cannot pick up a realm list or
            // provider from another backend.
            cloudStorage = null;
            realmIds = null;
            cloudRealms = null;
            Dictionary<string, DateTime> latestVersions = null;

            if (DedupServiceDetails == null)
            {
                throw new ArgumentNullException("dedup service was null");
            }

            // Day policies and cutoff overrides are mutually exclusive. Because of this check,
            // when overrides are given the policy map is empty, so the -1 entries added below are
            // its only policies.
            if (RetentionV7Parameters.RetentionPolicies.Any() && RetentionV7Parameters.CutoffOverrides.Any())
            {
                var exceptionMessage = string.Format("{0}.Any = {1}",
                    nameof(RetentionV7Parameters.RetentionPolicies), RetentionV7Parameters.RetentionPolicies.Any()) +
                                       string.Format("{0}.Any = {1}", nameof(RetentionV7Parameters.CutoffOverrides),
                                           RetentionV7Parameters.CutoffOverrides.Any());
                Log(operationName, $"Found {nameof(RetentionV7Parameters.RetentionPolicies)} and {nameof(RetentionV7Parameters.CutoffOverrides)} supplied concurrently", null);
                Log(operationName, exceptionMessage, null);
                throw new ArgumentException(
                    $"Unable to process {nameof(RetentionV7Parameters.RetentionPolicies)} and {nameof(RetentionV7Parameters.CutoffOverrides)} concurrently");
            }

            Log(operationName, "Processing delete all overrides and verifying parameters");

            foreach (var retentionParameters in RetentionV7Parameters.CutoffOverrides)
            {
                // Both the cluster id and the VM system id are needed to build the cluster|vm key
                // used for matching.
                if (retentionParameters.ClusterId == null)
                {
                    throw new ArgumentException($"found vm without a cluster id in overrides");
                }
                if (retentionParameters.VirtualMachine.VirtualMachineSystemId == null)
                {
                    throw new ArgumentException($"found vm without a vm id in overrides");
                }
                // A non-delete override supplies an absolute cutoff, which must be UTC. A delete
                // override uses no date.
                if (!retentionParameters.DeleteFolder)
                {
                    // Only the Kind flag is checked. A Local or Unspecified date is rejected even
                    // if its value is right.
                    if (retentionParameters.DeleteOlderThan.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("cutoff date for vm is not utc: " + retentionParameters.ClusterId + "|" + retentionParameters.VirtualMachine.VirtualMachineSystemId);
                    }
                }
                else
                {
                    // A delete override becomes a policy of -1 days. The cutoff is then latest
                    // plus one day, which lies after every version. Example: latest at 12:00 gives
                    // a cutoff of 12:00 the next day.
                    var key = $"{retentionParameters.ClusterId}|{retentionParameters.VirtualMachine.VirtualMachineSystemId}".ToLowerInvariant();
                    Log(operationName, key + " - will be removed completely");
                    if (RetentionV7Parameters.RetentionPolicies.ContainsKey(key))
                    {
                        RetentionV7Parameters.RetentionPolicies[key] = -1;
                    }
                    else
                    {
                        RetentionV7Parameters.RetentionPolicies.Add(key, -1);
                    }
                }
            }
            // -1 is reserved for delete overrides. Any lower value throws. Zero days is allowed
            // and gives a cutoff equal to the latest version.
            if (RetentionV7Parameters.RetentionPolicies.Any(x => x.Value < -1))
            {
                throw new ArgumentException("a retention policy with a negative number of days was detected");
            }


            // inputs: backup location #1, whether remote (see RemoteRetention function below)
            if (RestoreFromBackupLocation is CloudBackupLocation)
            {
                // For cloud, the policy log below comes after the scan.
                latestVersions = InitializeCloud();
                retentionType = RetentionType.Cloud;
            }
            else if (RestoreFromBackupLocation is S3BackupLocation)
            {
                // For S3 as well, policies are logged only after the scan.
                latestVersions = InitializeS3();
                retentionType = RetentionType.S3;
            }
            else
            {
                // The local branch logs the policies before the scan, so they appear even if
                // InitializeLocal returns early below.
                Log(operationName, "retention policies for this retention controller");
                foreach (var policy in RetentionV7Parameters.RetentionPolicies)
                    Log(operationName, policy.Key + " - " + policy.Value.ToString(CultureInfo.InvariantCulture) + " days");

                // A null result means the repository had no realm database.
                latestVersions = InitializeLocal();
                // Returning here leaves cutoffDates unset. LocalRetention treats that as a
                // completed run with nothing to retain.
                if (latestVersions == null)
                {
                    return retentionType;
                }
            }

            Log(operationName, "retention policies for this retention controller");
            foreach (var policy in RetentionV7Parameters.RetentionPolicies)
                Log(operationName, policy.Key + " - " + policy.Value.ToString(CultureInfo.InvariantCulture) + " days");

            Log(operationName, "latest versions for this backup location");
            foreach (var pair in latestVersions)
                Log(operationName, String.Format("{0} - {1} - {2}", pair.Key, pair.Value.ToString(CultureInfo.InvariantCulture), pair.Value.Ticks));


            // #2. process
            Log(operationName, "computing cutoff dates");
            // Cutoffs are computed only for keys that have a latest version. An override can add
            // keys later.
            cutoffDates = new Dictionary<string, DateTime>();
            foreach (var pair in latestVersions)
            {
                int days;

                // Example: latest version T with a 30-day policy gives a cutoff of T minus 30
                // days.
                if (RetentionV7Parameters.RetentionPolicies.TryGetValue(pair.Key, out days))
                {
                    cutoffDates.Add(pair.Key, pair.Value.AddDays(-days));
                }
                else
                {
                    Log(operationName, "Could not find retention policy for " + pair.Key);
                    // DateTime.MinValue marks a key with no policy. Unless an override replaces
                    // it, the key is dropped below.
                    cutoffDates.Add(pair.Key, DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc));
                }
            }

            Log(operationName, "cutoff dates for this retention controller");
            foreach (var pair in cutoffDates)
                Log(operationName, string.Format("{0} - {1} - {2}", pair.Key, pair.Value.ToString(CultureInfo.InvariantCulture), pair.Value.Ticks));

            // Explicit dates are applied after the policy cutoffs, so an override wins over any
            // computed value.
            Log(operationName, "processing raw cutoff date overrides");
            foreach (var retentionParameters in RetentionV7Parameters.CutoffOverrides)
            {
                // Uses the same lowercase cluster|vm form as the delete handling above. These keys
                // match computed cutoffs only where RetentionHelper builds keys in this form.
                var key = $"{retentionParameters.ClusterId}|{retentionParameters.VirtualMachine.VirtualMachineSystemId}".ToLowerInvariant();
                // Delete overrides are skipped here because they already became -1 policies.
                if (!retentionParameters.DeleteFolder)
                {
                    Log(operationName,
                        String.Format("overriding {0} with cutoff date {1} - {2}", key, retentionParameters.DeleteOlderThan.ToString(CultureInfo.InvariantCulture), retentionParameters.DeleteOlderThan.Ticks));

                    // An override adds a key even when no latest version was found for that VM.
                    if (cutoffDates.ContainsKey(key))
                        cutoffDates[key] = retentionParameters.DeleteOlderThan;
                    else
                        cutoffDates.Add(key, retentionParameters.DeleteOlderThan);
                }
            }

            Log(operationName, "final cutoff dates for this retention controller");
            foreach (var pair in cutoffDates)
                Log(operationName, String.Format("{0} - {1} - {2}", pair.Key, pair.Value.ToString(CultureInfo.InvariantCulture), pair.Value.Ticks));

            // Keys still holding the MinValue marker are removed, so they are absent from
            // cutoffDates for the retention providers.
            Log(operationName, "removing DateTime.Min cutoff dates");
            // The keys are copied with ToArray first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var key in cutoffDates.Where(x => x.Value == DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)).Select(x => x.Key).ToArray())
            {
                Log(operationName, "Removing " + key);
                cutoffDates.Remove(key);
            }
            return retentionType;
        }

        /// <summary>
        /// Passed as a callback to the cloud and S3 retention providers so they can switch the
        /// sub-operation between waiting and running.
        /// </summary>
        private void SetRunningStatus(bool waiting)
        {
            try
            {
                // true shows RETENTIONWAITING and false shows RUNNING.
                ProgressObject.CurrentSubOperationCode = waiting ? "RETENTIONWAITING" : "RUNNING";
                SetProgressObject(ProgressObject);
            }
            // in case the thread died, no need to throw this exception
            catch { }
        }
        #endregion shared

        /// <summary>
        /// Runs local retention realm by realm over the realms found by InitializeLocal, with the
        /// cutoffs and history types from Initialize. Returns the total space reclaimed over all
        /// realms.
        /// </summary>
        private long PerformLocalRetention()
        {
            var realmSpaceReclaimed = (long)0;

            var operationName = MethodBase.GetCurrentMethod().Name;
            var retentionFlag = false;
            // realmIds is the same array InitializeLocal scanned, so GetRealmVmsHistoryTypes finds
            // an entry for each realm.
            foreach (var realmId in realmIds)
            {
                // Selects the realm again, because the repository still has the last scanned realm
                // selected.
                repo.SelectRealm(realmId, FileMode.Open);

                Log(operationName, "performing retention on realm: " + realmId);
                //To pass in DedupServiceID
                var dedupService = ProviderFactory.DedupProvider.CreateDedupService(DedupServiceDetails, true, Job.ID,
                    Job.DedupServiceAuthenticationToken, realmId, ConfigurationProvider, Logger);
                var verProvider = ProviderFactory.GetDataVerificationProvider(dedupService, ConfigurationProvider,
                    TemporaryFolderProvider.FolderPath, Logger);
                // Throws if this realm was not recorded during the scan.
                var realmVmsHistoryType = GetRealmVmsHistoryTypes(realmId);
                // Declared outside the try so the finally block can release it only if creation
                // succeeded.
                IKillListService killListService = null;
                try
                {
                    // A kill-list service is created per realm and returned to the same factory in
                    // the finally block below.
                    killListService = killListServiceFactory.CreateKillListService(DedupServiceDetails.Id,
                        DedupServiceDetails.Address, DedupServiceDetails.Port, Job.ID,
                        Job.DedupServiceAuthenticationToken, realmId, ConfigurationProvider, Logger);

                    // The provider gets the shared cutoffs, this realm's dedup, kill-list and
                    // verification services, and this realm's per-VM history types.
                    var retentionProvider = new RetentionProviderV7(cutoffDates, dedupService, killListService,
                        ProviderFactory.BackupPathProviderV7, repo, Job, entityHistoryManagerFactory,
                        realmVmsHistoryType, TemporaryFolderProvider.FolderPath, Logger, verificationProvider: verProvider);
                    try
                    {
                        ProgressObject.CurrentSubOperationCode = "RUNNING";
                        SetProgressObject(ProgressObject);
                        // retentionFlag and ArchivedClusterVmIdentifiers are passed by ref, so the
                        // provider's changes carry over from realm to realm. The reclaimed space
                        // is summed.
                        realmSpaceReclaimed += retentionProvider.PerformRetention(RetentionV7Parameters.RetentionType, ref ArchivedClusterVmIdentifiers, ref retentionFlag);
                        this.StorageBillingVmDetailsList.AddRange(retentionProvider.GetTotalProtectedVmDataSizeList());
                    }
                    finally
                    {
                        // Disposes the provider even when retention throws. The affected VMs are
                        // then recorded for this realm in either case.
                        retentionProvider.Dispose();
                        // Uses the path of the realm still selected on the repository.
                        // SetAffectedVMs does not throw, so it cannot hide an exception from the
                        // retention call.
                        SetAffectedVMs(verProvider, realmId, repo.SelectedRealmPathProvider.RealmBasePath);
                    }
                }
                finally
                {
                    // Releases the kill-list service only if creation succeeded.
                    if (killListService != null)
                    {
                        killListServiceFactory.Release(killListService);
                    }
                }
            }

            return realmSpaceReclaimed;
        }

        /// <summary>
        /// Returns the per-VM history types recorded for a realm during the scan. Throws
        /// InvalidOperationException when the realm was never scanned, rather than running
        /// retention without them.
        /// </summary>
        private Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> GetRealmVmsHistoryTypes(Guid realmGuid)
        {
            if(this.allBackupVersions.TryGetValue(realmGuid, out Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> realmVms))
            {
                Log(MethodInfo.GetCurrentMethod().Name, $"Found {realmVms.Count} history types for {realmGuid})");
                return realmVms;
            }

            Log(MethodInfo.GetCurrentMethod().Name, $"Did not find history types for {realmGuid}");
            throw new InvalidOperationException($"No history types for realm {realmGuid}");
        }

        /// <summary>
        /// Runs S3 retention over the realms listed by InitializeS3. Each realm gets a new
        /// consistent-service session, its own dedup service and a realm-scoped S3Api, and the
        /// reclaimed space is summed.
        /// </summary>
        private long PerformS3Retention()
        {
            var realmSpaceReclaimed = (long)0;
            var retentionFlag = false;
            foreach (var realm in s3Realms)
            {
                // Declared outside the try so the finally block can dispose it only if it was
                // constructed.
                S3RetentionProvider retentionProvider = null;
                try
                {
                    // InitializeS3 closed its sessions after each realm, so a new one is opened
                    // here.
                    InitializeConsitentService();
                    var realmId = realm.RealmDetails.RealmId;
                    // The realm must be set before the S3Api and the provider use the service.
                    consistentService.SetRealm(realmId);
                    //To pass in DedupServiceID
                    var dedupService = ProviderFactory.DedupProvider.CreateDedupService(DedupServiceDetails, true, Job.ID,
                        Job.DedupServiceAuthenticationToken, realmId, ConfigurationProvider, Logger);
                    var api = new S3Api(s3Client, consistentService, Logger,
                        s3RootPathProvider.GetRealmPathProvider(DedupServiceDetails.Id, realmId),
                        TemporaryFolderProvider.FolderPath, configurationProvider: ConfigurationProvider);
                    // SetRunningStatus is passed in so the provider can show when it is waiting.
                    retentionProvider = new S3RetentionProvider(cutoffDates, dedupService, Job,
                        entityHistoryManagerFactory, (S3BackupLocation)RestoreFromBackupLocation,
                        realm.RealmDetails, api, consistentService,
                        TemporaryFolderProvider.FolderPath, ConfigurationProvider, SetRunningStatus, Logger);
                    ProgressObject.CurrentSubOperationCode = "RUNNING";
                    SetProgressObject(ProgressObject);
                    // As in local retention, archived identifiers and the retention flag are
                    // shared across realms by ref.
                    realmSpaceReclaimed += retentionProvider.PerformRetention(RetentionV7Parameters.RetentionType, ref ArchivedClusterVmIdentifiers, ref retentionFlag);
                    this.StorageBillingVmDetailsList.AddRange(retentionProvider.GetTotalProtectedVmDataSizeList());
                }
                finally
                {
                    // Disposes the provider if it was built. The session is then closed so the
                    // next realm starts with a new one.
                    retentionProvider?.Dispose();
                    // Also runs when the realm fails partway. LocalRetention's later call then
                    // finds nothing open.
                    ShutdownAndCloseS3ConsistentService();
                }
            }

            return realmSpaceReclaimed;
        }

        /// <summary>
        /// Runs cloud retention over the realms listed by InitializeCloud, with one dedup service
        /// and one provider per realm, and sums the reclaimed space.
        /// </summary>
        private long PerformCloudRetention()
        {
            var realmSpaceReclaimed = (long)0;
            // isRetentionAll is true when no cutoff overrides were given, which means a run driven
            // only by policies.
            var isRetentionAll = RetentionV7Parameters.CutoffOverrides.Length == 0;
            var retentionFlag = false;
            foreach (var realm in cloudRealms)
            {
                // to pass in DedupServiceID
                var dedupService = ProviderFactory.DedupProvider.CreateDedupService(DedupServiceDetails, true, Job.ID, Job.DedupServiceAuthenticationToken, realm.RealmId, ConfigurationProvider, Logger);
                // Safe to cast because Initialize chose the Cloud type only for a
                // CloudBackupLocation.
                var cloudBackupLocation = (CloudBackupLocation)RestoreFromBackupLocation;
                // The provider is built outside the try, so if its constructor throws there is
                // nothing to dispose.
                var retentionProvider = new CloudRetentionProvider(cutoffDates, dedupService, Job,
                    entityHistoryManagerFactory, cloudBackupLocation,
                    new CloudAccountDetails
                    {
                        ConnectionString = cloudBackupLocation.Credential.Password
                    },
                     realm.RealmSelector, cloudStorage, TemporaryFolderProvider.FolderPath,
                    isRetentionAll, ConfigurationProvider, SetRunningStatus, Logger);
                // Progress switches to RUNNING before each realm's retention starts.
                try
                {
                    ProgressObject.CurrentSubOperationCode = "RUNNING";
                    SetProgressObject(ProgressObject);
                    // The retention flag and archived identifiers are shared across realms by ref,
                    // as in the other backends.
                    realmSpaceReclaimed += retentionProvider.PerformRetention(RetentionV7Parameters.RetentionType, ref ArchivedClusterVmIdentifiers, ref retentionFlag);
                    this.StorageBillingVmDetailsList.AddRange(retentionProvider.GetTotalProtectedVmDataSizeList());
                }
                finally
                {
                    // Disposes each realm's provider before moving to the next realm.
                    retentionProvider.Dispose();
                }
            }

            return realmSpaceReclaimed;
        }

        /// <summary>
        /// Non-server workflow. It sets the progress to preparing, runs Initialize, then dispatches
        /// on the returned type and logs the total reclaimed space. Exceptions propagate. The
        /// successful flag decides only which outcome is logged.
        /// </summary>
        private void LocalRetention()
        {
            var operationName = MethodBase.GetCurrentMethod().Name;
            // Set to true only on the two normal exits, the early "nothing to do" return and the
            // end of the dispatch.
            var successful = false;

            try
            {
                //need to grab this list on all affected realms / vms.  Doesn't need to be threadsafe
                Log(operationName, "Starting to process file list...");

                // A marquee with zero total is shown while Initialize scans the location, because
                // the amount of work is not yet known.
                ProgressObject.CurrentOperationCode = "RETAIN";
                ProgressObject.CurrentSubOperationCode = "PREPARING";
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);
                long realmSpaceReclaimed;

                // Must run before the switch, because it sets the realm lists, repository and
                // cutoffs the Perform methods use.
                var retentionType = Initialize();
                // A null value here comes only from the missing-realm-database case in
                // InitializeLocal.
                if (cutoffDates == null)
                {
                    // we just quit for inconsistent local backup location and need not to do anything
                    successful = true;
                    return;
                }

                // Only Initialize can set the type, so each backend's state is the one it
                // prepared.
                switch (retentionType)
                {
                    case RetentionType.Local:
                        realmSpaceReclaimed = PerformLocalRetention();
                        break;
                    case RetentionType.Cloud:
                        realmSpaceReclaimed = PerformCloudRetention();
                        break;
                    case RetentionType.S3:
                        realmSpaceReclaimed = PerformS3Retention();
                        break;
                    default:
                        // Reached only if the enum gets a value with no branch here.
                        throw new Exception("invalid retention type");
                }

                Log(operationName, "All realms complete. Total space reclaimed in raw data files: " + realmSpaceReclaimed.ToString(CultureInfo.InvariantCulture));
                successful = true;
            }
            finally
            {
                // Runs after success, the early return or an exception, so S3 resources are always
                // released.
                if (!successful)
                {
                    Log(operationName, "Retention Failure");
                }
                else
                {
                    Log(operationName, "Retention Success");
                }

                //dispose s3
                if (s3ClientFactory != null && s3Client != null)
                {
                    // The client is returned to the factory that made it and cleared.
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Releasing S3Client");
                    s3ClientFactory.Release(s3Client);
                    s3Client = null;
                }
                // Closes any consistent-service session still open, for example after a failure
                // outside the per-realm finally blocks. Otherwise nothing happens.
                ShutdownAndCloseS3ConsistentService();
            }
        }

        /// <summary>
        /// Records the VMs the verification provider reports as affected in this realm into
        /// dataVerificationResults. Any failure, including a null provider, is only logged as a
        /// warning. This matters because PerformLocalRetention calls it from a finally block.
        /// </summary>
        private void SetAffectedVMs(IDataVerificationProvider verProvider, Guid realmId, string selectedRealmPath)
        {
            var operationName = MethodBase.GetCurrentMethod().Name;
            try
            {
                // A null provider is reported through the same warning path as every other
                // failure.
                if (verProvider == null)
                {
                    throw new ArgumentNullException(nameof(verProvider));
                }

                // The affected VMs are looked up by the selected realm's base path.
                var affectedVMs = verProvider.GetAffectedVms(selectedRealmPath);

                if (affectedVMs == null || affectedVMs.Count == 0)
                {
                    Log(operationName, $"Realm: {realmId} has no affected VMs ");
                }
                else
                {
                    Log(operationName, $"Realm: {realmId} has {affectedVMs.Count} affected VMs ");
                }
                // Stores one result per realm, keyed by the realm id as a string.
                var dataVerificationRealmResult = new DataVerificationRealmResult(realmId.ToString(), affectedVMs.ToList());
                this.dataVerificationResults.AffectedRealms.Add(dataVerificationRealmResult);
            }
            catch (Exception ex)
            {
                // Swallowed so that collecting verification results never fails the retention job.
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Unable to set affected VMs for realm {realmId}: ", ex);
            }
        }

        /// <summary>
        /// Tests the cloud connection and turns failures into coded exceptions. A provider with no
        /// connection test gets a separate code without an inner exception. Every other failure
        /// keeps the original as the inner exception.
        /// </summary>
        private void CheckBackupLocationIsAvailable(CloudAccountDetails cloudAccountDetails)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if azure connection is available.");

            try
            {
                cloudStorage.TestConnection(cloudAccountDetails);
            }
            catch (NotImplementedException ex)
            {
                // A NotImplementedException is treated as a failure, not skipped.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud connection test not implemented: ", ex);
                throw new Exception("ALTERR_RETENTIONCONTROLLER_005");
            }
            catch (Exception ex)
            {
                // Other failures are logged, then rethrown as a coded exception that wraps the
                // original.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud connection test failed: ", ex);

                throw new Exception("ALTERR_RETENTIONCONTROLLER_006", ex);
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud connection test is success");
        }

        /// <summary>
        /// Tests the S3 connection. Any failure becomes the same coded exception used for a failed
        /// cloud test, with the original as the inner exception.
        /// </summary>
        private void CheckS3BackupLocationIsAvailable()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if S3 connection is available.");

            try
            {
                // Uses the client that InitializeS3 just obtained.
                s3Client.TestConnection();
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown as a coded exception that wraps the
                // original.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "S3 connection test failed: ", ex);

                throw new Exception("ALTERR_RETENTIONCONTROLLER_006", ex);
            }
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "S3 connection test is success");
        }

        /// <summary>
        /// Runs retention on a remote server through a control session. It starts a session, checks
        /// that protocol versions match, starts the job, polls progress, ends the job to collect
        /// results, and ends the session. Initialize is never called on this path, so policies and
        /// overrides are sent exactly as received.
        /// </summary>
        private void RemoteRetention()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Initialising Remote Secondary Target Provider");
            // inputs
            var serverBackupLocation = (ServerBackupLocation)(this.RetentionV7Parameters.RestoreFromLocation);

            //Start a session
            var jobDetails = new JobDetails()
            {
                Id = Job.ID,
                JobType = Job.JobType,
                VmName = Job.VmName,
                VmSystemId = Job.VirtualMachineSystemId,
                ClusterId = Job.ClusterId,
                HostId = Job.HostId,
                HostType = Job.HostType,
                HostName = Job.HostName,
                HostLabel = Job.HostLabel,
                DedupServiceAuthenticationToken = Job.DedupServiceAuthenticationToken,
                SecondaryTargetParameters = new SecondaryTargetRetentionParameters()
                {
                    CutoffOverrides = RetentionV7Parameters.CutoffOverrides,
                    RetentionPolicies = RetentionV7Parameters.RetentionPolicies,
                    RetentionType = RetentionV7Parameters.RetentionType
                }
            };

            // Control session credentials come from the server location's credential.
            var sessionDetails = new SessionDetails(SessionType.Control, serverBackupLocation.Credential.Username, serverBackupLocation.Credential.Password);

            // Connection details for the control API at the server address and control port. The
            // JWT is added after the session starts.
            var controlConnectionDetails = new ControlConnectionDetails()
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerPort = serverBackupLocation.ControlPort,

                UserName = serverBackupLocation.Credential.Username,
                Password = serverBackupLocation.Credential.Password,

                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Preparing to connect to server");

            // One proxy is used for every call in this method, including the final EndSession.
            var proxy = new Proxy(ProviderFactory.ProfileFolderProvider, this.Logger);
            //1. Start Session:
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting session...");

            // Opens the control session. Any error response throws at the next line.
            var session = proxy.Sessions.StartSession(controlConnectionDetails, sessionDetails);

            // Converts an error response into an exception before the session is used.
            session.ThrowIfError(this.Logger);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Session started");

            // verify version compatibility
            if (!session.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
            {
                // Client and server protocol versions are compared case-insensitively. A mismatch
                // throws a coded message carrying both versions, joined by "|^|".
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Client protocol version is " + ControlConnectionDetails.ProtocolVersion + " which does not match with server version " + session.ProtocolVersion);
                // The code and the two versions are joined with "|^|" so they can be read back out
                // of the message.
                throw new Exception("ALTERR_RETENTIONCONTROLLER_004" + "|^|" + ControlConnectionDetails.ProtocolVersion + "|^|" + session.ProtocolVersion);
            }

            // Every later call, including EndSession in the outer finally block, needs this id.
            var sessionId = session.SessionId;

            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Session ID = " + sessionId);

                // Later job and instruction calls authenticate with the JWT returned by the
                // session.
                controlConnectionDetails.SetAuthentictedDetails(session.Jwt);

                //2. Start Retention job (on Server)
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting job...");

                // Starts the retention job on the server, sending the job details and retention
                // parameters built above.
                var serverStartJobResponse = proxy.JobsProxy.StartJob(controlConnectionDetails, jobDetails, sessionId, true);

                serverStartJobResponse.ThrowIfError(this.Logger);

                // Another exclusive operation already running on the server fails the job. This is
                // thrown before the polling block, so EndJob is not sent and only the session is
                // ended.
                if (serverStartJobResponse.ExclusiveOperationRunning)
                {
                    Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Server retention already running. Fail remote retention");

                    // The coded exception reaches the outer finally block, which only ends the
                    // session.
                    throw new Exception("ALTERR_RETENTIONCONTROLLER_001");
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Job started");

                //We should monitor the execution every now and then and update the progress bar
                var progressFailCounter = 0;
                // The finally block below ends the job no matter how polling stops.
                try
                {
                    // Loops until the server reports completion or three progress requests have
                    // failed.
                    while (true)
                    {
                        try
                        {
                            // Asks the server for its retention state. The reply is JSON in
                            // InstructionResponseJsonPayload.
                            var instructionResponse = proxy.JobsProxy.SendInstruction(
                                controlConnectionDetails,
                                new Instruction(InstructionType.GetBackupProgress, null),
                                sessionId, false);

                            instructionResponse.ThrowIfError(this.Logger);

                            // Any error while deserializing counts as a failed attempt in the
                            // catch block below.
                            var remoteSecondaryRetentionController = this.jsonSerializer.Deserialize<RemoteSecondaryRetentionStateReturn>(instructionResponse.InstructionResponseJsonPayload);

                            // While the job runs, the server's progress object, when present,
                            // replaces the local one, and the next poll comes 10 seconds later.
                            if (!remoteSecondaryRetentionController.Completed)
                            {
                                if (remoteSecondaryRetentionController.Progress != null)
                                {
                                    SetProgressObject(remoteSecondaryRetentionController.Progress);
                                }

                                // Waits 10 seconds before the next progress poll.
                                Thread.Sleep(10000);
                            }
                            else
                            {
                                Log(MethodInfo.GetCurrentMethod().Name, "Remote retention completed");
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The counter is never reset, so it counts all failures, not
                            // consecutive ones. Example: failures on polls 2, 5 and 9 stop polling
                            // after poll 9.
                            this.Log(MethodInfo.GetCurrentMethod().Name, $"Could not retrieve progress - Attempt {++progressFailCounter}", ex);

                            // After three failures the loop stops, but EndJob is still sent in the
                            // finally block.
                            if (progressFailCounter >= 3)
                            {
                                this.Log(MethodInfo.GetCurrentMethod().Name, "Max failed progress attempts reached");
                                break;
                            }

                            // Waits 30 seconds after a failure before retrying.
                            Thread.Sleep(30000);
                        }
                    }
                }
                finally
                {
                    //3. End  Job (Get the results)
                    BaseOperationResult serverBaseOperationResult = null;
                    // Result handling depends on whether a result object was received. Without
                    // one, the run ends with a warning. With one, any error fails the job.
                    try
                    {
                        // Ends the job and gets its result.
                        var serverJobResultResponse = proxy.JobsProxy.EndJob(controlConnectionDetails, sessionId, false);

                        serverJobResultResponse.ThrowIfError(this.Logger);

                        serverBaseOperationResult = serverJobResultResponse.Result;
                        // A null result is turned into an exception so the catch block below
                        // treats it as "no result".
                        if (serverBaseOperationResult != null)
                        {
                            // A result other than success throws. Because the result is not null,
                            // the catch block rethrows and the job fails.
                            if (serverBaseOperationResult.JobResult != Contracts.Data.Controllers.BaseResult.OperationSucceeded)
                            {
                                Log(MethodInfo.GetCurrentMethod().Name, "EndJob instruction could not be sent to server");

                                throw new Exception("ALTERR_RETENTIONCONTROLLER_002");
                            }
                            else
                            {
                                // On success the server's archived VM identifiers and billing
                                // details replace the local lists. This assumes the result is a
                                // RetentionOperationResult.
                                this.ArchivedClusterVmIdentifiers = ((RetentionOperationResult)serverBaseOperationResult).ArchivedClusterVmIdentifiers;
                                this.StorageBillingVmDetailsList = ((RetentionOperationResult)serverBaseOperationResult).StorageBillingVmDetailsList;
                            }
                        }
                        else
                        {
                            // A null result ends up as a warning in the catch block below, not a
                            // failure.
                            Log(MethodInfo.GetCurrentMethod().Name, "Server Operation Result is NULL");
                            throw new NullReferenceException(nameof(serverBaseOperationResult));
                        }
                    }
                    catch(Exception ex)
                    {
                        // Without a result, whether from a failed call, an error response or a
                        // null result, the run gets a warning icon and a coded warning message but
                        // does not fail.
                        if (serverBaseOperationResult == null)
                        {
                            Log(MethodInfo.GetCurrentMethod().Name, "EndJob instruction could not be sent to server", ex);

                            // Marks the job with a warning icon. The coded message added next
                            // explains it.
                            WarningIcon = true;
                            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RETENTIONCONTROLLER_003"), Job.ID, ErrorMessageOperationType.Retention, ErrorMessageSeverity.Warning, false), false);
                        }
                        else
                        {
                            Log(MethodInfo.GetCurrentMethod().Name, "Error encountered on the server - Fail operation.", ex);
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // Always tries to end the session, even after a failure.
                try
                {
                    //4. End Session
                    proxy.Sessions.EndSession(controlConnectionDetails, sessionId).ThrowIfError(this.Logger);
                }
                catch (Exception ex)
                {
                    // A failure to end the session is only logged, so it cannot replace the
                    // outcome of the job.
                    Log(MethodInfo.GetCurrentMethod().Name, "Session could not be closed", ex);
                }
            }
        }
    }
}
