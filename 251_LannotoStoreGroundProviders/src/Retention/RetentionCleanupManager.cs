/*
 * Runs a retention cleanup pass over a store realm. For each non-frozen PPF, in random order, it
 * waits to restrict the PPF and merges link solos into a link master. It then purges unreferenced
 * blocks through a three-stage queue pipeline, uploads the link master and per-entity cutoff
 * files, and optimizes and truncates the PPF. A deduplication session wraps the whole pass, and
 * data verification hooks run at the start, after each PPF and at the end; finally blocks keep
 * them running on failure. The restricted PPF id lives in a field that the per-PPF helpers read,
 * so restriction must come before them. Timings and per-PPF statistics collect in a maintenance
 * summary whose operation timer starts in the constructor and stops in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.HealthMonitor;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Foundation.Providers.Utils;
using Lannoto.Store.Ground.Providers.Retention.Statistics;
using Lannoto.Store.Ground.Providers.Utils;
using Lannoto.Store.Kernel;
using MoreLinq;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Databases;
using Constants = Lannoto.Store.Foundation.Providers.Common.Constants;

namespace Lannoto.Store.Ground.Providers.Retention
{
    /// <summary>
    /// Works on the realm of the store it is given and holds state from one run, such as the
    /// summary and the operation timer started at construction.
    /// </summary>
    internal class RetentionCleanupManager : IStoreRetentionCleanupManager
    {
        /// <summary>
        /// Number of unreferenced blocks grouped into one batch, both when passing link master
        /// results down the pipeline and when re-inserting refused blocks.
        /// </summary>
        private const int UntrackedBlockBatchSize = 100;
        /// <summary>
        /// Bounded capacity, in batches, of the untrack queue; once three batches wait, the
        /// producer's Add blocks until the untrack stage takes one, which paces the link master
        /// scan.
        /// </summary>
        private const int SmallBatchQueueSize = 3;
        /// <summary>
        /// Bounded capacity, in batches, of the queue between untracking and deletion; with 100
        /// blocks per batch, at most 500 blocks wait there.
        /// </summary>
        private const int MediumBatchQueueSize = 5;

        private readonly IOperationService _operationService;
        private readonly IDeduplicationService _deduplicationService;
        private readonly IDataVerificationManager _dataVerificationManager;
        private readonly IParallelDataVerificationLogic _dataVerificationLogic;
        private readonly ILocalFolderProvider _localFolderProvider;
        private readonly IStore _store;
        private readonly IRealmInfoProvider _realmInfoProvider;
        private readonly IBlockManager _blockManager;
        private readonly IRealmCleanupProvider _realmCleanupProvider;
        private readonly IRetentionCleanupOptions _retentionCleanupOptions;

        /// <summary>
        /// Id of the PPF currently restricted, set by TryRestrictPPF and reset to 0 by
        /// UnrestrictPPF; PerformCleanupAfterRestriction and the PurgeBlocks stages read it instead
        /// of taking a parameter, so they must run between those two calls.
        /// </summary>
        private int restrictedPpfId;
        private readonly OperationSessionContext _sessionContext;
        private readonly IAbortableSessionContext _abortableSessionContext;
        /// <summary>
        /// Taken from the store once in the constructor and used for the summary and for looking up
        /// frozen PPFs.
        /// </summary>
        private Guid realmId;
        private readonly IMaintenanceOperationSummary _operationSummary;
        private readonly IPPFOptions _PPFOptions;
        /// <summary>
        /// Times the whole operation; started in the constructor and disposed in Dispose.
        /// </summary>
        private readonly TimeRecorder _operationTimeRecorder;
        public IMaintenanceOperationSummary OperationSummary
        {
            get
            {
                // Reading the property records the operation timer before the summary is handed
                // out.
                _operationTimeRecorder.Record();
                return _operationSummary;
            }
        }

        /// <summary>
        /// Only the two session contexts are checked for null; the other dependencies are stored as
        /// given, and store must be non-null because its RealmId is read here.
        /// </summary>
        public RetentionCleanupManager(
        OperationSessionContext sessionContext,
        IAbortableSessionContext abortableSessionContext,
        IOperationService operationService,
        IDeduplicationService deduplicationService,
        IDataVerificationManager dataVerificationManager,
        IParallelDataVerificationLogic dataVerificationLogic,
        IStore store,
        IRealmInfoProvider realmInfoProvider,
        IBlockManager blockManager,
        ILocalFolderProvider localFolderProvider,
        IRealmCleanupProvider realmCleanupProvider,
        IRetentionCleanupOptions retentionCleanupOptions,
        IPPFOptions ppfOptions)
        {
            this._sessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
            this._abortableSessionContext = abortableSessionContext ?? throw new ArgumentNullException(nameof(abortableSessionContext));
            this._operationService = operationService;
            this._deduplicationService = deduplicationService;
            this._dataVerificationManager = dataVerificationManager;
            this._dataVerificationLogic = dataVerificationLogic;
            this._realmInfoProvider = realmInfoProvider;
            this._localFolderProvider = localFolderProvider;
            this._realmCleanupProvider = realmCleanupProvider;
            this._retentionCleanupOptions = retentionCleanupOptions;
            this._store = store;
            this._blockManager = blockManager;
            this.realmId = _store.RealmId;

            this._operationSummary = new Store.Ground.Providers.Retention.Statistics.MaintenanceOperationSummary(realmId);
            OperationHelpers.TraceAssembly(this);
            Lannoto.Common.Tracing.Tracer.Info($"Realm ID: {realmId}", this, ".ctor");
            Lannoto.Common.Tracing.Tracer.Info("Session descriptor", sessionContext.SessionDescriptor, this, ".ctor");

            // The operation-wide timer starts last, after the summary exists, and runs until
            // Dispose.
            _operationTimeRecorder = _operationSummary.StartRecording(MaintenanceMetricKey.Operation);
            this._PPFOptions = ppfOptions;
        }

        /// <summary>
        /// Drives the whole pass. An exception from the PPF loop is traced, marks the session as
        /// failed and is captured into the result instead of escaping. The finally block still
        /// waits for data verification, stops the dedup session and gathers affected entities.
        /// </summary>
        public RetentionCleanupOperationResult PerformRetentionCleanup()
        {
            IList<AffectedEntity> affectedEntities = default(IList<AffectedEntity>);
            this._store.LogConfiguration();
            this._store.LogDataFolderFileList();
            // Set only after StartSession returns, so StopSession is called only for a session
            // that was opened.
            var deduplicationSessionStarted = false;
            // Captured with ExceptionDispatchInfo so the failure can travel in the result with its
            // original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo perfError = null;
            try
            {
                _deduplicationService.StartSession(
                    this._sessionContext.SessionDescriptor.GetServiceAuthDetails(),
                    this._sessionContext.SessionDescriptor.OperationId);
                Tracer.Info("Started Deduplication session", this, nameof(PerformRetentionCleanup));
                deduplicationSessionStarted = true;

                // Signals data verification that the pass begins; the matching end call sits in
                // the finally block.
                _dataVerificationLogic.OnStartRetentionCleanup();

                var frozenPPFs = _PPFOptions.GetFrozenPPFs(realmId);
                Tracer.Info($"{frozenPPFs.Count()} Frozen PPFs found", frozenPPFs, this, nameof(PerformRetentionCleanup));

                // Frozen PPFs are left out entirely, and the rest are shuffled. For example, ids 1
                // to 4 with 3 frozen may run as 4, 1, 2.
                var ppfs = _store.GetAllPPFIDs().Except(frozenPPFs).Shuffle().ToArray();
                
                Tracer.Info(
                    $"Performing retention cleanup on {ppfs.Length} PPFs {(ppfs.Length > 1 ? ", shuffled sequence follows" : string.Empty)}",
                    ppfs.Length > 1 ? ppfs : null,
                    this,
                    nameof(PerformRetentionCleanup));

                // PPFs run one at a time, each under the single restriction; an exception in one
                // PPF ends the loop for the rest.
                for (var i = 0; i < ppfs.Length; i++)
                {
                    // Checked before each PPF so a cancelled session stops between PPFs; the catch
                    // below turns that into a failed status.
                    this._abortableSessionContext.AnyCancellation.ThrowIfCancellationRequested();

                    var ppfId = ppfs[i];
                    Tracer.Info(
                        $"Attempting to cleanup PPF {ppfId} ({i + 1}/{ppfs.Length})",
                        this,
                        nameof(PerformRetentionCleanup));
                    PerformRetentionCleanupOnPPF(ppfId);
                }

                // Reached once every non-frozen PPF was handled; PPFs skipped for restriction
                // timeout still count, with HasWarnings set instead.
                this._sessionContext.OperationStatus = GroundLayerOperationStatus.Success;
            }
            catch (Exception x)
            {
                Tracer.Fatal(
                    $"Failed to perform retention cleanup",
                    x,
                    this,
                    nameof(PerformRetentionCleanup));

                _sessionContext.OperationStatus = GroundLayerOperationStatus.Fail;
                perfError = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(x);
            }
            finally
            {
                // Waiting for pending verification is timed on its own. Its warnings are ORed into
                // the summary, so a warning set earlier is never cleared.
                using (_operationSummary.StartRecording(MaintenanceMetricKey.WaitForOngoingDataVerification))
                {
                    var hasWarnings = _dataVerificationLogic.OnEndRetentionCleanup();
                    _operationSummary.HasWarnings |= hasWarnings;
                }

                if (deduplicationSessionStarted)
                {
                    Tracer.Info("Stopping Dedup Service Session", this, nameof(PerformRetentionCleanup));
                    _deduplicationService.StopSession();
                }

                // Collected after the dedup session stops, on success and failure alike, so a
                // failed run also returns affected entities.
                affectedEntities = _dataVerificationManager.GetAffectedEntities(_abortableSessionContext.AnyCancellation);
            }
            return new RetentionCleanupOperationResult(affectedEntities, perfError, _operationSummary.HasWarnings);
        }

        /// <summary>
        /// Handles one PPF. If restriction times out, that is a warning and the PPF is skipped;
        /// otherwise cleanup runs. The finally block always unrestricts and reports the PPF to data
        /// verification.
        /// </summary>
        private void PerformRetentionCleanupOnPPF(int ppfId)
        {
            // Stays null if restriction fails or cleanup throws before the merge sets it; the
            // finally then reports a fresh PPFMonitorInfo built from the id alone.
            PPFMonitorInfo ppfMonitorInfo = null;
            try
            {
                if (!TryRestrictPPF(ppfId))
                {
                    this._operationSummary.HasWarnings = true;
                    return;
                }
                try
                {
                    PerformCleanupAfterRestriction(this._deduplicationService, out ppfMonitorInfo);
                }
                catch (ResetException e)
                {
                    // The ResetException is only traced and replaced by an
                    // InvalidOperationException, so the pass fails rather than going on.
                    Tracer.Error($"Got reset exception when performing retention cleanup for PPF, switching exception", e, this, nameof(PerformRetentionCleanupOnPPF));
                    throw new InvalidOperationException("Cannot perform retention cleanup if SFS was triggered");
                }
            }
            finally
            {
                // Runs whether or not restriction succeeded and resets restrictedPpfId to 0.
                UnrestrictPPF(ppfId);

                using (_operationSummary.StartRecording(MaintenanceMetricKey.WaitForOngoingDataVerification))
                {
                    _dataVerificationLogic.OnEndRetentionCleanupForPPF(ppfMonitorInfo ?? new PPFMonitorInfo(ppfId));
                }
            }
        }

        /// <summary>
        /// Each failed TryToRestrictPPF is followed at once by another attempt until one succeeds
        /// or the deadline built from PPFRestrictTimeout expires; the whole wait is timed per PPF.
        /// </summary>
        private bool TryRestrictPPF(int ppfId)
        {
            using (_operationSummary.StartRecording(ppfId, MaintenanceMetricKey.RestrictingPPF))
            {
                var restrictDeadline = new Deadline(_retentionCleanupOptions.PPFRestrictTimeout);
                Lannoto.Common.Tracing.Tracer.Info($"Trying to restrict PPF {ppfId}. Deadline: {restrictDeadline.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}", this, nameof(TryRestrictPPF));

                while (!_operationService.TryToRestrictPPF(ppfId))
                {
                    // The deadline is checked only after a failed attempt, so at least one attempt
                    // is made even with a zero timeout.
                    if (restrictDeadline.Expired)
                    {
                        Lannoto.Common.Tracing.Tracer.Warn($"Could not restrict PPF {ppfId} before deadline {restrictDeadline.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}", this, nameof(TryRestrictPPF));
                        return false;
                    }
                    Lannoto.Common.Tracing.Tracer.Info($"Will retry restricting the PPF again", this, nameof(TryRestrictPPF));
                }

                // Stored only on success; the cleanup helpers that follow read this field.
                restrictedPpfId = ppfId;
                Lannoto.Common.Tracing.Tracer.Info($"Restricted PPF {ppfId}", this, nameof(TryRestrictPPF));
                return true;
            }
        }

        /// <summary>
        /// Ends the restriction on the service, which takes no id, and clears the field; the trace
        /// shows both the stored id and the one being processed.
        /// </summary>
        private void UnrestrictPPF(int ppfId)
        {
            Lannoto.Common.Tracing.Tracer.Info($"Calling unrestrict PPF (Restricted PPF Id: {restrictedPpfId}, Processing PPF: {ppfId}) ", this, nameof(UnrestrictPPF));
            _operationService.UnrestrictPPF();
            restrictedPpfId = 0;
        }

        /// <summary>
        /// The per-PPF steps run in an order each one depends on. It opens the PPF, merges link
        /// solos into a temporary link master and purges unreferenced blocks from it. Then it
        /// uploads the link master and cutoff files, optimizes and truncates the PPF, and finally
        /// uploads affected entities and clears temp state.
        /// </summary>
        private void PerformCleanupAfterRestriction(IDeduplicationService dedupService, out PPFMonitorInfo ppfMonitorInfo)
        {
            var ppfCleanupTimer = Stopwatch.StartNew();
            Tracer.Info($"Performing Retention cleanup on PPF with id : {restrictedPpfId}", this, nameof(PerformCleanupAfterRestriction));

            // Its path is passed to both link master queries in PurgeBlocks.
            var blacklistDatabasePath = this._dataVerificationManager.FetchOrCreateBlacklistDatabase(_abortableSessionContext.AnyCancellation);

            // Opened here and closed later by CloseAndTruncatePPF in the optimization step.
            this._blockManager.OpenPPF(restrictedPpfId);

            ppfMonitorInfo = null;
            Dictionary<EntityIdentifier, SortedList<DateTime, FileMetadata>> consumedFiles;
            FileSite fileSite;
            using (_operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.MergeLinkSolos))
            {
                // Returns the site of the merged link master, whose TemporaryFileLocationPath is a
                // local file. It fills consumedFiles with each entity's link solo metadata sorted
                // by time, and may set ppfMonitorInfo through the ref argument.
                fileSite = FolderLinkMasterManager.FetchAndMergeAllLinkSolosToLinkMaster(
                    _store, _realmInfoProvider, _localFolderProvider.TempRealmPathProvider, restrictedPpfId, _abortableSessionContext.AnyCancellation, out consumedFiles, ref ppfMonitorInfo);
            }

            Lannoto.Common.Tracing.Tracer.Info($"Merged {consumedFiles.Count} link solos into the link master", this, nameof(PerformCleanupAfterRestriction));

            Lannoto.Common.Tracing.Tracer.Info("Removing unreferenced blocks from LinkMaster at " + fileSite.TemporaryFileLocationPath, this, nameof(PerformCleanupAfterRestriction));

            using (_operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.PurgeBlocks))
            {
                PurgeBlocks(blacklistDatabasePath, fileSite.TemporaryFileLocationPath);
            }

            using (_operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.UploadMetadataFiles))
            {
                Lannoto.Common.Tracing.Tracer.Info("Uploading LinkMaster.", this, nameof(PerformCleanupAfterRestriction));
                // Opened with FileMode.Open, so the merged file must still exist; PurgeBlocks has
                // already changed it in place.
                using (var linkMasterStream = new FileStream(fileSite.TemporaryFileLocationPath, FileMode.Open))
                {
                    // Passes a heartbeat callback for PutFile to call during the upload.
                    _store.PutFile(fileSite, linkMasterStream, _abortableSessionContext.AnyCancellation, suppressCompression: false, () => this._operationService.HeartBeat());
                }

                // A PPF the merge did not report on is treated as OK, so only a DirtyShutdown
                // state set by the merge triggers a full scan.
                ppfMonitorInfo = ppfMonitorInfo ?? new PPFMonitorInfo(restrictedPpfId, PPFMonitorState.OK);

                if (ppfMonitorInfo?.PPFMonitorState == PPFMonitorState.DirtyShutdown)
                {
                    _dataVerificationManager.TriggerPPFFullScan(restrictedPpfId);
                }

                if (consumedFiles.Any())
                {
                    foreach (var kvp in consumedFiles)
                    {
                        Lannoto.Common.Tracing.Tracer.Info($"Consumed files for entity {kvp.Key}", kvp.Value, this, nameof(PerformCleanupAfterRestriction));
                        // Takes the consumed file with the latest DateTime key whose payload
                        // carries a timestamp, and Last throws InvalidOperationException if an
                        // entity has none. For example, entries at 10:00 and 11:00 that both
                        // qualify give the 11:00 payload.
                        var sample=kvp.Value.Last(x => x.Value.Payload is EntityIdTimestampPayload);
                        var timestampPayload = ((EntityIdTimestampPayload) sample.Value.Payload);

                        using (var memoryStream = new MemoryStream())
                        {
                            RetentionCleanupCutoffSerializer.Serialize(new RetentionCleanupCutoff(timestampPayload.Timestamp),
                                memoryStream);
                            // Rewound to position 0 after serializing, otherwise PutFile would
                            // start reading at the end of the stream and upload nothing.
                            memoryStream.Position = 0;
                            // One cutoff file per entity, keyed by entity id and the restricted
                            // PPF id.
                            var cutoffFileSite = new FileSite(new FileMetadata(FileCategory.RetentionCleanupCutoff,
                                new EntityIdPayload(kvp.Key, restrictedPpfId)));
                            _store.PutFile(cutoffFileSite, memoryStream, _abortableSessionContext.AnyCancellation,
                                suppressCompression: false, () => this._operationService.HeartBeat());
                        }
                    }
                }
            }

            using (_operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.PPFOptimization))
            {
                // Sizes are read before and after optimizing inside one optimization context.
                // Freed space is SizeOnDisk before minus EffectiveSize after; for example, 800
                // before and 500 after gives 300.
                using (_blockManager.CreateOptimizationContext())
                {
                    var ppfInfoBeforeOptimization = _blockManager.GetPPFInfo(restrictedPpfId);
                    _blockManager.OptimizePPF(restrictedPpfId, flushAndTruncateBeforeOptimize: true);
                    var ppfInfoAfterOptimization = _blockManager.GetPPFInfo(restrictedPpfId);

                    _operationSummary.UpdatePPFMetrics(restrictedPpfId, stats =>
                    {
                        // A SizeOnDisk of -1 marks an unknown size. Both freed-space metrics then
                        // become -1, overwriting the internal figure that FastRemoveBlocks added
                        // earlier.
                        if (ppfInfoBeforeOptimization.SizeOnDisk == -1)
                        {
                            stats[LongQuantityKey.SpaceFreedInternally] = -1;
                            stats[LongQuantityKey.SpaceFreedOnDisk] = -1;
                        }
                        else
                        {
                            stats[LongQuantityKey.SpaceFreedOnDisk] = ppfInfoBeforeOptimization.SizeOnDisk - ppfInfoAfterOptimization.EffectiveSize;
                        }
                        stats[LongQuantityKey.TotalSpaceOnDisk] = ppfInfoAfterOptimization.EffectiveSize;
                        stats[LongQuantityKey.TotalFreeSpace] = ppfInfoAfterOptimization.FreeSpace;
                        stats[LongQuantityKey.TotalNumBlocks] = ppfInfoAfterOptimization.NumBlocks;
                    });

                    // Closes the PPF opened at the start of this method before the optimization
                    // context is disposed.
                    _blockManager.CloseAndTruncatePPF(restrictedPpfId);
                }
            }

            // Runs after the PPF is closed; fileSite identifies the link master uploaded above.
            _dataVerificationManager.UploadDiscoveredAffectedEntitiesAndCleanup(restrictedPpfId, fileSite, _abortableSessionContext.AnyCancellation);

            ppfCleanupTimer.Stop();
            Lannoto.Common.Tracing.Tracer.Info($"Total Time for Retention cleanup on PPF: " + StringUtilities.FormatTimeSpanAsHumanReadable(ppfCleanupTimer.Elapsed),
                this, nameof(PerformCleanupAfterRestriction));

            this._store.LogDataFolderFileList();

            // The temp folder is cleared and the verification manager reset only when every step
            // above succeeded.
            this._localFolderProvider.PurgeTempFolder();
            _dataVerificationManager.Reset();
        }

        /// <summary>
        /// Removes unreferenced blocks from the link master and the PPF using three long-running
        /// tasks joined by queues. PopulateUnrefBlocks reads them in batches of 100, UntrackBlocks
        /// untracks each batch in the dedup service, and FastRemoveBlocks deletes them from the
        /// PPF. Blocks the deleter refuses flow back to the first task, which re-inserts them into
        /// the link master.
        /// </summary>
        private void PurgeBlocks(string blDbPath, string linkMasterPath)
        {
            PopulateUnreferencedBlocks();

            ProgressTracer progress;
            BlockingCollection<IEnumerable<BlockShared>> blocksToUntrackQueue;
            using (blocksToUntrackQueue = new BlockingCollection<IEnumerable<BlockShared>>(SmallBatchQueueSize))
            using (var blocksToRemoveQueue = new BlockingCollection<IEnumerable<BlockShared>>(MediumBatchQueueSize))
            using (var blocksToInsertQueue = new BlockingCollection<BlockShared>())
            {
                // The progress total is the unreferenced block count. Each block later adds one
                // when it is deleted as generation 1 or 2, or when it is re-inserted.
                progress = new ProgressTracer(nameof(PurgeBlocks), PopulateUnreferencedBlocks());

                // Each stage gets the session token. WaitAll throws an AggregateException if any
                // stage faults or is cancelled, and PurgeBlocks then fails.
                Task t = new Task(PopulateUnrefBlocks, _abortableSessionContext.AnyCancellation, TaskCreationOptions.LongRunning);
                t.Start();
                Task t2 = new Task(UntrackBlocks, _abortableSessionContext.AnyCancellation, TaskCreationOptions.LongRunning);
                t2.Start();
                Task t3 = new Task(FastRemoveBlocks, _abortableSessionContext.AnyCancellation, TaskCreationOptions.LongRunning);
                t3.Start();
                // Waiting inside the using blocks keeps the queues alive until all three stages
                // end.
                Task.WaitAll(t, t2, t3);
                progress.StopProgress();

                // First and last stage at once. It must fill the untrack queue and call
                // CompleteAdding before draining the insert queue, because that drain ends only
                // when FastRemoveBlocks completes the insert queue after deletion.
                void PopulateUnrefBlocks()
                {
                    try
                    {
                        Lannoto.Common.Tracing.Tracer.Debug($"(PopulateUnrefBlocks) start", this, nameof(PurgeBlocks));
                        var inserted = 0L;

                        using (var lm = new LinkMaster(linkMasterPath))
                        {
                            lm.Open(FileMode.Open);

                            using (var timer = _operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.PopulateUnrefBlocks))
                            {
                                // Batch yields groups of 100 as it enumerates, with a smaller
                                // final group; for example, 250 blocks give 100, 100 and 50.
                                foreach (IEnumerable<BlockShared> untrackedBlockBatch in lm.RemoveUnreferencedBlocks(blDbPath).Batch(UntrackedBlockBatchSize))
                                {
                                    inserted += untrackedBlockBatch.Count();

                                    // Paused while Add may block on the full queue, so the metric
                                    // counts only link master time.
                                    timer.Pause();
                                    blocksToUntrackQueue.Add(untrackedBlockBatch, _abortableSessionContext.AnyCancellation);
                                    timer.RecordPeriodically();
                                    timer.Start();
                                }

                                // Tells UntrackBlocks no more batches come, which ends its
                                // consuming loop.
                                blocksToUntrackQueue.CompleteAdding();
                            }

                            Lannoto.Common.Tracing.Tracer.Debug($"({nameof(PopulateUnrefBlocks)}) Populated {inserted} unreferenced blocks from {nameof(LinkMaster)}. Re-inserting blocks that were not removed", this, nameof(PurgeBlocks));

                            inserted = 0;
                            using (var timer = _operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.ReinsertUnrefBlocks))
                            {
                                // Paused before the loop so waiting for refused blocks is not
                                // counted; the timer runs only around each insert.
                                timer.Pause();
                                foreach (IEnumerable<BlockShared> untrackedBlockBatch in blocksToInsertQueue.GetConsumingEnumerable(_abortableSessionContext.AnyCancellation).Batch(UntrackedBlockBatchSize))
                                {
                                    timer.Start();
                                    var count = untrackedBlockBatch.Count();
                                    inserted += count;
                                    lm.InsertUnlinkedBlocks(untrackedBlockBatch);
                                    timer.Pause();
                                    timer.RecordPeriodically();

                                    // progress also serves as the lock object shared with
                                    // FastRemoveBlocks, since both stages add to CurrentProgress.
                                    lock (progress)
                                    {
                                        progress.CurrentProgress += count;
                                    }
                                }
                            }

                            lm.PerformPeriodicVacuum(Constants.DefaultVacuumInterval);
                            lm.Release();
                        }

                        Lannoto.Common.Tracing.Tracer.Debug($"({nameof(PopulateUnrefBlocks)}) ready. Re-inserted {inserted} blocks that were not removed in {nameof(LinkMaster)}", this, nameof(PurgeBlocks));
                    }
                    catch (Exception ex)
                    {
                        Lannoto.Common.Tracing.Tracer.Error($"({nameof(PopulateUnrefBlocks)}) failed", ex, this, nameof(PurgeBlocks));
                        // Cancelling the session token makes the other stages' blocking Add or
                        // GetConsumingEnumerable calls throw OperationCanceledException, so no
                        // stage waits forever on a dead partner.
                        _abortableSessionContext.SessionAbortCancellationSource.Cancel();
                        throw;
                    }
                }

                // Middle stage: starts an untracking phase in the dedup service and turns each
                // batch into TrackBlockInfo entries from checksum and PPF location. The same batch
                // then goes on to deletion.
                void UntrackBlocks()
                {
                    TimeRecorder untrackTimer = null;
                    // Set only after StartUntracking succeeds, so the finally stops only a phase
                    // that was started.
                    bool stopUntrackingNeeded = false;

                    try
                    {
                        Lannoto.Common.Tracing.Tracer.Debug($"({nameof(UntrackBlocks)}) start", this, nameof(PurgeBlocks));

                        using (_operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.StartUntracking))
                        {
                            _deduplicationService.StartUntracking();
                            stopUntrackingNeeded = true;
                        }

                        untrackTimer = _operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.UntrackBlocks);

                        long untrackedBlockCount = 0;
                        foreach (IEnumerable<BlockShared> blocksToUntrackBatch in blocksToUntrackQueue.GetConsumingEnumerable(_abortableSessionContext.AnyCancellation))
                        {
                            untrackedBlockCount += blocksToUntrackBatch.Count();

                            // Select is lazy, so the cast to PPFBlockLocation happens when the
                            // dedup service enumerates and throws InvalidCastException for any
                            // other location type.
                            IEnumerable<TrackBlockInfo> toTrack = blocksToUntrackBatch.Select(block =>
                            {
                                var blockLocation = (PPFBlockLocation) block.Location;
                                return new TrackBlockInfo(
                                    block.PlaintextChecksum,
                                    blockLocation.PPFId,
                                    blockLocation.Address, false);
                            });
                            _deduplicationService.UntrackBlocks(toTrack);

                            // Paused while Add may block on the bounded remove queue, as in the
                            // producer.
                            untrackTimer.Pause();
                            blocksToRemoveQueue.Add(blocksToUntrackBatch, _abortableSessionContext.AnyCancellation);
                            untrackTimer.RecordPeriodically();
                            untrackTimer.Start();
                        }
                        // Completing the remove queue lets FastRemoveBlocks leave its loop and
                        // finish deletion.
                        blocksToRemoveQueue.CompleteAdding();

                        Lannoto.Common.Tracing.Tracer.Debug($"({nameof(UntrackBlocks)}) ready. Untracked {untrackedBlockCount} blocks from DedupService", this, nameof(PurgeBlocks));
                    }
                    catch (Exception ex)
                    {
                        Lannoto.Common.Tracing.Tracer.Error($"({nameof(UntrackBlocks)}) failed", ex, this, nameof(PurgeBlocks));
                        _abortableSessionContext.SessionAbortCancellationSource.Cancel();
                        throw;
                    }
                    finally
                    {
                        untrackTimer?.Dispose();
                        if (stopUntrackingNeeded)
                        {
                            try
                            {
                                using (_operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.StopUntracking))
                                {
                                    _deduplicationService.StopUntracking();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure to stop untracking is only logged, so it neither hides
                                // an earlier exception nor fails an otherwise finished purge.
                                Lannoto.Common.Tracing.Tracer.Warn("Failed to stop untracking blocks, this can cause a rebuild", ex, this, nameof(PurgeBlocks));
                            }
                        }
                    }
                }

                // Last forward stage: hands batches to the PPF block deleter and counts deletions
                // by generation through callbacks. Refused blocks go to the insert queue, which is
                // completed after deletion so PopulateUnrefBlocks can stop.
                void FastRemoveBlocks()
                {
                    ILease<IBlockDeleter> blockDeleter = null;
                    try
                    {
                        Lannoto.Common.Tracing.Tracer.Debug($"({nameof(FastRemoveBlocks)}) start", this, nameof(PurgeBlocks));

                        // Two slots for generations 1 and 2; the callback fills the pending
                        // counts, which are moved into deletedBlockCount under the progress lock.
                        long[] deletedBlockCount = new long[2];
                        long[] pendingDeletedBlockCount = new long[2];
                        long insertBlockCount = 0;
                        long spaceFreedInternally = 0;

                        blockDeleter = _blockManager.GetBlockDeleter(restrictedPpfId, _abortableSessionContext, _operationSummary);
                        var blockWriter = blockDeleter.Instance;

                        // Pending counts change under the progress lock and freed space is added
                        // with Interlocked, as the main loop reads and resets the same counters.
                        blockWriter.OnBlockDeleted = (block, blockGen, spaceFreed) =>
                        {
                            lock (progress)
                            {
                                // Only generations 1 and 2 are counted, generation 2 going to
                                // index 1; any other generation adds freed space but no count.
                                if (blockGen > 0 && blockGen < 3)
                                {
                                    pendingDeletedBlockCount[blockGen - 1]++;
                                }
                            }

                            Interlocked.Add(ref spaceFreedInternally, spaceFreed);
                        };

                        blockWriter.OnBlockNotDeleted = block =>
                        {
                            Interlocked.Increment(ref insertBlockCount);
                            // The insert queue has no capacity bound, so this Add never waits for
                            // room.
                            blocksToInsertQueue.Add(block, _abortableSessionContext.AnyCancellation);
                        };

                        System.Runtime.ExceptionServices.ExceptionDispatchInfo asyncEx = null;

                        try
                        {
                            foreach (IEnumerable<BlockShared> blocksToRemoveBatch in blocksToRemoveQueue.GetConsumingEnumerable(_abortableSessionContext.AnyCancellation))
                            {
                                blockWriter.AddBlocksToDelete(blocksToRemoveBatch);

                                lock (progress)
                                {
                                    // Pending deletions are folded into progress and totals after
                                    // each batch, then zeroed, so each deletion counts once. For
                                    // example, pending {3,1} adds 4 to progress and turns totals
                                    // {10,2} into {13,3}.
                                    progress.CurrentProgress += pendingDeletedBlockCount.Sum();
                                    for (int blockGen = 0; blockGen < deletedBlockCount.Length; blockGen++)
                                    {
                                        deletedBlockCount[blockGen] += pendingDeletedBlockCount[blockGen];
                                        pendingDeletedBlockCount[blockGen] = 0;
                                    }
                                }
                            }

                            // Tells the deleter no more blocks come; WaitForDeletion in the
                            // finally then waits for it to drain.
                            blockWriter.CompleteAddingBlocksToDelete();
                        }
                        catch (Exception ex)
                        {
                            Tracer.Error($"({nameof(FastRemoveBlocks)}) failed: [{ex.GetType().FullName}] {ex.Message}", this, nameof(PurgeBlocks));
                            _abortableSessionContext.SessionAbortCancellationSource.Cancel();
                            asyncEx = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
                            throw;
                        }
                        finally
                        {
                            try
                            {
                                blockWriter.WaitForDeletion();
                            }
                            catch (Exception ex)
                            {
                                // If the loop already failed, a WaitForDeletion failure is joined
                                // with the first exception in an AggregateException; otherwise it
                                // is rethrown alone.
                                if (asyncEx == null)
                                {
                                    throw;
                                }
                                else
                                {
                                    throw new AggregateException(asyncEx.SourceException, ex);
                                }
                            }
                        }
                        // Reached only after deletion finished, so every refused block is queued
                        // before the insert loop in PopulateUnrefBlocks may end.
                        blocksToInsertQueue.CompleteAdding();

                        lock (progress)
                        {
                            // Pending expected to be 0 as DeleteBlocks is the last call that writer does,
                            // but doing it anyway in case that changes in the future.
                            progress.CurrentProgress += pendingDeletedBlockCount.Sum();
                            for (int blockGen = 0; blockGen < deletedBlockCount.Length; blockGen++)
                            {
                                deletedBlockCount[blockGen] += pendingDeletedBlockCount[blockGen];
                                pendingDeletedBlockCount[blockGen] = 0;
                            }
                        }

                        // Metrics are added to rather than set, so values already in the PPF stats
                        // are kept.
                        _operationSummary.UpdatePPFMetrics(restrictedPpfId, stats =>
                        {
                            stats[LongQuantityKey.Gen1BlocksDeleted] += deletedBlockCount[0];
                            stats[LongQuantityKey.Gen2BlocksDeleted] += deletedBlockCount[1];
                            stats[LongQuantityKey.SpaceFreedInternally] += spaceFreedInternally;
                        });

                        long totalBlocksDeleted = deletedBlockCount.Sum();
                        Lannoto.Common.Tracing.Tracer.Debug($"({nameof(FastRemoveBlocks)}) ready. Removed {totalBlocksDeleted} blocks from PPF {restrictedPpfId}",
                            new Dictionary<string, object>()
                            {
                                { "Removed (gen 1)", deletedBlockCount[0] },
                                { "Removed (gen 2)", deletedBlockCount[1] },
                                { "Removed (total)", totalBlocksDeleted },
                                { "Re-inserted", insertBlockCount },
                                { "Total", totalBlocksDeleted + insertBlockCount }
                            },
                            this, nameof(PurgeBlocks));
                    }
                    catch (Exception ex)
                    {
                        Lannoto.Common.Tracing.Tracer.Error($"({nameof(FastRemoveBlocks)}) failed", ex, this, nameof(PurgeBlocks));
                        _abortableSessionContext.SessionAbortCancellationSource.Cancel();
                        throw;
                    }
                    finally
                    {
                        // Releases the leased deleter on every path.
                        blockDeleter?.Dispose();
                    }
                }
            }

            // Opens the link master file on its own with the same blacklist path, counts
            // unreferenced blocks under a separate metric, and releases it before returning.
            long PopulateUnreferencedBlocks()
            {
                using (_operationSummary.StartRecording(restrictedPpfId, MaintenanceMetricKey.CountUnrefBlocks))
                {
                    using (var lm = new LinkMaster(linkMasterPath))
                    {
                        lm.Open(FileMode.Open);
                        var count = lm.GetUnreferencedBlockCount(blDbPath);
                        lm.Release();
                        return count;
                    }
                }
            }
        }

        /// <summary>
        /// Delegates file cleanup to the realm cleanup provider; any failure marks the summary as
        /// having warnings and is rethrown.
        /// </summary>
        public void CleanupFiles()
        {
            try
            {
                using (_operationSummary.StartRecording(MaintenanceMetricKey.CleanupFiles))
                {
                    _realmCleanupProvider.CleanupFiles();
                }
            }
            catch
            {
                _operationSummary.HasWarnings = true;
                throw;
            }
        }

        public void Dispose()
        {
            // Stops the operation timer started in the constructor.
            _operationTimeRecorder.Dispose();
        }
    }
}
