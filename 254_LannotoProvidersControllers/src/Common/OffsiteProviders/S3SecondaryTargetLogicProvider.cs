/*
 * Runs a backup to an S3-backed deduplication target as a secondary copy of an existing backup.
 * The first StartBackup call checks the reset reason and the connection, then selects the realm,
 * starts a keepalive timer and derives the session lock key. Every StartBackup call then takes a
 * write session lock, builds the S3Api over a local temp folder, checks the VM's stored files,
 * downloads the backup-data database and registers UploadBackupDataToS3 as the upload callback.
 * backupDataChecksum carries the checksum from that download into each later upload. EndBackup
 * stops the timer, lets the base class finish with the same upload callback and always releases
 * the session lock.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Contracts.Deduplication.Stores;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.S3.Contracts;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
    /// <summary>
    /// Adds S3 locking, realm selection, health checks and backup-data transfer to the base
    /// secondary-target workflow.
    /// </summary>
    public class S3SecondaryTargetLogicProvider : SecondaryTargetLogicProvider
    {
        private const string TypeName = "S3SecondaryTargetLogicProvider";

        private readonly Lannoto.Contracts.Data.BackupData.BackupHistory sourceBackupHistoryEntry;
        private readonly IS3Client client;
        private readonly IConsistentService consistentService;
        /// <summary>
        /// Called from the heartbeat timer thread when a keepalive call to the consistent service
        /// throws.
        /// </summary>
        private readonly Action<System.Exception> abort;
        private readonly Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier vmIdentifier;
        /// <summary>
        /// Assigned in SelectRealm and null until then, so InitializeSessionKeys must run after
        /// realm selection.
        /// </summary>
        private S3RealmPathProvider pathProvider;

        private bool initialized;
        private string sessionLockKey;
        private LockResult sessionLock;
        private S3Api api;
        /// <summary>
        /// Null before the first start and again after EndBackup; StartBackup recreates the timer
        /// when it finds it null on an initialised instance.
        /// </summary>
        private System.Timers.Timer heartbeat;
        /// <summary>
        /// Holds the checksum returned by the last download or upload of the backup-data file, and
        /// is handed back to LockAndPutFile on the next upload.
        /// </summary>
        private byte[] backupDataChecksum;
        private readonly string s3TempFolder;

        public S3SecondaryTargetLogicProvider(Lannoto.Contracts.Data.Config.BackupLocation targetBackupLocation, Job job,
            Lannoto.Contracts.Data.BackupData.BackupHistory sourceBackupHistoryEntry, Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RealmSelector partialTargetRealmSelector,
            Lannoto.Contracts.Data.Config.ResetFlag resetFlag, System.Collections.Generic.List<Lannoto.Contracts.Data.Config.ResetFlag> resetFlags, Lannoto.Contracts.Data.Config.DedupService dedupServiceDetails, bool isRemote,
            string temporaryFolderPath, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider,
            IBackupPathProviderV7 backupPathProviderV7, IBackupLocationPoolManager backupLocationPoolManager,
            IDriveProvider driveProvider, Lannoto.Contracts.Data.Config.BackupLocationPool backupLocationPool,
            IEntityHistoryManagerFactory entityHistoryManagerFactory, IDisposableTemporaryFolderProvider temporaryFolderProvider,
            ILogProvider logger, IS3Client client, IConsistentService consistentService, Action<System.Exception> abort)
            : base(targetBackupLocation, job, partialTargetRealmSelector, resetFlag, resetFlags, dedupServiceDetails, isRemote, temporaryFolderPath,
                dedupProvider, profileFolderProvider, backupPathProviderV7, backupLocationPoolManager,
                driveProvider, backupLocationPool, entityHistoryManagerFactory, logger)
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Constructing S3SecondaryTargetLogicProvider");

            this.sourceBackupHistoryEntry = sourceBackupHistoryEntry;
            this.client = client;
            this.consistentService = consistentService;
            this.abort = abort;
            // Built from the job's customer, cluster and VM ids; it is the payload of every
            // BackupData record and the key for VM-level S3 calls.
            this.vmIdentifier = new Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier(job.CustomerId, job.ClusterId, job.VirtualMachineSystemId);
            // All local copies of S3 files go in an "S3" subfolder of the disposable temp folder,
            // which later becomes VmBackupFolder.
            s3TempFolder = Paths.Combine(temporaryFolderProvider.FolderPath, "S3");
            FolderOp.Create(s3TempFolder);
        }

        public override void StartBackup()
        {
            var thisMethod = MethodBase.GetCurrentMethod();
            logger.Trace(this, thisMethod, "Starting Backup");

            // One-time setup whose order matters: the reset reason is checked before any network
            // call, and SelectRealm must set RealmId and pathProvider before the session keys are
            // derived.
            if (!initialized)
            {
                logger.Trace(this, thisMethod, "Initializing");
                Initialise();
                CheckResetReason();

                logger.Trace(this, thisMethod, "Starting S3 Backup Location Test");
                client.TestConnection();
                logger.Trace(this, thisMethod, "S3 Backup Location Test Success");

                InitialiseDedupServiceDetails();
                StartConsistentServiceHeartbeat();
                SelectRealm();
                PrepareEntityHistoryManager(sourceBackupHistoryEntry);
                InitializeSessionKeys();

                initialized = true;
            }
            else if (heartbeat == null)
            {
                StartConsistentServiceHeartbeat();
            }

            // Write lock on the per-VM session key with the short file-lock timeout; EndBackup
            // releases it in its finally block.
            sessionLock = consistentService.AcquireLock(LockMode.Write, sessionLockKey, dedupConfigProvider.DedupFileLockShortTimeout);


            if (!sessionLock.Success)
            {
                logger.Trace(this, thisMethod, "Session lock acquisition failed");
                throw new S3Exception(S3Exception.Codes.OperationLockAcquisitionFailed);
            }

            logger.Trace(this, thisMethod, "Session Lock acquired");

            this.BackupDescriptor = new Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.BackupDescriptor(targetBackupLocation, this.RealmId, entityHistoryManager.VersionTimestamp,
                job.CustomerId, job.ClusterId, job.VirtualMachineSystemId, this.TargetWorkingDirectory, null, logger,
                JobOperationType.Backup)
            {
                CdpBackupType = Lannoto.Contracts.Data.Cdp.CdpBackupType.Block
            };

            // Points the base class's VM backup folder at the local S3 temp folder, so the
            // backup-data database is read and written there.
            this.VmBackupFolder = s3TempFolder;

            this.api = new S3Api(this.client, this.consistentService, this.logger, this.pathProvider, VmBackupFolder, dedupConfigProvider);

            var vmFile = new Record(Categories.BackupData, new EntityPayload(this.vmIdentifier));

            // A VM with no tracked backup data may go ahead only on a first backup or when reset
            // permission was granted; otherwise a ResetException carrying a VM-file-missing detail
            // is thrown.
            if (!api.IsTracked(vmFile, dedupConfigProvider.DedupRealmDbLockTimeout))
            {
                if (!FirstBackupOrPermissionGranted)
                {
                    logger.Trace(this, thisMethod, "Backup data doesn't exist and we cannot create.");
                    throw new ResetException(null, ResetCorruptionDetail.CreateVmFileMissingDetail(RealmId, vmIdentifier.ClusterId, vmIdentifier.CustomerId, vmIdentifier.VmId));
                }
            }

            logger.Trace(this, thisMethod, "S3 Api initialized.");

            // CheckResetReason has already rejected every reason except the CDP S3 VM-file-missing
            // one, so this reset only runs for that case.
            if (this.ResetPermissionGranted && OperationParameters.ResetCorruptionDetail != null)
            {
                logger.Trace(this, thisMethod, "Resetting VM");
                ResetVirtualMachine();
            }

            api.UploadVirtualMachineDetails(vmIdentifier, job.VmName);

            logger.Trace(this, thisMethod, "Performing Health checks");
            PerformHealthChecks();

            logger.Trace(this, thisMethod, "Fetching Backup data");
            FetchBackupData();

            StartDedupService();

            PrepareBackupData();

            GetPreviousHistoryEntry();

            // Hands UploadBackupDataToS3 to the base in-progress entry as the routine that pushes
            // the local backup-data file to S3.
            BuildInProgressEntry(UploadBackupDataToS3);

            CheckEncryptionKeyHash();
        }

        private void StartConsistentServiceHeartbeat()
        {
            var thisMethod = MethodBase.GetCurrentMethod();

            // The configured TimeSpan is turned into milliseconds because Timer.Interval is in
            // milliseconds, so a 30-second setting becomes 30000.
            var keepaliveInterval = dedupConfigProvider.S3ConsistentServiceKeepaliveInterval.TotalMilliseconds;

            logger.Trace(this, thisMethod, string.Format("Starting consistent service heartbeat timer, interval: {0}ms", keepaliveInterval));

            heartbeat = new System.Timers.Timer
            {
                Interval = keepaliveInterval
            };

            // Elapsed fires on a thread-pool thread and repeats, because AutoReset keeps its
            // default of true.
            heartbeat.Elapsed += HeartbeatTimerElapsed;

            heartbeat.Start();

            logger.Trace(this, thisMethod, "Consistent Service heartbeat started");
        }

        private void SelectRealm()
        {
            var realmSelectionProvider = new S3RealmSelectionProvider(client, consistentService, logger);

            // Builds the realm selector from the dedup service id and the configured compression,
            // taking encryption, key check value and partition from the partial selector.
            this.TargetRealmSelector = new Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RealmSelector
            {
                DedupServiceId = dedupServiceDetails.Id,
                Compression = dedupConfigProvider.CompressionAlgorithm,
                EncryptionAlgo = partialTargetRealmSelector.EncryptionAlgo,
                KeyCheckValue = partialTargetRealmSelector.KeyCheckValue,
                EncodedPartition = partialTargetRealmSelector.EncodedPartition
            };

            // The dedup set is fixed at 0 for every S3 realm selection.
            this.TargetRealmSelector.DedupSet = 0L;

            try
            {
                this.RealmId = realmSelectionProvider.SelectRealm(this.TargetRealmSelector,
                    FirstBackupOrPermissionGranted, dedupConfigProvider.DedupRealmDbLockTimeout);
            }
            catch (S3Exception e) when (e.ErrorCode == S3Exception.Codes.Timeout)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot create realm will throw reset exception", e);
                throw new ResetException(null, ResetCorruptionDetail.CreateVmFileMissingDetail(RealmId, vmIdentifier.ClusterId, vmIdentifier.CustomerId, vmIdentifier.VmId));
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), $"RealmId: {this.RealmId}");
            // Scopes later consistent-service calls to the selected realm.
            consistentService.SetRealm(this.RealmId);

            var serviceRootPathProvider = new S3RootPathProvider();
            // The realm path provider depends on both the dedup service id and the realm id, so it
            // can only be built after selection.
            this.pathProvider = serviceRootPathProvider.GetRealmPathProvider(dedupServiceDetails.Id, this.RealmId);
        }

        public override void EndBackup(BaseOperationResult returnResult,
            Lannoto.Contracts.Data.Messages.ErrorMessage mainErrorMessage = null, Action uploadDb = null)
        {
            try
            {
                // The heartbeat is stopped before the base end logic so that no keepalive or abort
                // fires during teardown; it is set to null so that a later StartBackup restarts
                // it.
                heartbeat?.Stop();
                heartbeat?.Dispose();
                heartbeat = null;

                // The caller's uploadDb argument is not passed on; UploadBackupDataToS3 is passed
                // in its place.
                base.EndBackup(returnResult, mainErrorMessage, UploadBackupDataToS3);
            }
            finally
            {
                // Runs even when the base EndBackup throws, so the session lock key is released in
                // every case.
                consistentService.ReleaseLock(sessionLockKey);
            }
        }

        /// <summary>
        /// Returns null until a StartBackup call has reached the S3Api construction.
        /// </summary>
        public S3Api Api()
        {
            return api;
        }

        private void FetchBackupData()
        {
            var vmFile = new Record(Categories.BackupData, new EntityPayload(this.vmIdentifier));

            // Uses the short lock timeout, while StartBackup's earlier tracking check uses the
            // realm DB lock timeout; if nothing is tracked, no file is downloaded and
            // backupDataChecksum keeps its previous value.
            if (api.IsTracked(vmFile, dedupConfigProvider.DedupFileLockShortTimeout))
            {
                var targetPath = Paths.Combine(VmBackupFolder, backupPathProviderV7.BackupDataDbFileName);
                using (var sessionDbStream = new CompatibleFileStream(targetPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, logger))
                {
                    // The checksum of the downloaded copy is kept for the next LockAndPutFile
                    // call.
                    backupDataChecksum = api.LockAndFetchFile(vmFile, sessionDbStream, dedupConfigProvider.DedupFileLockShortTimeout);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "BackupData downloaded to " + targetPath);
                }
            }
        }

        private void UploadBackupDataToS3()
        {
            var backupDataFile = Paths.Combine(VmBackupFolder, backupPathProviderV7.BackupDataDbFileName);
            // When no local file exists, the upload is skipped with a warning and
            // backupDataChecksum is left unchanged.
            if (FileOp.Exists(backupDataFile))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "BackupData Exists in " + backupDataFile + ". Uploading");
                using (var backupDataStream = new CompatibleFileStream(backupDataFile, FileMode.Open, FileAccess.Read,
                           FileShare.None, logger))
                {
                    var vmFile = new Record(Categories.BackupData, new EntityPayload(this.vmIdentifier));

                    // The previous checksum goes in and the returned one replaces it, so repeated
                    // uploads in one session each use the latest value.
                    backupDataChecksum = api.LockAndPutFile(vmFile, backupDataStream, dedupConfigProvider.DedupFileLockShortTimeout, backupDataChecksum);

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Finished uploading BackupData");
                }
            }
            else
            {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "BackupData does not exist in " + backupDataFile + ". skipping upload.");
            }
        }

        private void PerformHealthChecks()
        {
            var thisMethod = MethodBase.GetCurrentMethod();

            // Checks every stored record of the VM; the outcome of a missing file depends on its
            // category.
            var allVmFiles = api.GetVmFiles(vmIdentifier);

            foreach (Record record in allVmFiles)
            {
                switch (record.Category)
                {
                    case Categories.BackupData:

                        // A missing BackupData file that cannot be rolled back leads to a
                        // ResetException, so the VM can be rebuilt through the reset path.
                        if (!api.FileExists(record))
                        {
                            if (!this.TryRollback(record)) throw new ResetException(null, ResetCorruptionDetail.CreateVmFileMissingDetail(RealmId, vmIdentifier.ClusterId, vmIdentifier.CustomerId, vmIdentifier.VmId));
                        }

                        break;

                    case Categories.Checksup:

                        // A missing Checksup file that cannot be rolled back fails the health
                        // check outright instead of triggering a reset.
                        if (!api.FileExists(record))
                        {
                            if (!this.TryRollback(record))
                            {
                                logger.Trace(this, thisMethod, $"File does not exist and could not be rolled back: {record}");
                                throw new S3Exception(S3Exception.Codes.HealthCheckFailed);
                            }
                        }

                        break;

                    case Categories.VmConfig:
                    // VmConfig and RealmMetadata files get no rollback attempt, so a missing one
                    // fails at once; any other category is not checked.
                    case Categories.RealmMetadata:

                        if (!api.FileExists(record))
                        {
                            logger.Trace(this, thisMethod, $"File does not exist and could not be rolled back: {record}");
                            throw new S3Exception(S3Exception.Codes.HealthCheckFailed);
                        }

                        break;
                }
            }

            // Runs only after all records have passed, and deletes the VM's multipart uploads
            // before the new backup writes anything.
            api.DeleteMultipartUploads(vmIdentifier);
        }

        private bool TryRollback(Record vmFile)
        {
            // Rolls back only when the stored checksum matches; the out value is discarded and
            // only the success flag is used.
            return api.RollbackFileIfChecksumMatches(vmFile, dedupConfigProvider.DedupFileLockShortTimeout, out string _);
        }

        private void ResetVirtualMachine()
        {
            this.api.ResetVirtualMachine(vmIdentifier);
        }

        private void HeartbeatTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // GetNow serves as the keepalive call; because this runs on the timer thread, a
                // failure reaches the job only through the abort delegate.
                consistentService.GetNow();
            }
            catch (System.Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Consistent Service Heartbeat failed.");
                abort(ex);
            }
        }

        private void InitializeSessionKeys()
        {
            // The lock key comes from the realm path provider, so it is specific to both the realm
            // and the VM.
            this.sessionLockKey = pathProvider.GetVmSessionLock(vmIdentifier);

            logger.Trace(this, MethodBase.GetCurrentMethod(), "Session Key: " + this.sessionLockKey);
        }

        private void CheckResetReason()
        {
            // Without reset permission nothing is checked; with permission and no detail it
            // returns quietly, and any reason other than the CDP S3 VM-file-missing one throws
            // NotSupportedException.
            if (ResetPermissionGranted)
            {
                if (OperationParameters.ResetCorruptionDetail == null)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "No repair details");
                    return;
                }

                if (OperationParameters.ResetCorruptionDetail.Reason != Lannoto.Contracts.Data.Reset.ResetBackupReason.ContinuousDataProtectionRelatedS3VmFileMissing)
                    throw new NotSupportedException("Unsupported reset reason: " + OperationParameters.ResetCorruptionDetail.Reason);
            }
        }
    }
}
