/*
 * Runs the store side of one entity backup, keeping one shared record per distinct block checksum
 * so that each payload is written, checked and tracked once. SetupBackupSession must run first: it
 * settles the working folder, lifespan and previous mapping, creates the mapping or interim
 * database, and builds the blocksEncountered dictionary that the block methods depend on. Callers
 * then bracket each file with StartFileBackup and EndFileBackup and pass its blocks through
 * LookupBlock, WriteBlock and the blacklist, heal and consolidate helpers. Meanwhile
 * HandleCheckpoint and SecondaryTransferredMappingBlock commit work and shrink the dictionary.
 * FinishAllFilesBackup merges, sanity-checks, finalizes the lifespan, tracks blocks to the dedup
 * service and uploads the results, and EndBackupSession or Dispose then release the services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations;
using Lannoto.Store.Contracts.Operations.Backup;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts.Resource;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Backup;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.LifespanRecovery;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.BRR;
using Lannoto.Store.Foundation.Providers.Common.DedupRebuild;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;
using Lannoto.Store.Foundation.Providers.Utils;
using Lannoto.Store.Ground.Providers.OptionSupport;
using Lannoto.Store.Ground.Providers.Utils;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.Tracing;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Utils;
using MoreLinq;
using Constants = Lannoto.Store.Foundation.Providers.Common.Constants;
using OperationDescriptorExtensions = Lannoto.Store.Foundation.Providers.Common.Extensions.OperationDescriptorExtensions;

namespace Lannoto.Store.Ground.Providers
{
    /// <summary>
    /// Parallel callers share two kinds of state. blocksEncountered is locked on the dictionary
    /// itself, and each BlockShared is locked on the record. Counters bumped from lookups and
    /// consolidation use Interlocked.
    /// </summary>
    internal class StoreBackupSession : IStoreBackupSession
    {
        #region Private Fields

        #region Encountered blocks

        /// <summary>
        /// Maps a plaintext checksum to the one BlockShared that every BlockInfo with that content
        /// uses during the session; the first block seen for a checksum owns the record. The field
        /// is null until SetupBackupSession creates it. Entries leave only through the shrink
        /// routines, which aim to keep the count between the two bounds below.
        /// </summary>
        IDictionary<byte[], BlockShared> blocksEncountered;
        /// <summary>
        /// Shrinking starts once the count reaches the upper bound and stops once it has fallen to
        /// the lower bound; AdjustShrinkBounds raises both when a shrink cannot get down that far.
        /// </summary>
        private int blocksEncounteredUpperbound;
        private int blocksEncounteredLowerbound;
        /// <summary>
        /// Earliest UTC time at which SecondaryTransferredMappingBlock looks at the dictionary size
        /// again; SetStage resets it, and so does each such look.
        /// </summary>
        private DateTime nextShrinkTimeSecondary;

        #endregion

        /// <summary>
        /// Runs either a MappingDatabase (WriteDirectToMapping) or an InterimDatabase that is
        /// merged later into the copied previous mapping. StopMappingDbManager sets it to null;
        /// HandleCheckpoint tolerates that through its null-conditional call.
        /// </summary>
        private DbManager<BaseMappingDatabase> mapOrInterimDbManager;
        private readonly ILifespanManager lifespanManager;
        internal readonly ILinkSoloManager linkSoloManager;

        private readonly OperationSessionContext sessionContext;
        internal readonly BackupOperationDescriptor BackupDescriptor;

        /// <summary>
        /// Assigned through PrevMappingDbPath, whose setter also creates prevMappingDbManager for
        /// the same path.
        /// </summary>
        private string _prevMappingDbPath;

        #region Prev mapping

        /// <summary>
        /// Gives access to the previous version's mapping through ThreadInstance for dedup lookups,
        /// healing and lifespan finalization. It is null on a first backup, and
        /// FinishAllFilesBackup and OnDispose reset it to null after releasing it.
        /// </summary>
        private MultithreadedDbManager prevMappingDbManager;

        #endregion

        private readonly IBlockManager blockManager;
        private bool canAddBlockInParallel;
        private readonly IDataVerificationManager dataVerificationManager;

        #region Dedup service client fields

        private bool deduplicationSessionStarted;
        private readonly IDeduplicationService deduplicationService;

        #endregion

        private readonly IOperationService operationService;
        private readonly RealmRebuildLogicProvider realmRebuildLogicProvider;
        private long currentFileId;
        private readonly BackupOperationSummary backupOperationSummary;
        private readonly IBackupOptions backupOptions;
        private readonly ITubeOptions tubeOptions;
        private readonly ISuperParanoidOptions superParanoidOptions;
        private readonly SuperParanoidProvider superParanoidProvider;
        internal readonly ILocalFolderManager localFolderManager;
        internal readonly IStore fileStore;
        private readonly IInlineRetention inlineRetention;
        private readonly IObjectLifetimeProvider objectLifetimeProvider;
        private readonly IFailedBackupRecoveryManager failedBackupRecoveryManager;
        private readonly ILifespanRebuildFromScratch lifespanRebuildFromScratch;
        private readonly IBlockReferenceRecovery blockReferenceRecovery;
        /// <summary>
        /// Stays -1 until SetupBackupSession asks the operation service; LookupBlock treats only
        /// values above zero as a restricted PPF.
        /// </summary>
        internal int restrictedPPFId = -1;

        #region Next Checkpoint

        /// <summary>
        /// A checkpoint runs only after nextCheckpointTime, and then only if the saved size has
        /// passed nextCheckpointThreshold or the dictionary has reached its upper bound. A
        /// threshold of zero means StartFileBackup has not yet set the first one.
        /// </summary>
        private DateTime nextCheckpointTime;
        private ulong nextCheckpointThreshold;
        /// <summary>
        /// Running total of plaintext bytes whose payload WriteBlock actually saved; dedup hits and
        /// blank blocks add nothing.
        /// </summary>
        private ulong totalSavedPlaintextSize;

        #endregion

        #region Sanity Check State

        /// <summary>
        /// Set by any mid-backup CheckAllBlocks. While it is still false, the end-of-backup check
        /// may switch to super-paranoid mode and re-read every block of the new mapping.
        /// </summary>
        private bool sanityCheckPerformedBeforeEndOfBackup;
        /// <summary>
        /// When true, BookTreatment sends every dedup-service hit to a sanity check, not only the
        /// hits the service reports as unchecked.
        /// </summary>
        private bool paranoidCheckSupported;

        #endregion

        #region Timings

        /// <summary>
        /// StartFileBackup restarts the stopwatch, and EndFileBackup restarts it too. EndFileBackup
        /// adds each file's elapsed time to accumulatedDataTransferTime for the end-of-session
        /// statistics.
        /// </summary>
        private readonly Stopwatch dataTransferTime;
        private TimeSpan accumulatedDataTransferTime;
        /// <summary>
        /// Durations of the two FinalizeLifespan steps, reported only by EndBackupSession.
        /// </summary>
        TimeSpan finalizeLifespanRemoveBlocks = TimeSpan.Zero;
        TimeSpan finalizeLifespanInsertBlocks = TimeSpan.Zero;

        #endregion

        #region Session Statistics

        /// <summary>
        /// Statistics only; EndBackupSession logs them and nothing else reads them.
        /// </summary>
        private long dedupToPrevCount;
        private long dedupToDedupService;
        private long blocksInRestrictedRDFFromDedupService;
        private long blocksTrackedToDedupService;
        private long blocksConsolidated;
        private long blocksConsolidationNotRequired;
        private long blocksLoadedFromIncompleteDb;

        #endregion

        #region Session Cache Fields

        /// <summary>
        /// Local file that FinishAllFilesBackup uploads as this version's mapping. It points at the
        /// interim database unless WriteDirectToMapping is set or MergeInterim repoints it for a
        /// Milestone.
        /// </summary>
        private FileSite mappingFileSite;
        /// <summary>
        /// The previous version's source files, largest first, passed to every previous-mapping
        /// checksum lookup.
        /// </summary>
        private IList<SourceFile> sortedPreviousSourceFiles;

        #endregion

        #region Session Cache Properties

        /// <summary>
        /// While the field is null, an assignment stores the path and creates prevMappingDbManager
        /// on it. Assigning the same path again does nothing, and a different path throws, so the
        /// manager and the path cannot diverge. For example, setting "a" and then "a" is a no-op,
        /// but setting "b" after that throws NotSupportedException.
        /// </summary>
        internal string PrevMappingDbPath
        {
            get { return _prevMappingDbPath; }
            set
            {
                if (_prevMappingDbPath == null)
                {
                    _prevMappingDbPath = value;
                    prevMappingDbManager = new MultithreadedDbManager(_prevMappingDbPath);
                }
                else if (value != _prevMappingDbPath)
                {
                    throw new NotSupportedException(
                        $"Prev mapping DB path cannot change from '{_prevMappingDbPath}' to '{value}'");
                }
            }
        }

        /// <summary>
        /// The session context holds a general descriptor; this session needs the entity-session
        /// kind, and the direct cast throws InvalidCastException for any other kind.
        /// </summary>
        internal EntitySessionOperationDescriptor SessionDescriptor => (EntitySessionOperationDescriptor) sessionContext.SessionDescriptor;

        public Guid RealmId => SessionDescriptor.RealmId;

        /// <summary>
        /// The user-abort token from the session context; long steps below pass it on or check it
        /// between stages.
        /// </summary>
        private CancellationToken CancellationToken => sessionContext.UserAbortCancellation;

        #endregion

        #endregion

        #region Ctor

        /// <summary>
        /// Only sessionContext and backupDescriptor are null-checked; the services are stored as
        /// given. The SessionDescriptor check must come after sessionContext is assigned, because
        /// the property reads through it. Databases and the dedup session are opened later in
        /// SetupBackupSession, not here.
        /// </summary>
        public StoreBackupSession(IStore store,
            IBackupOptions backupOptions,
            ITubeOptions tubeOptions,
            ISuperParanoidOptions superParanoidOptions,
            SuperParanoidProvider superParanoidProvider,
            ILocalFolderManager localFolderManager,
            ILifespanManager lifespanManager,
            ILinkSoloManager linkSoloManager,
            IDataVerificationManager dataVerificationManager,
            IOperationService operationService,
            IDeduplicationService deduplicationService,
            IStartFromScratchStatusProvider startFromScratchStatusProvider,
            IObjectLifetimeProvider objectLifetimeProvider,
            IBlockManager blockManager,
            IInlineRetention inlineRetention,
            IFailedBackupRecoveryManager failedBackupRecoveryManager,
            ILifespanRebuildFromScratch lifespanRebuildFromScratch,
            IBlockReferenceRecovery blockReferenceRecovery,
            RealmRebuildLogicProvider realmRebuildLogicProvider,
            OperationSessionContext sessionContext,
            BackupOperationDescriptor backupDescriptor)
        {
            this.sessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
            this.BackupDescriptor = backupDescriptor ?? throw new ArgumentNullException(nameof(backupDescriptor));

            if (SessionDescriptor == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), "SessionDescriptor is null");
            }

            fileStore = store;
            this.operationService = operationService;
            this.deduplicationService = deduplicationService;
            this.backupOptions = backupOptions;
            this.tubeOptions = tubeOptions;
            this.superParanoidOptions = superParanoidOptions;
            this.superParanoidProvider = superParanoidProvider;
            this.localFolderManager = localFolderManager;
            this.lifespanManager = lifespanManager;
            this.linkSoloManager = linkSoloManager;
            this.dataVerificationManager = dataVerificationManager;
            this.objectLifetimeProvider = objectLifetimeProvider;
            this.blockManager = blockManager;
            this.inlineRetention = inlineRetention;
            this.failedBackupRecoveryManager = failedBackupRecoveryManager;
            this.realmRebuildLogicProvider = realmRebuildLogicProvider;
            this.lifespanRebuildFromScratch = lifespanRebuildFromScratch;
            this.blockReferenceRecovery = blockReferenceRecovery;

            this.dataTransferTime = new Stopwatch();
            this.accumulatedDataTransferTime = default;
            backupOperationSummary = new BackupOperationSummary();

            OperationHelpers.TraceAssembly(this);

            if (SessionDescriptor.Location.BackupLocationType.GetMutability() == BackupLocationMutability.Immutable)
            {
                Tracer.Info("Backing up to an immutable location", caller: this);
            }

            Tracer.Info("Session descriptor", SessionDescriptor, this);
            Tracer.Info("Operation descriptor", BackupDescriptor, this);
        }

        #endregion

        #region Backup Session Setup

        /// <summary>
        /// The order matters. The working folder is validated or reset before the lifespan and
        /// previous mapping are loaded into it. Recovery and rebuild steps finish before the new
        /// mapping database is created, and blocksEncountered is created near the end. The repair
        /// paths for the lifespan rebuild and block reference recovery are allowed only in a
        /// Milestone, and a broken working folder only in a first backup or a Milestone; otherwise
        /// a StoreSessionException is thrown.
        /// </summary>
        public void SetupBackupSession()
        {
            // Reset failures while logging are traced fatally with their detail and rethrown;
            // other exceptions pass through unchanged.
            try
            {
                fileStore.LogConfiguration();
                fileStore.LogDataFolderFileList();
                fileStore.LogEntityFolderFileList(SessionDescriptor.Entity);
            }
            catch (ResetException re)
            {
                Tracer.Fatal("Reset detail", re.Detail, re, this);
                throw;
            }

            this.fileStore.TryAddAppendixFile();

            this.CancellationToken.ThrowIfCancellationRequested();

            this.UploadEntityDetailsIfNotExists();

            this.failedBackupRecoveryManager.EnsureRecoveryCanTakePlace();

            this.restrictedPPFId = operationService.GetRestrictedPPFId();

            // The flag is set only after StartSession returns, so ShutdownAlways and OnDispose
            // stop the dedup session only if it actually started.
            this.deduplicationService.StartSession(SessionDescriptor.GetServiceAuthDetails(),
                SessionDescriptor.OperationId);
            this.deduplicationSessionStarted = true;

            localFolderManager.LogEntityFolder("Pre-Compute Local entity folder file list");

            // A working folder out of sync with the backup location is deleted and started empty.
            // Only a first backup or a Milestone may continue after that; otherwise
            // WorkingFolderIntegrityCheckFailed is thrown after the folder has already been reset.
            if (!localFolderManager.CheckInSyncWithBackupLocation())
            {
                localFolderManager.DeleteEntityFolder();
                localFolderManager.StartWorkingFolderOperation();

                if (!BackupDescriptor.IsFirstBackup && BackupDescriptor.CdpBackupType != CdpBackupType.Milestone)
                {
                    Tracer.Fatal("Working folder is corrupted but current CDP backup type is not a Milestone", this);
                    throw new StoreSessionException("WorkingFolderIntegrityCheckFailed");
                }
            }
            else
            {
                localFolderManager.StartWorkingFolderOperation();
            }

            this.CancellationToken.ThrowIfCancellationRequested();

            // A required lifespan rebuild wipes the working folder again and rebuilds the entity's
            // lifespan from scratch, and only a Milestone is allowed to do this.
            var rebuildFromScratchRequired =
                lifespanRebuildFromScratch.RebuildFromScratchRequired(SessionDescriptor.Entity, BackupDescriptor);
            Tracer.Info($"Lifespan rebuild from scratch required: {rebuildFromScratchRequired}", caller: this);
            if (rebuildFromScratchRequired)
            {
                if (BackupDescriptor.CdpBackupType != CdpBackupType.Milestone)
                {
                    throw new StoreSessionException("LifespanRebuildFromScratchRequired");
                }

                localFolderManager.DeleteEntityFolder();
                localFolderManager.StartWorkingFolderOperation();
                lifespanRebuildFromScratch.RebuildFromScratch(SessionDescriptor.Entity);
            }

            // The lifespan is set up after any folder reset above, relative to the previous
            // version time and backup type.
            lifespanManager.SetupLifespan(BackupDescriptor.PreviousBackupVersionTime, BackupDescriptor.CdpBackupType,
                CancellationToken);

            if (!BackupDescriptor.IsFirstBackup)
            {
                // PreviousBackupVersionTime must have a value here, since this is not a first
                // backup. Assigning PrevMappingDbPath creates the manager that later lookups use.
                PrevMappingDbPath = localFolderManager.FetchMappingDatabaseIfNotFound(
                    BackupDescriptor.PreviousBackupVersionTime.Value, CancellationToken);

                // In interim mode, the current version's mapping starts as a byte copy of the
                // previous one; MergeInterim later opens this copy with FileMode.Open and merges
                // the interim rows into it. File.Copy with overwrite false throws if a file
                // already exists at the destination.
                if (!BackupDescriptor.WriteDirectToMapping)
                {
                    var currentMappingFileMeta = new FileMetadata(FileCategory.Mapping,
                        new EntityTimestampPayload(SessionDescriptor.Entity,
                            BackupDescriptor.BackupVersionTime));

                    var currentMappingFilePath = localFolderManager.GetFilePath(currentMappingFileMeta);

                    Tracer.Info($@"Creating mapping file for current version. Copying and renaming:
	From: {PrevMappingDbPath}
	To:   {currentMappingFilePath}", this);
                    File.Copy(PrevMappingDbPath, currentMappingFilePath, false);
                }

                // Builds the plaintext checksum indexes on the previous mapping once, before any
                // LookupBlock call runs ReadBlockByChecksum against it.
                var prevMapping = (MappingDatabase)GetPreviousMappingFile();

                prevMapping.CreatePlaintextChecksumIndexes();

                // Materialized once, so every lookup sees the same list, ordered by size
                // descending.
                sortedPreviousSourceFiles = prevMapping.GetSourceFiles()
                              .OrderByDescending(sourceFile => sourceFile.Size)
                              .ToList();
            }

            // The link-solo manager is bound to this version time and entity and receives a
            // callback that heartbeats the operation service. Failed-backup recovery and the realm
            // rebuild check run after it is ready.
            linkSoloManager.Initialize(BackupDescriptor.BackupVersionTime, SessionDescriptor.Entity, () => operationService.HeartBeat(), sessionContext.UserAbortCancellation);
            failedBackupRecoveryManager.RecoverFromFailedBackup();
            realmRebuildLogicProvider.CheckAndPerformRealmRebuild(BackupDescriptor.CdpBackupType == CdpBackupType.Milestone);

            // Like the lifespan rebuild, block reference recovery is allowed only in a Milestone;
            // any other backup type throws MilestoneRequired.
            var brrActionRequired =
                blockReferenceRecovery.CheckRecoveryActionRequired(SessionDescriptor.Entity, BackupDescriptor);
            Tracer.Info($"Block reference recovery required: {brrActionRequired}", caller: this);
            if (brrActionRequired)
            {
                if (BackupDescriptor.CdpBackupType != CdpBackupType.Milestone)
                {
                    throw new StoreSessionException("MilestoneRequired");
                }

                blockReferenceRecovery.RecoverMissingBlockReferences(SessionDescriptor.Entity, BackupDescriptor);
            }

            // The mapping or interim database is created only after every recovery step above has
            // finished.
            this.CreateMappingDatabase();

            this.CancellationToken.ThrowIfCancellationRequested();

            // Read once and cached; WriteBlock uses it to decide whether to lock each shared block
            // record.
            canAddBlockInParallel = blockManager.CanAddBlockInParallel;

            // Passes the restricted PPF id fetched earlier in setup to the block manager's PPF
            // selection.
            this.blockManager.SelectPPF(restrictedPPFId);

            this.dataVerificationManager.FetchOrCreateBlacklistDatabase(CancellationToken);

            // Keys are byte arrays, so ByteArray.EqualityComparer makes arrays with equal contents
            // count as the same key; ChecksumPartitioner is given to LargeDictionary as its
            // partitioner.
            blocksEncountered = new LargeDictionary<byte[], BlockShared>(ChecksumPartitioner.Instance, ByteArray.EqualityComparer);
            this.blocksEncounteredUpperbound = backupOptions.InMemoryBlockUpperbound;
            this.blocksEncounteredLowerbound = backupOptions.InMemoryBlockLowerbound;

            // Paranoid treatment needs both the option and block-manager support; without either,
            // dedup hits are checked only when the service reports them unchecked.
            this.paranoidCheckSupported = (backupOptions.SanityCheckMode == SanityCheckMode.Paranoid
                                           && blockManager.SanityAndParanoidChecksSupported);
            Tracer.Info($"ParanoidCheckSupported = {paranoidCheckSupported}", caller: this);
        }

        /// <summary>
        /// Uploads the serialized entity only when EnsureConsolidateFile returns false. The stream
        /// is rewound to zero after serializing, otherwise PutFile would start reading at its end.
        /// </summary>
        private void UploadEntityDetailsIfNotExists()
        {
            var entityFileMeta = new FileMetadata(FileCategory.Entity, new EntityPayload(SessionDescriptor.Entity));
            if (!fileStore.EnsureConsolidateFile(entityFileMeta))
            {
                using (var fileStream = new MemoryStream())
                {
                    JsonSerializerHelper.SerializeToStream(SessionDescriptor.Entity, fileStream);
                    fileStream.Position = 0;
                    fileStore.PutFile(new FileSite(entityFileMeta), fileStream, CancellationToken, true);
                }
            }
        }

        /// <summary>
        /// Both branches create the file with FileMode.CreateNew, begin a transaction that
        /// EndFileBackup and checkpoints commit and reopen, and record the version time and
        /// location type. The interim branch casts to InterimDatabase to reach the overload that
        /// also stores the previous version time. mappingFileSite is set last and describes the
        /// same path for the final upload.
        /// </summary>
        private void CreateMappingDatabase()
        {
            FileMetadata mappingFileMeta;
            string path;
            var timePayload = new EntityTimestampPayload(SessionDescriptor.Entity, BackupDescriptor.BackupVersionTime);

            if (BackupDescriptor.WriteDirectToMapping)
            {
                mappingFileMeta = new FileMetadata(FileCategory.Mapping, timePayload);
                path = localFolderManager.GetFilePath(mappingFileMeta);
                mapOrInterimDbManager = new DbManager<BaseMappingDatabase>(p => new MappingDatabase(p));
                mapOrInterimDbManager.Start("MappingDB", path, ConcurrencyConfig.Default.BufferDegreeOfParallelism,
                    db =>
                    {
                        db.Open(FileMode.CreateNew);
                        db.BeginTransaction();
                        db.SetBackupVersion(BackupDescriptor.BackupVersionTime);
                        db.LocationType = SessionDescriptor.Location.BackupLocationType;
                    }, backupOptions.DbQueryTimeout);
            }
            else
            {
                mappingFileMeta = new FileMetadata(FileCategory.Interim, timePayload);
                path = localFolderManager.GetFilePath(mappingFileMeta);
                mapOrInterimDbManager = new DbManager<BaseMappingDatabase>(p => new InterimDatabase(p));
                mapOrInterimDbManager.Start("InterimDB", path, ConcurrencyConfig.Default.BufferDegreeOfParallelism,
                    db =>
                    {
                        db.Open(FileMode.CreateNew);
                        db.BeginTransaction();
                        ((InterimDatabase) (object) db).SetBackupVersion(BackupDescriptor.BackupVersionTime,
                            BackupDescriptor.PreviousBackupVersionTime);
                        db.LocationType = SessionDescriptor.Location.BackupLocationType;
                    }, backupOptions.DbQueryTimeout);
            }

            this.mappingFileSite = new FileSite
            {
                TemporaryFileLocationPath = path,
                FileInfo = mappingFileMeta,
                FileState = FileState.Compressed
            };
        }
		#endregion

		/// <summary>
		/// The database is vacuumed, stopped and committed before the merge and checks read it.
		/// CheckAllBlocks runs before the lifespan and upload steps, so corrupted blocks throw
		/// before anything is uploaded. FinalizeLifespan needs both mappings, so the previous
		/// mapping is deleted only afterwards. The summary returned is the one that sanity checks
		/// filled in during the session.
		/// </summary>
		public BackupOperationSummary FinishAllFilesBackup()
        {
            Tracer.Info("Updating the Repository.", caller: this);

            mapOrInterimDbManager.InvokeAndWait(db =>
                db.PerformPeriodicVacuum(Constants.DefaultVacuumInterval), backupOptions.DbQueryTimeout);
            StopMappingDbManager();

            // Both the block manager checkpoint and the link-solo close are called with true,
            // after the mapping database has been stopped and before the merge and sanity checks.
            blockManager.HandleCheckpoint(true);
            linkSoloManager.CloseAll(true);

            if (!BackupDescriptor.WriteDirectToMapping)
            {
                MergeInterim();
            }

            Tracer.Info("Checking blocks", caller: this);
            CheckAllBlocks(true);

            if (BackupDescriptor.IsFirstBackup)
            {
                Tracer.Verbose("No previous backup version", caller: this);
            }
            else
            {
                // FinalizeLifespan reads the previous mapping, so it must run before the previous
                // manager is released and its file is deleted.
                FinalizeLifespan();

                // Release the previous mapping DB manager, since the new backup version should take its place
                prevMappingDbManager?.Release();
                prevMappingDbManager = null;

                // Falls back to the standard local path of the previous version's mapping when no
                // path was recorded.
                if (string.IsNullOrEmpty(PrevMappingDbPath))
                {
                    PrevMappingDbPath = localFolderManager.GetFilePath(
                        new FileMetadata(FileCategory.Mapping,
                            new EntityTimestampPayload(SessionDescriptor.Entity,
                                BackupDescriptor.PreviousBackupVersionTime.Value)));
                }

                Tracer.Info(
                    $"The previous version mapping file is no longer needed, removing: {PrevMappingDbPath}", caller: this);
                File.Delete(PrevMappingDbPath);
            }

            // The path is read before CloseLifespan and is used later only by the Milestone upload
            // of healed and affected bad blocks.
            var lifespanPath = lifespanManager.GetLifespanPath();
            lifespanManager.CloseLifespan(BackupDescriptor.BackupVersionTime);

            Tracer.Info("Tracking blocks to dedup service.", caller: this);
            // Called without taking the dictionary lock. Every block still AwaitingTracking is
            // reported with its PPF location and then set to Ready.
            TrackBlocksToDedupServiceThreadUnsafe();

            CancellationToken.ThrowIfCancellationRequested();

            // Uploads whatever mappingFileSite points at: the direct mapping, the merged full
            // mapping on a Milestone, or otherwise the interim database.
            localFolderManager.UploadFileToBackupLocation(mappingFileSite, CancellationToken);

            // Only a Milestone clears the rebuild-from-scratch and block-reference-recovery
            // markers and uploads the lifespan.
            if (BackupDescriptor.CdpBackupType == CdpBackupType.Milestone)
            {
                lifespanRebuildFromScratch.SetRebuildFromScratchNotRequired(SessionDescriptor.Entity);
                blockReferenceRecovery.SetActionTakenIfNotAny(SessionDescriptor.Entity, null);
                lifespanManager.UploadLifespan(CancellationToken);
            }

            linkSoloManager.UploadLinkSolos();

            // Blacklist upload failures are only traced as warnings; they do not fail a backup
            // whose mapping has already been uploaded.
            try
            {
                if (BackupDescriptor.CdpBackupType == CdpBackupType.Milestone)
                {
                    dataVerificationManager.UploadHealedAndDiscoveredAffectedBadBlocks(SessionDescriptor.Entity,
                        lifespanPath, mappingFileSite.TemporaryFileLocationPath, CancellationToken);
                }
                else
                {
                    dataVerificationManager.UploadHealedBlocks(CancellationToken);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to update blacklist", ex, caller: this);
            }

            Tracer.Info("Finished updating repository", caller: this);

            return backupOperationSummary;
        }

        /// <summary>
        /// InProgress is rejected. ShutdownAlways runs for every other status, and ShutdownSuccess
        /// runs only on Success. The statistics are then traced and the result is built. If
        /// affected entities cannot be obtained, the result carries null instead.
        /// </summary>
        public BackupOperationResult EndBackupSession(GroundLayerOperationStatus status)
        {
            Tracer.Info($"Starting EndBackupSession, received status: {status}", caller: this);

            if (status == GroundLayerOperationStatus.InProgress)
            {
                throw new InvalidOperationException("Cannot end a backup session with an InProgress status");
            }

            localFolderManager.LogEntityFolder("End working folder file list");

            ShutdownAlways(status);
            if (status == GroundLayerOperationStatus.Success)
            {
                ShutdownSuccess();
            }

            // Counts use invariant N0 formatting right-aligned to 12 characters, so 1234567
            // becomes "   1,234,567"; timings are padded to the same width.
            var timingInfo = "Timings and Statistics";
            IDictionary<string, object> statsAndTimings =
                new Dictionary<string, object>
                {
                    {"Deduplication", new Dictionary<string, object>
                    {
                        {"Previous Mapping", FormattableString.Invariant($"{dedupToPrevCount,12:N0}")},
                        {"Dedup Service", FormattableString.Invariant($"{dedupToDedupService,12:N0}")},
                        {"Restricted PPF", FormattableString.Invariant($"{blocksInRestrictedRDFFromDedupService,12:N0}")},
                        {"Tracked", FormattableString.Invariant($"{blocksTrackedToDedupService,12:N0}")}
                    }
                    },
                    {"Consolidated", FormattableString.Invariant($"{blocksConsolidated,12:N0}")},
                    {"Not consolidated", FormattableString.Invariant($"{blocksConsolidationNotRequired,12:N0}")},
                    {"Loaded from Incomplete", FormattableString.Invariant($"{blocksLoadedFromIncompleteDb,12:N0}")},
                    {"Data transfer total time", accumulatedDataTransferTime.FormatTimeSpanAsHumanReadable().PadLeft(12)},
                    {"Finalize lifespan (remove blocks) time", finalizeLifespanRemoveBlocks.FormatTimeSpanAsHumanReadable().PadLeft(12)},
                    {"Finalize lifespan (insert blocks) time", finalizeLifespanInsertBlocks.FormatTimeSpanAsHumanReadable().PadLeft(12)}
                };
            Tracer.Info(timingInfo, statsAndTimings, this);

            IList<AffectedEntity> affectedEntities = null;
            try
            {
                // Uses CancellationToken.None so the lookup still runs after a user abort; a
                // failure leaves affectedEntities null.
                affectedEntities = dataVerificationManager.GetAffectedEntities(CancellationToken.None);
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to obtain affected entities", e, this);
            }

            Tracer.Info("Finished EndBackupSession", caller: this);

            return new BackupOperationResult(objectLifetimeProvider.KeepUntil, affectedEntities);
        }

        /// <summary>
        /// Runs on every terminal status. It stops the transfer stopwatch, releases the link-solo
        /// and lifespan managers, stops the dedup session if one was started, and records the
        /// status on the session context.
        /// </summary>
        private void ShutdownAlways(GroundLayerOperationStatus operationStatus)
        {
            dataTransferTime.Stop();

			fileStore?.LogDataFolderFileList();
			fileStore?.LogEntityFolderFileList(SessionDescriptor.Entity);

			linkSoloManager?.Release();
            Tracer.Info("Released LinkSoloManager", caller: this);

            lifespanManager?.Release();
            Tracer.Info("Released LifespanManager", caller: this);

            if (deduplicationSessionStarted)
            {
                deduplicationService.StopSession();
                deduplicationSessionStarted = false;
                Tracer.Info("Stopped Deduplication Session", caller: this);
            }

            sessionContext.OperationStatus = operationStatus;
        }

        /// <summary>
        /// Only a successful session moves the working folder to the new version time, telling the
        /// folder manager whether it was a Milestone.
        /// </summary>
        private void ShutdownSuccess()
        {
            Tracer.Info("Updating Local Folders", caller: this);
            localFolderManager.EndWorkingFolderSuccessfulOperation(BackupDescriptor.BackupVersionTime,
                BackupDescriptor.CdpBackupType == CdpBackupType.Milestone);
        }

        /// <summary>
        /// The target is the Mapping file with the same entity and time payload as the interim,
        /// which is the copy made during setup. Boundary checks run unless the option suppresses
        /// them. For a Milestone the upload switches to the merged full mapping; other backup types
        /// still upload the interim database.
        /// </summary>
        private void MergeInterim()
        {
            FileMetadata mappingFileMeta =
                new FileMetadata(FileCategory.Mapping, mappingFileSite.FileInfo.Payload);
            string interimPath = mappingFileSite.TemporaryFileLocationPath;
            string outputPath = localFolderManager.GetFilePath(mappingFileMeta);

            using (InterimDatabase interimDb = new InterimDatabase(interimPath))
            using (MappingDatabase mapping = new MappingDatabase(outputPath))
            {
                interimDb.Open(FileMode.Open);
                mapping.Open(FileMode.Open);

                mapping.MergeInterimDatabase(interimDb, !backupOptions.MergeInterimsSuppressCheckValidBoundaries);
                mapping.SetBackupVersion(BackupDescriptor.BackupVersionTime);
                mapping.PerformPeriodicVacuum(Constants.DefaultVacuumInterval);
                mapping.Release();
                interimDb.Release();
            }

            if (BackupDescriptor.CdpBackupType == CdpBackupType.Milestone)
            {
                mappingFileSite.FileInfo = mappingFileMeta;
                mappingFileSite.TemporaryFileLocationPath = outputPath;
                Tracer.Info("Overriden filesite of interim with full mapping since it is a milestone", this);
            }
        }

        /// <summary>
        /// Opens the new mapping and first removes from the lifespan every block it uses. It then
        /// adds the blocks that the previous mapping had but the new one no longer uses.
        /// </summary>
        private void FinalizeLifespan()
        {
            using (var newMapping = new MappingDatabase(localFolderManager.GetMappingDbPath(BackupDescriptor.BackupVersionTime)))
            {
                newMapping.Open(FileMode.Open);

                RemoveMappingBlocksFromLifespan(newMapping);
                AddBlocksNoLongerInUseToLifespan(newMapping);
                newMapping.Release();
            }
        }

        /// <summary>
        /// Times the lifespan removal so EndBackupSession can report it, and traces the version
        /// read back from the mapping.
        /// </summary>
        private void RemoveMappingBlocksFromLifespan(MappingDatabase mappingDb)
        {
            var tStopwatch = Stopwatch.StartNew();
            lifespanManager.RemoveBlocksFromLifespan(mappingDb, false, CancellationToken);
            finalizeLifespanRemoveBlocks = tStopwatch.Elapsed;
            Tracer.Info($"Removed all lifespan blocks that are in mapping version {mappingDb.GetBackupVersion():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}. Elapsed time: {finalizeLifespanRemoveBlocks.FormatTimeSpanAsHumanReadable()}", caller: this);
        }

        /// <summary>
        /// Compares the previous mapping against the new one to find unused blocks, and drops the
        /// plaintext checksum indexes from the new mapping afterwards.
        /// </summary>
        private void AddBlocksNoLongerInUseToLifespan(MappingDatabase mapping)
        {
            var tStopwatch = Stopwatch.StartNew();
            using (MappingDatabase prevMapping = (MappingDatabase) GetPreviousMappingFile())
            {
                var blocksNoLongerInUse = prevMapping.GetBlocksNoLongerInUse(mapping, CancellationToken);
                lifespanManager.AddBlocksToLifespan(blocksNoLongerInUse, CancellationToken);
                mapping.RemovePlaintextChecksumIndexes();
                finalizeLifespanInsertBlocks = tStopwatch.Elapsed;
                prevMapping.Release();
            }
            Tracer.Info($"Added blocks no longer in use to lifespan. Elapsed time: {finalizeLifespanInsertBlocks.FormatTimeSpanAsHumanReadable()}", caller: this);
        }

        /// <summary>
        /// The source file row is inserted with InvokeAndWait, so its id is known before any block
        /// of the file is written. The returned id becomes currentFileId, which WriteBlock falls
        /// back to for blocks whose SourceFileId is 0.
        /// </summary>
        public long StartFileBackup(SourceDescriptor sourceDescriptor, long? sourceFileId = null)
        {
            if (sourceDescriptor == null)
            {
                throw new ArgumentNullException(nameof(sourceDescriptor) + " is null");
            }

            dataTransferTime.Restart();

            Tracer.Info(sourceDescriptor.GetType().Name, sourceDescriptor, this);

            currentFileId = mapOrInterimDbManager.InvokeAndWait(
                db => db.InsertFile(sourceDescriptor.OriginalPath, sourceDescriptor.SourceSize, sourceFileId),
                backupOptions.DbQueryTimeout);

            // The first file sets the checkpoint targets. With CheckpointSizeInBytes at 1 GiB and
            // CheckpointInterval at 10 minutes, the first checkpoint comes no sooner than 10
            // minutes from now, and only once saved data passes 1 GiB or the dictionary fills.
            if (nextCheckpointThreshold == 0u)
            {
                nextCheckpointThreshold = backupOptions.CheckpointSizeInBytes;
                nextCheckpointTime = DateTime.UtcNow + backupOptions.CheckpointInterval;

                Tracer.Info(
                    $"First checkpoint: threshold={nextCheckpointThreshold:N0} time={nextCheckpointTime.ToLocalTime():HH':'mm':'ss'.'f}",
                    this);
            }

            return currentFileId;
        }

        /// <summary>
        /// Queues a commit followed by a fresh transaction on the mapping database, without waiting
        /// for it, and commits the link-solo databases.
        /// </summary>
        public void EndFileBackup()
        {
            Tracer.Info($"End File Backup for source file with id : {currentFileId} received", caller: this);
			Tracer.Info($"In memory block count={blocksEncountered.Count}", caller: this);

			mapOrInterimDbManager.InvokeLater(db =>
            {
                db.CommitTransaction();
                db.BeginTransaction();
            }, backupOptions.DbQueryTimeout);

            linkSoloManager.CommitAll();

            Tracer.Info($"Finished backing up file with id : {currentFileId}", caller: this);
            Tracer.Info("Total time for backup of file : " + dataTransferTime.Elapsed.FormatTimeSpanAsHumanReadable(),
                caller: this);

            // Adds this file's transfer time to the session total and restarts the stopwatch for
            // the next file.
            accumulatedDataTransferTime = accumulatedDataTransferTime.Add(dataTransferTime.Elapsed);
            dataTransferTime.Restart();
        }

        #region Lookup Blocks

        /// <summary>
        /// NewBlock needs its payload written, so it becomes AwaitingTreatment. A dedup-service hit
        /// needs a sanity check when paranoid mode is on or the service marks it unchecked;
        /// otherwise it is Ready. Every other lookup state is Ready at once.
        /// </summary>
        private static void BookTreatment(BlockInfo block, bool paranoid)
        {
            switch (block.SharedBlock.DedupLookupState)
            {
                case BlockShared.LookupState.NewBlock:
                    block.NeedsTreatment = true;
                    block.SharedBlock.ActiveState = BlockShared.ActionStatus.AwaitingTreatment;
                    break;
                case BlockShared.LookupState.DeduplicatedInDedupService:
                    if (paranoid || !block.SharedBlock.SanityChecked)
                    {
                        block.NeedsTreatment = true;
                        block.SharedBlock.ActiveState = BlockShared.ActionStatus.AwaitingSanityCheck;
                        break;
                    }

                    block.SharedBlock.ActiveState = BlockShared.ActionStatus.Ready;
                    break;
                default:
                    block.SharedBlock.ActiveState = BlockShared.ActionStatus.Ready;
                    break;
            }
        }

        /// <summary>
        /// Blank blocks and blocks unchanged since the previous version need no lookup. For any
        /// other block, the first occurrence of a checksum in the session is looked up in the
        /// previous mapping and then in the dedup service. Later occurrences adopt the owner's
        /// record and are marked AlreadyEncountered, and WriteBlock queues their rows behind the
        /// owner.
        /// </summary>
        public void LookupBlock(BlockInfo block)
        {
            if (block.IsBlank || block.SameAsPreviousVersion)
            {
                block.SharedBlock.DedupLookupState = BlockShared.LookupState.NotApplicable;
                block.SharedBlock.ActiveState = BlockShared.ActionStatus.Ready;
                return;
            }

            // The check-and-add is atomic under the lock, so two threads with the same checksum
            // cannot both become its owner.
            lock (blocksEncountered)
            {
                if (blocksEncountered.TryGetValue(block.SharedBlock.PlaintextChecksum, out var encounteredBlock))
                {
                    block.SharedBlock = encounteredBlock;
                    block.AlreadyEncountered = true;
                }
                else
                {
                    //Adding to dictionary is a responsibility of LookupBlock, because all blocks go through this method
                    blocksEncountered.Add(block.SharedBlock.PlaintextChecksum, block.SharedBlock);
                }
            }

            // The slow lookups run outside the lock, so different checksums are looked up in
            // parallel; followers skip them and rely on the owner's result.
            if (!block.AlreadyEncountered)
            {
                var deduplicated = false;
                if (!BackupDescriptor.IsFirstBackup)
                {
                    // A hit in the previous mapping means the block is already stored, so it
                    // becomes Ready with no treatment.
                    deduplicated = prevMappingDbManager.ThreadInstance.ReadBlockByChecksum(block, sortedPreviousSourceFiles);

                    if (deduplicated)
                    {
                        block.SharedBlock.DedupLookupState = BlockShared.LookupState.DeduplicatedInPrevious;
                        block.SharedBlock.ActiveState = BlockShared.ActionStatus.Ready;
                        Interlocked.Increment(ref dedupToPrevCount);
                    }
                }

                if (!deduplicated)
                {
                    //NB: Deduplication Service is SLOW (When not found - back and forth is still required, even when all results are in memory). Hence, parallel lookup grows in importance and the verification is done separately.
                    Lannoto.Store.Contracts.Blocks.BlockDedup blockDedup;
                    try
                    {
                        blockDedup = deduplicationService.LookupBlock(block.SharedBlock.PlaintextChecksum);
                    }
                    catch (Exception e)
                    {
                        Tracer.Fatal("Failed to lookup block in DedupService", block, e, this);
                        //Rule is No server-to-client exceptions, because client may not have the type
                        throw new StoreSessionException("DedupServiceFailure", e);
                    }

                    // If the service knows the block but it lives in the restricted PPF, it is
                    // handled as a NewBlock, so its payload is written again. For example, with
                    // restrictedPPFId 7 and the block in PPF 7, it goes through treatment.
                    if (blockDedup != null)
                    {
                        //Block in Restricted RDF -> Not Deduplicated
                        if (restrictedPPFId > 0 && blockDedup.IsLocationInRestrictedPPF((uint) restrictedPPFId))
                        {
                            Interlocked.Increment(ref blocksInRestrictedRDFFromDedupService);
                            block.SharedBlock.DedupLookupState = BlockShared.LookupState.NewBlock;
                        }
                        else
                        {
                            // Otherwise the block reuses the service's PPF id and address,
                            // together with the service's sanity flag.
                            block.SharedBlock.Location = new Lannoto.Store.Contracts.Blocks.PPFBlockLocation(blockDedup.PPFId, block.SharedBlock.PlaintextChecksum, blockDedup.BlockAddress);
                            block.SharedBlock.DedupLookupState = BlockShared.LookupState.DeduplicatedInDedupService;
                            block.SharedBlock.SanityChecked = blockDedup.SanityChecked;
                            Interlocked.Increment(ref dedupToDedupService);
                        }
                    }
                    else
                    {
                        // Unknown to the service, so the block is new and BookTreatment books a
                        // payload write.
                        block.SharedBlock.DedupLookupState = BlockShared.LookupState.NewBlock;
                    }

                    //We skip the detection of the* lookup action if deduplicated in the *previous* mapping, since the block would already be consolidated (Distinction only made for diagnostics detail level.)
                    BookTreatment(block, paranoidCheckSupported);
                }
            }
        }
        #endregion

        /// <summary>
        /// Only the SecondaryTransferBlocks stage changes state; every other stage is just traced.
        /// </summary>
        public void SetStage(BackupStages stage)
        {
            Tracer.Debug($"Setting stage {stage}", caller: this);

            if (stage == BackupStages.SecondaryTransferBlocks)
            {
                //Going into the heavy streaming backup stage - the corresponding threads could've been idle for a while doing the prep, hence the need to start from a fresh checkpoint time
                nextShrinkTimeSecondary = DateTime.UtcNow + backupOptions.CheckpointInterval;
                Tracer.Debug($"Next shrink check time: {nextShrinkTimeSecondary.ToLocalTime():HH':'mm':'ss'.'f}",
                    this);
            }
        }

        /// <summary>
        /// Blank blocks only get a mapping row. For other blocks, a follower that arrives before
        /// its owner has written is parked on the owner's piggyback list. The owner, or a follower
        /// arriving late, writes the payload if needed, sets FirstUsed, and queues its own row plus
        /// any piggybacked rows. It returns Written only when this call saved a payload.
        /// </summary>
        public Lannoto.Store.Contracts.Blocks.WriteBlockResult WriteBlock(BlockInfo block)
        {
            if (block == null)
            {
                throw new ArgumentException("block is null");
            }

            // A SourceFileId of 0 means the current file; a block with id 0 while currentFileId is
            // 42 gets its row under file 42.
            var fileId = block.SourceFileId != 0 ? block.SourceFileId : currentFileId;
            Lannoto.Store.Contracts.Blocks.WriteBlockResult result = Lannoto.Store.Contracts.Blocks.WriteBlockResult.Processed;

            if (block.IsBlank)
            {
                // Blank blocks have no payload or shared state to settle, so only a mapping row is
                // queued, with the block's deadline as timeout.
                mapOrInterimDbManager.InvokeLater(db => db.InsertBlock(fileId, block),
                    block.ProcessingDeadline);
            }
            else
            {
                var lockTaken = false;
                try
                {
                    // The per-record lock is taken only when the block manager allows parallel
                    // adds; lockTaken ensures the finally exits only a lock that was actually
                    // entered.
                    if (canAddBlockInParallel)
                    {
                        Monitor.Enter(block.SharedBlock, ref lockTaken);
                    }

                    //Is it a wait-based dedup hit?
                    if (block.AlreadyEncountered && !block.SharedBlock.Written)
                    {
                        // The owner's later insert writes this row too. The early return skips
                        // FinalizeUploadedBlock, so the owner keeps the baton.
                        block.SharedBlock.AddPiggyBackedBlock_NotThreadSafe(block);
                        return result;
                    }
                    else
                    {
                        // IsPayloadSaved keeps the payload from being written twice for one
                        // record, even when several blocks need treatment.
                        if (block.NeedsTreatment)
                        {
                            if (!block.SharedBlock.IsPayloadSaved)
                            {
                                blockManager.WriteBlock(block);
                                totalSavedPlaintextSize += (ulong) block.PlaintextLength;
                                result = Lannoto.Store.Contracts.Blocks.WriteBlockResult.Written;
                            }

                            // Only a freshly written payload moves to AwaitingTracking; a record
                            // AwaitingSanityCheck keeps that state for CheckAllBlocks.
                            if (block.SharedBlock.ActiveState ==
                                BlockShared.ActionStatus.AwaitingTreatment)
                            {
                                block.SharedBlock.ActiveState = BlockShared.ActionStatus.AwaitingTracking;
                            }
                        }

                        PostProcessUploadedBlock(block);

                        // The owner takes every parked follower under the same lock. A follower
                        // that finds any parked blocks means the states are inconsistent, so it
                        // throws.
                        var piggyBackedBlocks = block.SharedBlock.GetPiggyBackedBlocksAndClear_NotThreadSafe();

                        if (block.AlreadyEncountered && piggyBackedBlocks.Any())
                        {
                            throw new InvalidOperationException(
                                $"Unexpected block: {nameof(block.AlreadyEncountered)}={block.AlreadyEncountered}, hasPiggyBackedBlocks={true}");
                        }

                        // Captured now because the queued insert runs later, when currentFileId
                        // may already belong to the next file.
                        var capturedcurrentFileId = currentFileId;

                        mapOrInterimDbManager.InvokeLater(db =>
                        {
                            db.InsertBlock(fileId, block);
                            foreach (var b in piggyBackedBlocks)
                            {
                                var pFileId = b.SourceFileId != 0 ? b.SourceFileId : capturedcurrentFileId;
                                db.InsertBlock(pFileId, b);
                            }
                        }, block.ProcessingDeadline);
                    }

                    // Must come last: setting Written releases followers still waiting on this
                    // record.
                    FinalizeUploadedBlock(block);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(block.SharedBlock);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For new blocks and service hits without a FirstUsed, the lifespan is asked first. If it
        /// has none, this version becomes the first use, stored as its ticks, and the block is
        /// linked as a link solo. Previous-mapping hits and same-as-previous blocks must already
        /// carry a FirstUsed, and any other state throws.
        /// </summary>
        private void PostProcessUploadedBlock(BlockInfo block)
        {
            switch (block.SharedBlock.DedupLookupState)
            {
                //For newly saved blocks unlink them from FirstPrevVersion
                case BlockShared.LookupState.DeduplicatedInDedupService:
                case BlockShared.LookupState.NewBlock:
                    if (block.SharedBlock.FirstUsed <= 0)
                    {
                        block.SharedBlock.FirstUsed = lifespanManager.GetFirstUsedIfExists(block, CancellationToken);
                        if (block.SharedBlock.FirstUsed <= 0)
                        {
                            block.SharedBlock.FirstUsed = BackupDescriptor.BackupVersionTime.Ticks;
                            linkSoloManager.LinkBlock(block);
                        }
                    }

                    break;
                case BlockShared.LookupState.DeduplicatedInPrevious:
                    if (block.SharedBlock.FirstUsed <= 0)
                    {
                        throw new
                            InvalidOperationException($"Unexpected {nameof(BlockShared.LookupState.DeduplicatedInPrevious)} block: {nameof(block.SharedBlock.FirstUsed)}={block.SharedBlock.FirstUsed}");
                    }

                    break;
                case BlockShared.LookupState.NotApplicable:
                    //The only time we have NoOp blocks here is when we have blocks that have the same contents as the previous version.
                    if (!block.SameAsPreviousVersion || block.SharedBlock.FirstUsed <= 0)
                    {
                        throw new InvalidOperationException(
                            $"Unexpected {nameof(BlockShared.LookupState.NotApplicable)} block: {nameof(block.SharedBlock.FirstUsed)}={block.SharedBlock.FirstUsed}, {nameof(block.SameAsPreviousVersion)}={block.SameAsPreviousVersion}");
                    }

                    break;
                default:
                    throw new NotSupportedException(
                        $"Block has unexpected lookup state {block.SharedBlock.DedupLookupState}");
            }
        }

        /// <summary>
        /// The owner arrives with Written false and AlreadyEncountered false. A follower reaches
        /// here only after its owner set Written to true. Any other pairing throws before the flag
        /// is touched.
        /// </summary>
        private void FinalizeUploadedBlock(BlockInfo block)
        {
            //Postcondition only for primary function not to mess up dictionary
            if (block.SharedBlock.Written != block.AlreadyEncountered)
            {
                throw new InvalidOperationException(
                    $"Unexpected block: {nameof(block.SharedBlock.Written)}={block.SharedBlock.Written}, {nameof(block.AlreadyEncountered)}={block.AlreadyEncountered}");
            }

            if (!block.AlreadyEncountered)
            {
                //NB: This has to be the very last thing that is done with a block! We pass this "baton" back to the processor her. Unless he is done with the block the comparison over the synchronization object which is done in WaitSpinUntil_NotThreadSafe() will consider it as still in use... resulting in contention, spinning, timeouts, etc...
                block.SharedBlock.Written = true;
            }
        }

        /// <summary>
        /// Blank or null blocks are always skipped. Without forceCheck, followers, unchanged blocks
        /// and blocks not yet Ready are skipped too.
        /// </summary>
        public void ProcessBlockAgainstBlacklist(BlockInfo block, bool forceCheck = false)
        {
            // NB: No cross-reference with processed list is required because blacklist takes precedence!
            if (block == null
                || block.IsBlank
                || !forceCheck &&
                (block.AlreadyEncountered || block.SameAsPreviousVersion || block.SharedBlock.ActiveState != BlockShared.ActionStatus.Ready))
            {
                return;
            }

            //NB: Block needs to be locked for a blacklist lookup, since blacklists might be replaced in-between.
            lock (block.SharedBlock)
            {
                dataVerificationManager.ProcessBlockAgainstBlacklist(block);
            }
        }

        /// <summary>
        /// An iterator, so the argument and setup checks run only when enumeration starts. For each
        /// bad checksum that can be healed, it yields previous-mapping blocks whose byte range lies
        /// wholly outside the matching source's change ranges. Those blocks still hold their old
        /// content in the new version.
        /// </summary>
        public IEnumerable<BlockInfo> GetBlocksThatCanBeHealed(IEnumerable<SourceDescriptor> sourceDescriptors)
        {
            if (sourceDescriptors == null)
            {
                throw new ArgumentNullException(nameof(sourceDescriptors));
            }

            if (BackupDescriptor.IsFirstBackup)
            {
                yield break;
            }

            if (prevMappingDbManager == null)
            {
                throw new InvalidOperationException("Backup session was not setup");
            }

            // reading the previous mapping database is particularly expensive, so we do not do the following initializations (which are also quite expensive)
            // except if we actually need them for a particular mapping (which is almost never)
            MappingDatabase prevMapping = null;
            IList<SourceFile> prevMappingSourceFiles = null;
            // Built on first need: maps a previous source file id to the current descriptor with
            // the same path, but only when that descriptor has change ranges. SingleOrDefault
            // throws if two descriptors share a path.
            Dictionary<long, SourceDescriptor> sourceMap = null;

            // only need to read previous mapping if a party heals dirty blocks
            foreach (var checksum in dataVerificationManager.GetBadBlockChecksumsThatCanBeHealed())
            {
                if (prevMapping == null)
                {
                    prevMapping = prevMappingDbManager.ThreadInstance;
                    prevMappingSourceFiles = prevMapping.GetSourceFiles().ToList();
                }

                // need to create the blocksInfo this way (huge SQL query joining every blocks/PPF pair) to prevent the SQLite index to be recreated every time we call this method.
                // this is fairly fast, and reduces checksum verification from a few milliseconds to microseconds
                foreach (var blockInfo in prevMapping.ReadAllByChecksum(checksum))
                {
                    if (sourceMap == null)
                    {
                        sourceMap = new Dictionary<long, SourceDescriptor>();
                        foreach (var prevSourceFile in prevMappingSourceFiles)
                        {
                            var source = sourceDescriptors.SingleOrDefault(sd => sd.OriginalPath == prevSourceFile.Filename);
                            if (source != null && source.ChangeRangeType != ChangeRangeTypes.None)
                            {
                                sourceMap.Add(prevSourceFile.Id, source);
                            }
                        }
                    }

                    if (!sourceMap.TryGetValue(blockInfo.SourceFileId, out var sourceDescriptor))
                    {
                        continue;
                    }

                    // ChangeRanges maps range start to range end. Take ranges {100:200, 500:600}.
                    // A block at 300 with length 100 searches to ~1, which becomes index 1. The
                    // previous end 200 is at or below 300, and 400 does not pass 500, so it is
                    // yielded. A block at 150 is skipped because the previous range ends at 200,
                    // and a block at 450 with length 100 is skipped because 550 passes 500. An
                    // exact match on a range start is skipped immediately.
                    var indexOfFirstRange = sourceDescriptor.ChangeRanges.Keys.BinarySearch(blockInfo.OffsetInSource);
                    if (indexOfFirstRange >= 0)
                    {
                        continue;
                    }

                    indexOfFirstRange = ~indexOfFirstRange;

                    if (indexOfFirstRange != 0)
                    {
                        var previousRangeStart = sourceDescriptor.ChangeRanges.Keys[indexOfFirstRange - 1];
                        var previousRangeEnd = sourceDescriptor.ChangeRanges[previousRangeStart];
                        if (previousRangeEnd > blockInfo.OffsetInSource)
                        {
                            continue;
                        }
                    }

                    // The length is loaded only for blocks that survive the start checks, since
                    // only the end check needs it.
                    prevMapping.PopulateBlockLength(blockInfo);

                    if (indexOfFirstRange != sourceDescriptor.ChangeRanges.Count &&
                        blockInfo.OffsetInSource + blockInfo.PlaintextLength >
                        sourceDescriptor.ChangeRanges.Keys[indexOfFirstRange])
                    {
                        continue;
                    }

                    yield return blockInfo;
                }
            }
        }

        /// <summary>
        /// Only owners whose payload this session saved can heal blacklisted blocks; followers,
        /// blank and unsaved blocks return false.
        /// </summary>
        public bool HealBlock(BlockInfo block)
        {
            if (block == null || block.IsBlank || block.AlreadyEncountered || !block.SharedBlock.IsPayloadSaved)
            {
                return false;
            }

            return dataVerificationManager.HealBlacklistBlocks(block, null);
        }

        /// <summary>
        /// Only owners deduplicated from the previous mapping or the dedup service are offered for
        /// consolidation; the counters record whether the block manager consolidated them.
        /// </summary>
        public void ConsolidateBlock(BlockInfo block)
        {
            if (block.IsBlank || block.AlreadyEncountered)
            {
                return;
            }

            if (block.SharedBlock.DedupLookupState != BlockShared.LookupState.DeduplicatedInPrevious &&
                block.SharedBlock.DedupLookupState != BlockShared.LookupState.DeduplicatedInDedupService)
            {
                return;
            }

            if (blockManager.TryConsolidateBlock(block))
            {
                Interlocked.Increment(ref blocksConsolidated);
            }
            else
            {
                Interlocked.Increment(ref blocksConsolidationNotRequired);
            }
        }

        #region Program flow methods

        #region Deduplication Service Communication

        /// <summary>
        /// Reports AwaitingTracking blocks to the dedup service in batches of 100 and traces
        /// progress at most once a minute. Callers must hold the dictionary lock or be the only
        /// thread touching it. The lazy query is enumerated twice: once to count and once to track.
        /// </summary>
        private void TrackBlocksToDedupServiceThreadUnsafe()
        {
            var traceProgressThreshold = DateTime.UtcNow + TimeSpan.FromMinutes(1);
            var trackedBlocks = 0;
            var relevantBlocks = blocksEncountered.Where(block => block.Value.ActiveState == BlockShared.ActionStatus.AwaitingTracking);
            var relevantBlockCount = relevantBlocks.Count();

            Tracer.Info($"Tracking {relevantBlockCount} blocks out of {blocksEncountered.Count} encountered blocks", caller: this);

            var batch = new List<(BlockShared, TrackBlockInfo)>(100);

            // States become Ready only after TrackBlocks returns. If it throws, the batch stays
            // AwaitingTracking and is picked up on the next call.
            void TrackBatch()
            {
                deduplicationService.TrackBlocks(batch.Select(ex => ex.Item2), rebuilding: false);

                foreach (var stageBlock in batch)
                {
                    stageBlock.Item1.ActiveState = BlockShared.ActionStatus.Ready;
                }

                trackedBlocks += batch.Count;
                batch.Clear();
            }

            foreach (var completedBlock in relevantBlocks)
            {
                var ppfBlockLocation = (Lannoto.Store.Contracts.Blocks.PPFBlockLocation)completedBlock.Value.Location;
                batch.Add((completedBlock.Value, new TrackBlockInfo(completedBlock.Key, ppfBlockLocation.PPFId,
                    ppfBlockLocation.Address, completedBlock.Value.SanityChecked)));

                if (batch.Count >= 100)
                {
                    TrackBatch();

                    if (DateTime.UtcNow >= traceProgressThreshold)
                    {
                        Tracer.Info($"Progress: Tracked {trackedBlocks} blocks ({(double) trackedBlocks / relevantBlockCount:P0})", caller: this);
                        traceProgressThreshold = DateTime.UtcNow + TimeSpan.FromMinutes(1);
                    }
                }
            }

            if (batch.Any())
            {
                TrackBatch();
            }

            Tracer.Info($"Progress: Tracked {trackedBlocks} blocks ({(double)trackedBlocks / relevantBlockCount:P0})", caller: this);

            blocksTrackedToDedupService += trackedBlocks;
        }

        private void TrackBlocksToDedupServiceThreadSafe()
        {
            lock (blocksEncountered)
            {
                TrackBlocksToDedupServiceThreadUnsafe();
            }
        }
        #endregion

        #region Checkpoint processing

        #region encountered blocks

        /// <summary>
        /// Entries cannot be removed during enumeration, so matches are gathered into the lump
        /// first and removed afterwards, pass by pass. A pass ends when the lump is full or the
        /// count reaches the lower bound. With 1000 entries, lower bound 600 and a lump of 256, the
        /// first pass removes 256, the second stops at 600 after 144, and 400 are removed in total.
        /// </summary>
        private int ShrinkBlocksEncountered(BlockShared[] lump, Func<BlockShared, bool> condition, ProgressTracer progressTracer)
        {
            var removed = 0;
            var remaining = blocksEncountered.Count;
            int removedInBatch;
            do
            {
                removedInBatch = 0;
                foreach (var kvpBlock in blocksEncountered)
                {
                    if (condition(kvpBlock.Value))
                    {
                        lump[removedInBatch] = kvpBlock.Value;
                        removedInBatch++;
                        remaining--;

                        if (removedInBatch >= lump.Length)
                        {
                            break;
                        }

                        if (remaining <= blocksEncounteredLowerbound)
                        {
                            break;
                        }
                    }
                }

                for (var i = 0; i < removedInBatch; i++)
                {
                    //Remove from dictionary
                    blocksEncountered.Remove(lump[i].PlaintextChecksum);
                }

                progressTracer.CurrentProgress += removedInBatch;
                removed += removedInBatch;
            } while (removedInBatch == lump.Length && remaining > blocksEncounteredLowerbound);

            return removed;
        }

        /// <summary>
        /// If the count is still above the lower bound, the lower bound grows by 10% and the upper
        /// bound by the same amount, with long arithmetic capped at Int32.MaxValue. For example,
        /// bounds of 1,000,000 and 1,500,000 become 1,100,000 and 1,600,000.
        /// </summary>
        private void AdjustShrinkBounds()
        {
            //To prevent thrashing
            if (blocksEncountered.Count > blocksEncounteredLowerbound)
            {
                int gradualIncrement = (int) Math.Min((long) blocksEncounteredLowerbound * 11 / 10, Int32.MaxValue);
                int newUpper = (int) Math.Min((long)blocksEncounteredUpperbound + gradualIncrement - blocksEncounteredLowerbound, Int32.MaxValue);

                Tracer.Info(
                    $"Did not manage to remove enough blocks! Increasing the threshold", new Dictionary<string, object>
                    {
                        {"Current lower bound", blocksEncounteredLowerbound},
                        {"New lower bound", gradualIncrement},
                        {"Current upper bound", blocksEncounteredUpperbound},
                        {"New upper bound", newUpper}
                    }, this);

                blocksEncounteredLowerbound = gradualIncrement;
                blocksEncounteredUpperbound = newUpper;
            }
        }

        /// <summary>
        /// Runs under the dictionary lock. Sanity checks and tracking come first, so that checked
        /// and tracked records reach Ready and can be removed; then every Ready record is a
        /// candidate.
        /// </summary>
        private void ShrinkBlocksEncounteredAtCheckpoint()
        {
            lock (blocksEncountered)
            {
                Tracer.Info($"Shrinking", new Dictionary<string, object>
                    {
                        {"BlocksEncountered count", blocksEncountered.Count},
                        {"Current lower bound", blocksEncounteredLowerbound},
                        {"Current upper bound", blocksEncounteredUpperbound}
                    }, this);

                //Mandatory to ensure that all committed checksums are in linksolo db or ppfs - for they might be FROM a ppf that we are about to close. PS: sanity checks force processed blocks into ppf they might be saved in, we cant STOP processing and go ahead with the shrinking.
                CheckAllBlocks(false);

                //Forcing processed blocks string a completed marked to be cleaned up, so they can be shrunk.
                TrackBlocksToDedupServiceThreadUnsafe();

                BlockShared[] lump = new BlockShared[backupOptions.ShrinkLumpSize];

                var pTraceSource = new ProgressTracer("ShrinkBlocks", blocksEncountered.Count - blocksEncounteredLowerbound);
                var removed = ShrinkBlocksEncountered(lump, block => block.ActiveState == BlockShared.ActionStatus.Ready, pTraceSource);

                var duration = (TimeSpan) pTraceSource.StopProgress();
                Tracer.Debug($"Shrinking ready", new Dictionary<string, object>
                    {
                        {"BlocksEncountered count", blocksEncountered.Count},
                        {"Duration", duration.FormatTimeSpanAsHumanReadable()},
                        {"Blocks removed", removed}
                    }, this);

                AdjustShrinkBounds();
            }
        }

        #endregion

        /// <summary>
        /// The cheap time test runs first. A checkpoint then needs either the saved-size threshold
        /// or the dictionary's upper bound. It commits the mapping and link-solo transactions,
        /// checkpoints the block manager, tracks blocks, sets the next targets, and shrinks the
        /// dictionary only if that bound was the one reached.
        /// </summary>
        public void HandleCheckpoint()
        {
            //First check by time only is for performance reasons, the size comparison even if insignificant
            if (DateTime.UtcNow < nextCheckpointTime)
            {
                return;
            }

            var thresholdReached = totalSavedPlaintextSize > nextCheckpointThreshold;
            var shrinkReached = blocksEncountered.Count >= blocksEncounteredUpperbound;
            if (!thresholdReached && !shrinkReached)
            {
                return;
            }

            //NB: This does not require a lock, since upon checkpoint, upload is known to be paused
            Tracer.Info(
                $"Checkpoint threshold {(thresholdReached ? "" : "NOT ")}reached:" +
                $" size={totalSavedPlaintextSize:N0} threshold={nextCheckpointThreshold:N0} time={nextCheckpointTime.ToLocalTime():HH':'mm':'ss'.'f}",
                this);

            var sw = new Stopwatch();
            sw.Start();

            //NB: mapDb is null when full upload (no dedup) is used
            mapOrInterimDbManager?.InvokeLater(db =>
            {
                Tracer.Info($"Committing transaction of : {db.Path}", this);
                db.CommitTransaction();
                Tracer.Info("Starting transaction", this);
                db.BeginTransaction();
            }, backupOptions.DbQueryTimeout);

            linkSoloManager?.CommitAll();
            blockManager.HandleCheckpoint(false);

            TrackBlocksToDedupServiceThreadSafe();

            //Storing at checkpoint to enable continue scenarios after the shrinking step
            nextCheckpointThreshold = totalSavedPlaintextSize + backupOptions.CheckpointSizeInBytes;
            nextCheckpointTime = DateTime.UtcNow + backupOptions.CheckpointInterval;

            Tracer.Info(
                $"HandleCheckpoint totalSavedPlaintextSize={totalSavedPlaintextSize} nextCheckpointThreshold={nextCheckpointThreshold} nextCheckpointTime={nextCheckpointTime.ToLocalTime():HH':'mm':'ss'.'f}",
                this);

            if (shrinkReached)
            {
                ShrinkBlocksEncounteredAtCheckpoint();
            }
            sw.Stop();

            Tracer.Info(
                $"Checkpoint processed in {sw.Elapsed.FormatTimeSpanAsHumanReadable()} next threshold={nextCheckpointThreshold:N0} time={nextCheckpointTime.ToLocalTime():HH':'mm':'ss'.'f}",
                this);
        }

        /// <summary>
        /// Same time gate as HandleCheckpoint, but it only shrinks and never commits. Step 1 drops
        /// records already saved to the database that need no check or tracking. Step 2 runs only
        /// if that was not enough: it performs checks and tracking, then drops any saved record
        /// that is Ready.
        /// </summary>
        public void SecondaryTransferredMappingBlock()
        {
            //First check by time only is for performance reasons, the size comparison even if insignificant
            if (DateTime.UtcNow < nextShrinkTimeSecondary)
            {
                return;
            }

            lock (blocksEncountered)
            {
                var shrinkReached = blocksEncountered.Count >= blocksEncounteredUpperbound;
                Tracer.Debug($"Shrink threshold {(shrinkReached ? string.Empty : "NOT ")}reached", new Dictionary<string, object>
                    {
                        {"BlocksEncountered count", blocksEncountered.Count},
                        {"Current lower bound", blocksEncounteredLowerbound},
                        {"Current upper bound", blocksEncounteredUpperbound}
                    }, this);

                if (shrinkReached)
                {
                    BlockShared[] lump = new BlockShared[backupOptions.ShrinkLumpSize];

                    Tracer.Debug("Shrinking Step 1", this);

                    var pTraceSource = new ProgressTracer("ShrinkBlocks", blocksEncountered.Count - blocksEncounteredLowerbound);
                    // Step 1 targets records saved to the database that are still
                    // AwaitingTreatment, or Ready from a previous-mapping hit, without running any
                    // sanity check.
                    var removed = ShrinkBlocksEncountered(lump,
                        block => block.SavedToDb &&
                                 (block.ActiveState == BlockShared.ActionStatus.AwaitingTreatment ||
                                  (block.ActiveState == BlockShared.ActionStatus.Ready &&
                                   block.DedupLookupState ==
                                   BlockShared.LookupState.DeduplicatedInPrevious)), pTraceSource);

                    // Step 1 left the count above the lower bound, so the costlier path with
                    // checks and tracking runs.
                    if (blocksEncountered.Count > blocksEncounteredLowerbound)
                    {
                        pTraceSource.TraceProgress();
                        Tracer.Debug("Shrinking Step 2", this);

                        //Mandatory to ensure that all committed checksums are in linksolo db or ppfs - for they might be FROM a ppf that we are about to close. PS: sanity checks force processed blocks into ppf they might be saved in, we cant STOP processing and go ahead with the shrinking.
                        CheckAllBlocks(false);

                        //Forcing processed blocks string a completed marked to be cleaned up, so they can be shrunk.
                        TrackBlocksToDedupServiceThreadUnsafe();

                        // After checks and tracking, any record saved to the database and Ready
                        // may go.
                        removed += ShrinkBlocksEncountered(lump,
                            block => block.SavedToDb &&
                                     block.ActiveState ==
                                     BlockShared.ActionStatus.Ready, pTraceSource);
                    }

                    var duration = (TimeSpan)pTraceSource.StopProgress();
                    Tracer.Debug($"Shrinking ready", new Dictionary<string, object>
                        {
                            {"BlocksEncountered count", blocksEncountered.Count},
                            {"Duration", duration.FormatTimeSpanAsHumanReadable()},
                            {"Blocks removed", removed}
                        }, this);

                    AdjustShrinkBounds();
                }

                //Note that this does not depend on when whether shrinked or not - it just avoids CheckBlocks() spam in situation of high contention sub-dups, along with the also-contentious blacklist checker
                nextShrinkTimeSecondary = DateTime.UtcNow + backupOptions.CheckpointInterval;
                // Rescheduled whether or not a shrink happened.
                Tracer.Debug($"Next shrink check time: {nextShrinkTimeSecondary.ToLocalTime():HH':'mm':'ss'.'f}",
                    this);
            }
        }

        /// <summary>
        /// Lazily streams the shared record of every non-blank block in the current version's local
        /// Mapping file, file by file. The database stays open while enumeration runs and is
        /// disposed when it ends or is abandoned.
        /// </summary>
        private IEnumerable<BlockShared> ReadAllMappingBlocks()
        {
            var timePayload = new EntityTimestampPayload(SessionDescriptor.Entity, BackupDescriptor.BackupVersionTime);
            var fileMeta = new FileMetadata(FileCategory.Mapping, timePayload);
            string mapDbPath = localFolderManager.GetFilePath(fileMeta);
			using (MappingDatabase mappingDb = new MappingDatabase(mapDbPath))
			{
                mappingDb.Open(FileMode.Open);

                foreach (SourceFile mapFile in mappingDb.GetSourceFiles())
                {
					Tracer.Info($"Checking {mapFile.Id}: {mapFile.Filename}", this);
					//Iterate over each block in lookup DB
					foreach (BlockInfo blockInfo in mappingDb.ReadAllWithLength(mapFile.Id, mapFile.Size))
					{
						if (!blockInfo.IsBlank)
						{
							yield return blockInfo.SharedBlock;
						}
					}
				}
			}
        }

        /// <summary>
        /// Throws if setup has not created the dictionary. It checks either every mapping block
        /// (super-paranoid) or only the records AwaitingSanityCheck. Any corruption uploads the
        /// blocks as unlinked, enables super-paranoid for later runs, marks a recovery action and
        /// throws CorruptedDataBlocks.
        /// </summary>
        internal void CheckAllBlocks(bool endOfBackup)
        {
            if (blocksEncountered == null)
            {
                throw new ArgumentNullException(
                    $"{nameof(blocksEncountered)} cannot be null");
            }

            //Perform paranoid checks if SUPER-PARANOID is enabled (at the end of the backup)
            bool enableSupperParanoid = false;

            // Super-paranoid is considered only at the end of the backup, and only if no
            // mid-backup check ran. If reading the option fails, the check falls back to the
            // normal mode.
            if (endOfBackup && !sanityCheckPerformedBeforeEndOfBackup)
            {
                DateTime? enabledUntil = null;
                try
                {
                    enabledUntil = superParanoidOptions.SuperParanoidEnabledUntil;
                }
                catch (Exception ex)
                {
                    Tracer.Info("Failed reading SuperParanoidEnabledUntil, not performing super paranoid",
                        ex);
                }

                enableSupperParanoid = blockManager.SanityAndParanoidChecksSupported &&
                                       enabledUntil.HasValue && enabledUntil.Value > DateTime.UtcNow;

                if (enableSupperParanoid)
                {
                    var message = $"Performing sanity checks in SUPER-PARANOID mode (until {enabledUntil.Value.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK})";
                    Tracer.Info(message, this);
                }
            }
            else
            {
                sanityCheckPerformedBeforeEndOfBackup = true;
            }

            if (!enableSupperParanoid)
            {
                Tracer.Info($"Performing sanity checks in {backupOptions.SanityCheckMode} mode", this);
            }

            // Super-paranoid re-reads the whole new mapping from disk instead of the in-memory
            // records.
            var blocks = enableSupperParanoid
                ? ReadAllMappingBlocks()
                : blocksEncountered.Values.Where(block => block.ActiveState == BlockShared.ActionStatus.AwaitingSanityCheck);

            var totalCheckedBlockCount = CheckBlocks(blocks, out var blackBlocks);

            Tracer.Info($"Finished sanity check ({totalCheckedBlockCount} blocks, {blackBlocks.Count} failures)", this);

            if (blackBlocks.Any())
            {
                dataVerificationManager.UploadNewUnlinkedBlocks(blackBlocks, CancellationToken);

                superParanoidProvider.EnableSuperParanoid();

                var corruptedMessage = new StoreFoundationException("CorruptedDataBlocks");
                OperationHelper.IndicateRecoveryActionTaken(corruptedMessage);
                throw corruptedMessage;
            }
        }

        /// <summary>
        /// Sends blocks to the block manager in batches of 512 and adds each checked block to the
        /// summary. The trace source is created only when the first corruption is reported.
        /// Untracking starts with the first corrupted batch, and the finally closes read-only PPFs
        /// and stops any untracking even on failure.
        /// </summary>
        private long CheckBlocks(IEnumerable<BlockShared> blocks, out IList<BlockBlack> blackBlocks)
        {
            List<BlockBlack> corruptedBlocks = default;

            if (!blocks.Any())
            {
                blackBlocks = Array.Empty<BlockBlack>();
                return 0;
            }

            ITraceSource sanityCheckTraceSource = null;

            long totalChecked = 0;
            long corruptedBlockCount = 0;
            var blackList = new List<BlockBlack>();
            var pTraceSource = new ProgressTracer("CheckBlocks", 0);
            bool started = false;

            try
            {
                foreach (var checkedBlocks in blocks.Batch(512))
                {
                    totalChecked += blockManager.PerformSanityAndParanoidChecks(checkedBlocks, out corruptedBlocks, CancellationToken,
                        checkedBlock => backupOperationSummary.AddSanityCheckedBlock(checkedBlock),
                        (corruptedBlock, ex) => (sanityCheckTraceSource ??=
                        GetSanityCheckTraceSource()).Error($"Corrupted {nameof(BlockShared)} {corruptedBlockCount++}:", corruptedBlock, ex, this));
                    #region If Block Is Corrupted: Delete It

                    // Corrupted blocks are untracked batch by batch and kept for the caller to
                    // upload as a blacklist.
                    if (corruptedBlocks.Count > 0)
                    {
                        if (!started)
                        {
                            dataVerificationManager.StartUntracking();
                            started = true;
                        }

                        dataVerificationManager.UntrackCorruptedBlockBatch(corruptedBlocks, BackupDescriptor, SessionDescriptor.Entity, CancellationToken);

                        //Queue blacklist construction for upload time.
                        blackList.AddRange(corruptedBlocks);
                    }

                    #endregion

                    // Report progress
                    pTraceSource.CurrentProgress = totalChecked;
                }
                pTraceSource?.StopProgress();
            }
            finally
            {
                //Close everything no matter the status.
                blockManager.CloseReadOnlyPPFs();

                if (started)
                {
                    dataVerificationManager.StopUntracking();
                }

                sanityCheckTraceSource?.Info($"Processed block count: {totalChecked}", this);
                sanityCheckTraceSource?.Info($"Corrupted block count: {corruptedBlockCount}", this);
                sanityCheckTraceSource?.Dispose();
            }

            blackBlocks = blackList;

            return totalChecked;
        }

        /// <summary>
        /// Opens a separate trace source for the job and writes the backup descriptor into it
        /// first.
        /// </summary>
        private ITraceSource GetSanityCheckTraceSource([CallerMemberName]string memberName = null)
        {
            var source = TraceManager.CreateSource(SessionDescriptor.JobId, BackupDescriptor);
            source.Info(nameof(BackupDescriptor), BackupDescriptor, this, memberName);
            return source;
        }

        #endregion

        /// <summary>
        /// Rejects a keep list that contains the current version, then passes retention to inline
        /// retention. PreviousBackupVersionTime.Value throws if there is no previous version.
        /// </summary>
        public void DeleteBackupVersions(IList<DateTime> keepVersionList)
        {
            if (keepVersionList == null)
            {
                throw new ArgumentNullException(nameof(keepVersionList));
            }

            if (keepVersionList.Contains(BackupDescriptor.BackupVersionTime))
            {
                Tracer.Info(
                    $"Versions to keep contains the current backup version timestamp : {BackupDescriptor.BackupVersionTime}",
                    caller: this);

                foreach (var keep in keepVersionList)
                {
                    Tracer.Info(keep.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK ddd", CultureInfo.InvariantCulture), caller: this);
                }

                throw new InvalidOperationException(
                    "Keep versions list contains the backup version time. This should not be returned by the policy");
            }

            inlineRetention.RemoveBackupVersionsForEntity(keepVersionList, SessionDescriptor.Entity, false, BackupDescriptor.PreviousBackupVersionTime.Value, BackupDescriptor.BackupVersionTime, CancellationToken);
        }

        /// <summary>
        /// Returns the previous mapping through the manager's ThreadInstance; a first backup has no
        /// previous mapping and throws.
        /// </summary>
        public IMappingDatabase GetPreviousMappingFile()
        {
            if (BackupDescriptor.IsFirstBackup)
            {
                throw new InvalidOperationException(
                    $"Cannot obtain previous version mapping file as current backup is a first backup.");
            }


            return prevMappingDbManager.ThreadInstance;
        }

        /// <summary>
        /// Stores a configuration stream under a CfgId file for this version. Only the key check
        /// value is traced, not the key.
        /// </summary>
        public void SaveVmConfigFileToBackupLocation(Stream fileStream, string cfgId, bool suppressCompression, EncryptionKey encryptionKey = null)
        {
            Tracer.Info(
                $"Saving config file to backup location, cfg id : {cfgId}," +
                $" suppress compression {suppressCompression}," + $" KCV: {encryptionKey?.GenerateKeyCheckValue()}",
                this);
            
            var cfgIdPayload = new CfgIdPayload(SessionDescriptor.Entity, cfgId, BackupDescriptor.BackupVersionTime);
            var fileMeta = new FileMetadata(FileCategory.CfgId, cfgIdPayload);
            string filePath = localFolderManager.GetFilePath(fileMeta);
            var fileSite = new FileSite
            {
                TemporaryFileLocationPath = filePath,
                FileInfo = fileMeta,
                FileState = FileState.Compressed
            };

            fileStore.PutFile(fileSite, fileStream, CancellationToken, suppressCompression, encryptionKey: encryptionKey);
        }

        /// <summary>
        /// Untrack blocks that are linked to the mapping for a particular version timestamp
        /// </summary>
        public void UntrackBackupVersionBlocksFromDedupService()
        {
            // Every non-blank block of this version's mapping is untracked in batches of 128.
            // Errors are traced and rethrown. StopUntracking is always attempted, and its own
            // failure is only warned about.
            deduplicationService.StartUntracking();

            try
            {
                Tracer.Info($"Untracking backup version blocks from dedup service", caller: this);

                var pTracer = new ProgressTracer("Untrack", 0);

                foreach (var chunk in ReadAllMappingBlocks().Select(b =>
                {
                    var ppfBlockLocation = (Lannoto.Store.Contracts.Blocks.PPFBlockLocation) b.Location;
                    return new TrackBlockInfo(b.PlaintextChecksum, ppfBlockLocation.PPFId, ppfBlockLocation.Address, b.SanityChecked);
                }).Batch(128))
                {
                    deduplicationService.UntrackBlocks(chunk);
                    pTracer.CurrentProgress += chunk.Count();
                }

                pTracer.StopProgress();
            }
            catch (Exception ex)
            {
                Tracer.Error("Error while untracking blocks from dedup service", ex, caller: this);
                throw;
            }
            finally
            {
                try
                {
                    deduplicationService.StopUntracking();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to stop untracking blocks, this can cause a rebuild", ex, this);
                }
            }
        }

        public Stream GetBackupVersionMappingFile()
        {
            // Opens the file mappingFileSite points at for reading; the caller owns and disposes
            // the stream.
            return new FileStream(mappingFileSite.TemporaryFileLocationPath, FileMode.Open, FileAccess.Read);
        }

        #endregion

        #region Cleanup - Shutdown

        /// <summary>
        /// Commits the final transaction within DbCloseTimeout and clears the field, so a second
        /// call is a no-op.
        /// </summary>
        private void StopMappingDbManager()
        {
            if (mapOrInterimDbManager != null)
            {
                mapOrInterimDbManager.Stop(db => db.CommitTransaction(), backupOptions.DbCloseTimeout);
                mapOrInterimDbManager = null;
            }
        }

        /// <summary>
        /// Exceptions from cleanup are traced as warnings and never leave Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                OnDispose();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while disposing store backup session", ex, caller: this);
            }
        }

        /// <summary>
        /// Disposes the lifespan and link-solo managers and the previous mapping manager. Stopping
        /// the mapping manager and stopping the dedup session are each guarded, so one failure does
        /// not skip the other; the session flag is cleared even if StopSession throws.
        /// </summary>
        void OnDispose()
        {
            dataTransferTime.Stop();

            lifespanManager.Dispose();
            linkSoloManager.Dispose();
            prevMappingDbManager?.Dispose();
            prevMappingDbManager = null;

            try
            {
                StopMappingDbManager();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while stopping mapping DB manager", ex, caller: this);
            }

            if (deduplicationSessionStarted)
            {
                try
                {
                    deduplicationService?.StopSession();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to dispose deduplication service", ex, caller: this);
                }
                finally
                {
                    deduplicationSessionStarted = false;
                }
            }
        }

        #endregion


        /// <summary>
        ///     Onboards a block with payload into the in-progress backup.
        ///     Looks up for the main block (already mapped to a source format) in encountered blocks (that contain main blocks).
        ///     If a block has not been populated yet then it gets promoted to the main block.
        ///     Overrides treatment format by subblock treatment format.
        /// </summary>
        /// <param name="blockWithPayload">
        ///     Block with payload
        /// </param>
        /// <param name="sameChecksumBlocks">
        ///     Actual content blocks (mapped)
        /// </param>
        /// <returns>Main block</returns>
        public BlockInfo OnboardBlockWithPayload(BlockWithPayload blockWithPayload, IEnumerable<BlockInfo> sameChecksumBlocks)
        {
            // mainBlock is the first block of this call; later blocks in sameChecksumBlocks become
            // its followers.
            BlockInfo mainBlock = null;
            BlockShared encounteredBlock = null;

            // Traces the inputs and whichever shared record is known; tracing failures are
            // swallowed so the original exception is rethrown.
            void TraceBlocks(string message, BlockInfo currentBlock)
            {
                try
                {
                    var details = new Dictionary<string, object>
                    {
                        {nameof(blockWithPayload), blockWithPayload},
                        {nameof(sameChecksumBlocks), sameChecksumBlocks}
                    };

                    if (currentBlock != null)
                    {
                        details.Add($"currentBlock {nameof(currentBlock.SourceFileId)}", currentBlock.SourceFileId);
                        details.Add($"currentBlock {nameof(currentBlock.OffsetInSource)}", currentBlock.OffsetInSource);
                    }

                    if (mainBlock != null)
                    {
                        details.Add(nameof(mainBlock), mainBlock);
                    }
                    else if (encounteredBlock != null)
                    {
                        details.Add(nameof(encounteredBlock), encounteredBlock);
                    }

                    Tracer.Error(message, details, this);
                }
                catch (Exception e)
                {
                    Tracer.Warn("Failed to trace relevant block(s)", e, this);
                }
            }

            foreach (var blockInfo in sameChecksumBlocks)
            {
                try
                {
                    // Promote first block to main block unless it has already been populated
                    if (mainBlock == null)
                    {
                        // Under the dictionary lock, the checksum is either found or registered as
                        // a new, untreated record that this call counts as loaded from the
                        // incomplete database.
                        lock (blocksEncountered)
                        {
                            if (!blocksEncountered.TryGetValue(blockWithPayload.PlaintextChecksum, out encounteredBlock))
                            {
                                blocksEncountered.Add(blockWithPayload.PlaintextChecksum, blockInfo.SharedBlock);
                                encounteredBlock = blockInfo.SharedBlock;
                                encounteredBlock.ActiveState = BlockShared.ActionStatus.AwaitingTreatment;
                                encounteredBlock.DedupLookupState = BlockShared.LookupState.NewBlock;
                                blocksLoadedFromIncompleteDb++;
                            }

                            // The record must be an untreated NewBlock AwaitingTreatment whose
                            // plaintext length matches both inputs. A record already treated or
                            // looked up differently throws instead of being overwritten.
                            if (encounteredBlock.PlaintextLength != blockWithPayload.PlaintextLength ||
                                encounteredBlock.PlaintextLength != blockInfo.PlaintextLength ||
                                encounteredBlock.TreatedChecksum != null ||
                                encounteredBlock.TreatedLength != 0 ||
                                encounteredBlock.ActiveState != BlockShared.ActionStatus.AwaitingTreatment ||
                                encounteredBlock.DedupLookupState != BlockShared.LookupState.NewBlock)
                            {
                                throw new InvalidOperationException("Mismatch in block fields");
                            }

                            blockInfo.SharedBlock = encounteredBlock;

                            encounteredBlock.TreatedChecksum = blockWithPayload.TreatedChecksum;
                            encounteredBlock.TreatedLength = blockWithPayload.TreatedLength;
                            blockInfo.NeedsTreatment = true;

                            mainBlock = blockInfo;
                        }
                    }
                    else
                    {
                        // Followers share the main record and are parked on its piggyback list, so
                        // the main block's write inserts their rows.
                        blockInfo.SharedBlock = mainBlock.SharedBlock;
                        blockInfo.AlreadyEncountered = true;
                        mainBlock.SharedBlock.AddPiggyBackedBlock_NotThreadSafe(blockInfo);
                    }

                    // validation done, restore block properties
                    blockInfo.Payload = blockWithPayload.Payload;
                    // Each block gets the onboarded payload, compressed checksum and IV, and
                    // BlockInfo.EmptyIV stands in when the IV is null.
                    blockInfo.EncryptionIV = blockWithPayload.EncryptionIV ?? BlockInfo.EmptyIV;
                    blockInfo.CompressedChecksum = blockWithPayload.CompressedChecksum;
                }
                catch (Exception)
                {
                    TraceBlocks("Error populating block", blockInfo);
                    throw;
                }
            }

            return mainBlock;
        }
    }
}
