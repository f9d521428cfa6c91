using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.FreeSpace;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Deduplication.Contracts.Statistics;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Providers.Deduplication.Providers
{
    public sealed class LocalSecondaryTargetBackupProvider : ISecondaryTargetBackupProvider
    {
        private readonly IFreeSpaceProvider freeSpaceProvider;
        /// <summary>
        /// Created by Start and null before then, or when Start skipped the backup; most members
        /// use it without a null check, so Start must have returned true first.
        /// </summary>
        internal SessionSecondaryContext SessionSecondaryContext;
        /// <summary>
        /// Set by Start under the temp folder and passed to the session context, which builds the
        /// incomplete-blocks database there for RequestPayloads to read later.
        /// </summary>
        private string IncompleteBlocksDbPath;

        private readonly BackupDescriptor BackupDescriptor;
        private readonly bool FirstBackup;
        /// <summary>
        /// Timestamp of the previous version. Start uses it to skip a backup that is already taken,
        /// and PerformInlineRetention uses it as the retention reference, skipping retention when
        /// it is null.
        /// </summary>
        private readonly DateTime? PrevVersionTimestamp;
        private readonly InlineRetentionTargetContext InlineRetentionContext;
        private readonly CancellationToken cancellation;
        private readonly Telemetry Telemetry;
        /// <summary>
        /// Taken in Start and released once in End; End swaps it to null so the metric is disposed
        /// and statistics are reported only once.
        /// </summary>
        private Telemetry.TrackedMetric RootMetric;
        /// <summary>
        /// Limit in gigabytes for the payload size of a non-first backup; zero or below turns the
        /// check off.
        /// </summary>
        private readonly int SeedingThreshold;
        private readonly IProfileFolderProvider ProfileFolderProvider;
        /// <summary>
        /// Timing indicators for the reader and writer stages; each is added to the context's
        /// indicator list before it is started.
        /// </summary>
        private TimeKeyPerformanceIndicator readerChannelKpi = new TimeKeyPerformanceIndicator("ReaderChannel", false);
        private TimeKeyPerformanceIndicator writerChannelKpi = new TimeKeyPerformanceIndicator("WriterChannel", false);

        /// <summary>
        /// Both threads are started by TransferMappingData and joined in End.
        /// RequestPayloadsThreadMethod reads the writer thread to find out whether it has already
        /// ended.
        /// </summary>
        private Thread RunWriterChannelThread;
        private Thread RequestPayloadsThread;

        private readonly IBackupOptions BackupOptions;
        private readonly IBackupControllerOptions BackupControllerOptions;
        private readonly IConcurrencyConfig TargetConcurrencyConfig;
        private readonly ITubeControllerOptions TubeControllerOptions;
        private readonly IRetentionCleanupControllerOptions RetentionCleanupControllerOptions;

        private readonly string TempFolder;

        /// <summary>
        /// Set by EndBackupSession on the success path or the failure path; the result properties
        /// below read from it.
        /// </summary>
        private BackupOperationResult backupResult;
        /// <summary>
        /// Assigned by the writer thread when it creates the writer. TransferBlock, AbortBackup,
        /// RequestPayloads and PropagateErrorToChannelWriter read it from other threads, so each
        /// copies it or checks it for null before use.
        /// </summary>
        internal Bridge channelWriter;
        /// <summary>
        /// Set by FinishAllFilesBackup after a completed transfer; End merges it into the
        /// statistics report only when it is set.
        /// </summary>
        private Lannoto.Store.Contracts.Operations.Backup.BackupOperationSummary backupOperationSummary;
        public IStoreBackupSession StoreBackupSession
        {
            get;
            private set;
        }

        /// <summary>
        /// Null until Start has created the session context.
        /// </summary>
        public IDictionary<int, BackupStatistics> StatsAllFiles
        {
            get
            {
                return this.SessionSecondaryContext?.StatsAllFiles;
            }
        }

        public IList<AffectedEntity> AffectedEntities
        {
            get
            {
                return this.backupResult?.AffectedEntities;
            }
        }

        public DateTime? ImmutableExpiryDate
        {
            get
            {
                return this.backupResult?.ImmutableExpiryDate;
            }
        }

        /// <summary>
        /// True once EndBackupSession has returned a result, whether the writer succeeded or
        /// failed.
        /// </summary>
        public bool IsResultSet
        {
            get
            {
                return this.backupResult != null;
            }
        }

        /// <summary>
        /// Holds Skipped, Aborted, Failed, or the value mapped from the retention status, depending
        /// on which path set it last.
        /// </summary>
        public BaseResult JobResult
        {
            get; private set;
        }

        /// <summary>
        /// Only stores its arguments; no work happens until Start. The default seedingThreshold of
        /// 0 turns off the seeding check.
        /// </summary>
        public LocalSecondaryTargetBackupProvider(
            IStoreBackupSession storeBackupSession,
            IBackupOptions backupOptions,
            IBackupControllerOptions backupControllerOptions,
            IConcurrencyConfig targetConcurrencyConfig,
            ITubeControllerOptions tubeControllerOptions,
            IRetentionCleanupControllerOptions retentionCleanupControllerOptions,
            BackupDescriptor backupDesc,
            bool firstBackup,
            string tempFolder,
            DateTime? prevVersionTimestamp,
            InlineRetentionTargetContext inlineRetentionTargetContext,
            CancellationToken cancellation,
            IProfileFolderProvider profileFolderProvider,
            IFreeSpaceProvider freeSpaceProvider,
            Telemetry telemetry,
            int seedingThreshold = 0
            )
        {
            this.freeSpaceProvider = freeSpaceProvider;
            this.StoreBackupSession = storeBackupSession;
            this.BackupOptions = backupOptions;
            this.BackupControllerOptions = backupControllerOptions;
            this.TargetConcurrencyConfig = targetConcurrencyConfig;
            this.TubeControllerOptions = tubeControllerOptions;
            this.RetentionCleanupControllerOptions = retentionCleanupControllerOptions;
            this.SeedingThreshold = seedingThreshold;
            this.ProfileFolderProvider = profileFolderProvider;
            this.Telemetry = telemetry;
            this.BackupDescriptor = backupDesc;
            this.FirstBackup = firstBackup;
            this.PrevVersionTimestamp = prevVersionTimestamp;
            this.InlineRetentionContext = inlineRetentionTargetContext;
            this.cancellation = cancellation;
            this.TempFolder = tempFolder;
        }

        /// <summary>
        /// Returns false and raises an error progress event when free space is below the required
        /// size. The failure text is an error key followed by the required and free sizes, joined
        /// by "|^|". If the override file exists in the override folder's parent, the shortage is
        /// only logged and true is returned.
        /// </summary>
        private bool CheckFreeSpace(long sizeRequired)
        {
            Tracer.Info("Size Required: " + sizeRequired, this, nameof(CheckFreeSpace));

            var freeSpace = this.freeSpaceProvider.GetFreeSpace();

            Tracer.Info("Free space: " + freeSpace, this, nameof(CheckFreeSpace));

            // Example: 40 GB required against 25 GB free gives the error, unless the override file
            // is present.
            if (freeSpace < sizeRequired)
            {
                string sizeRequiredString = StringUtilities.ConvertToSizeString(sizeRequired);
                string freeSpaceString = StringUtilities.ConvertToSizeString(freeSpace);
                Tracer.Error("Not enough space: " + sizeRequiredString + " / " + freeSpaceString, this, nameof(CheckFreeSpace));

                var ex = new Exception("ALTERR_BACKUPPROVIDER_002" + "|^|" + sizeRequiredString + "|^|" + freeSpaceString);
                if (FileOp.Exists(Paths.Combine(ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
                {
                    Tracer.Info("Skipping free space check due to override file", ex, this, nameof(CheckFreeSpace));
                }
                else
                {
                    RaiseProgressEvent(SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.Primary, ex));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Raised after a VM config is saved, for each payload the caller must supply, and for
        /// progress, completion and errors.
        /// </summary>
        public event EventHandler<VmConfigDetailsEventArgs> TransferredVmConfigEvent;
        public event EventHandler<BlockTransferBackupEventArgs> BlockRequestEvent;
        public event EventHandler<SecondaryProgressEventArgs> ProgressEvent;

        /// <summary>
        /// Fires the config event only when there is a subscriber; the log line is written only
        /// after the handlers have run.
        /// </summary>
        private void RaiseUploadVmConfigsEvent(VmConfigDetailsEventArgs e)
        {
            if(this.TransferredVmConfigEvent == null)
            {
                return;
            }
            this.TransferredVmConfigEvent.Invoke(this, e);
            Tracer.Info("VM Config ID " + e.VmConfigDetails.Id + " event fired", this, nameof(RaiseUploadVmConfigsEvent));
        }

        private void RaiseBlockRequestEvent(BlockTransferBackupEventArgs evt)
        {
            this.BlockRequestEvent?.Invoke(this, evt);
        }

        /// <summary>
        /// Logs errors and completions before invoking handlers. While the writer thread runs,
        /// PropagateErrorToChannelWriter is one of those handlers, so any error raised here also
        /// fails the writer.
        /// </summary>
        private void RaiseProgressEvent(SecondaryProgressEventArgs evt)
        {
            if (evt.Error != null)
            {
                Tracer.Error("Raising error", evt.Error, this, nameof(RaiseProgressEvent));
            }

            if (evt.IsOperationComplete)
            {
                Tracer.Info($"{evt.Operation}: Raising operation complete progress", this, nameof(RaiseProgressEvent));
            }

            this.ProgressEvent?.Invoke(this, evt);
        }

        /// <summary>
        /// Returns false and sets JobResult to Skipped when the previous version is as new as or
        /// newer than this backup. For example, a previous version at 10:00 and a backup at 09:00
        /// skips, and the session context stays null. Otherwise it builds the session context and
        /// returns true.
        /// </summary>
        public bool Start()
        {
            Tracer.Info("Starting target", this, nameof(Start));
            Tracer.Info("Temp folder: " + this.TempFolder, this, nameof(Start));

            this.RootMetric = this.Telemetry.GetRootMetric();

            Tracer.Info("Checking if backup was already taken", this, nameof(Start));
            if (this.PrevVersionTimestamp.HasValue && this.PrevVersionTimestamp.Value >= this.BackupDescriptor.BackupTimestamp)
            {
                Tracer.Info("Backup was already taken", this, nameof(Start));

                JobResult = BaseResult.Skipped;
                return false;
            }

            // The incomplete-blocks database lives in the temp folder; RequestPayloads later opens
            // it with FileMode.Open, so the file must exist by then.
            this.IncompleteBlocksDbPath = Paths.Combine(this.TempFolder, "IncompleteBlocks.altdb");

            this.SessionSecondaryContext = new SessionSecondaryContext(
                StoreBackupSession,
                this.IncompleteBlocksDbPath,
                this.PrevVersionTimestamp,
                this.BackupOptions,
                this.BackupControllerOptions,
                this.TubeControllerOptions,
                this.Telemetry,
                BackupLocationTypeMapper.GetSblBackupLocationType(this.BackupDescriptor.Location)
            );

            return true;
        }

        /// <summary>
        /// Rejects configs whose plaintext checksum is missing or not 16 bytes long. Any failure,
        /// including that check, is reported as a Primary error progress event rather than thrown
        /// to the caller.
        /// </summary>
        public void TransferVmConfig(VmConfigDetails vmConfig)
        {
            try
            {
                Tracer.Info("Processing VM Config ID: " + vmConfig.Id, this, nameof(TransferVmConfig));

                if (vmConfig.PlaintextChecksum == null || vmConfig.PlaintextChecksum.Length != 16)
                {
                    throw new ArgumentException("Checksum must be an MD5 (16 bytes)");
                }

                // The source stream is disposed after saving and after the transferred event has
                // fired.
                using (Stream configStream = vmConfig.SourceStream())
                {
                    this.StoreBackupSession.SaveVmConfigFileToBackupLocation(configStream, vmConfig.Id, true, null);

                    Tracer.Info("VM Config Saved", this, nameof(TransferVmConfig));

                    this.RaiseUploadVmConfigsEvent(
                        new VmConfigDetailsEventArgs { VmConfigDetails = vmConfig });
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("VM Config Failed to Save", ex, this, nameof(TransferVmConfig));
                this.RaiseProgressEvent(
                        SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.Primary, ex));
            }
        }


        /// <summary>
        /// Order matters: the reader channel must fill the context before the payload size and the
        /// incomplete checksum count can be read from it. The size is then raised for compression
        /// and leeway before the free-space check. If space is short, no threads start and the only
        /// signal is the error event from CheckFreeSpace. An exceeded seeding threshold is thrown
        /// from here to the caller.
        /// </summary>
        public void TransferMappingData(ulong nonBlankBlockCount, Stream sourceStream)
        {
            Tracer.Info("Calculating missing blocks", this, nameof(TransferMappingData));

            this.RaiseProgressEvent(SecondaryProgressEventArgs.CreateMarquee(SecondaryProgressEventArgs.OperationType.Reader));

            // Stored before the reader runs so the context has the mapping's non-blank block count
            // while it analyses the stream.
            this.SessionSecondaryContext.MappingNonBlankBlockCount = nonBlankBlockCount;
            this.RunReaderChannel(sourceStream);
            this.SessionSecondaryContext.TotalPayloadBytesRequired = this.SessionSecondaryContext.GetFileCheckSumsSize();

            Tracer.Info($"Total size required = {this.SessionSecondaryContext.TotalPayloadBytesRequired}", this, nameof(TransferMappingData));
            // checked makes a byte total above long.MaxValue throw an OverflowException instead of
            // wrapping to a negative size.
            long spaceRequired = checked((long)this.SessionSecondaryContext.TotalPayloadBytesRequired);
            spaceRequired = Estimate.AdjustSpaceRequiredForCompression(spaceRequired);
            spaceRequired = Estimate.AddLeewayToSpaceRequired(spaceRequired);

            // Sets the counter that TransferBlock decrements; each incoming block uses one unit,
            // and the block that brings it to zero ends the writer.
            long payloadsRequired = this.SessionSecondaryContext.SetTotalIncompleteChecksums();
            Tracer.Info($"Payloads Required: {payloadsRequired}", this, nameof(TransferMappingData));

            if (this.CheckFreeSpace(spaceRequired))
            {
                this.RaiseProgressEvent(SecondaryProgressEventArgs.CreateMarquee(SecondaryProgressEventArgs.OperationType.Primary));

                if (!this.FirstBackup)
                {
                    this.CheckSeedingThreshold(this.SeedingThreshold);
                }
                
                Tracer.Info("Starting payload requests", this, nameof(TransferMappingData));

                // The context's databases are closed before the threads start; RequestPayloads
                // then opens the incomplete-blocks database on its own.
                this.SessionSecondaryContext.CloseAllOpenDBs();

                this.SessionSecondaryContext.TimeKeyPerformanceIndicators.Add(this.writerChannelKpi);
                this.writerChannelKpi.Start();
                // The writer thread is started first, but it may not have created channelWriter by
                // the time the request thread runs, so the request thread polls for it.
                this.RunWriterChannelThread = Lannoto.Common.Utils.Threads.Create(RunWriterChannelThreadMethod, nameof(RunWriterChannelThreadMethod));
                this.RunWriterChannelThread.Start();

                this.RequestPayloadsThread = Lannoto.Common.Utils.Threads.Create(RequestPayloadsThreadMethod, nameof(RequestPayloadsThreadMethod));
                this.RequestPayloadsThread.Start();
            }

            Tracer.Info("Done calculating missing blocks", this, nameof(TransferMappingData));
        }

        /// <summary>
        /// Called for each payload the caller returns after a BlockRequestEvent. It throws when the
        /// writer has not been created yet. The block is resolved back to its source block info,
        /// its checksum is recorded for auditing, and it is queued on the writer.
        /// </summary>
        public void TransferBlock(BlockWithPayload blockPlusPayload)
        {
            var localWriter = this.channelWriter;
            if (localWriter == null)
            {
                throw new InvalidOperationException("Secondary Backup Channel is closed");
            }

            // Interlocked.Decrement makes exactly one caller see zero even when calls overlap. For
            // example, with 3 incomplete checksums, the third call returns 0 and sends the end
            // marker after its own block.
            long incompleteChecksumsRemaining = Interlocked.Decrement(ref this.SessionSecondaryContext.TotalIncompleteChecksums);
            BlockInfo blockSource = this.SessionSecondaryContext.GetSingleBlockSourceForChecksum(blockPlusPayload);
            this.SessionSecondaryContext.ReceivedAuditChecks.TrackNotThreadSafe(blockSource.SharedBlock.PlaintextChecksum);
            localWriter.PutBlock(blockSource);
            
            // notify end of writing: no more checksums requested and reader queue not empty
            if (incompleteChecksumsRemaining == 0)
            {
                localWriter.PutBlock(null); 
            }
        }

        /// <summary>
        /// Acts only on the first call that has a session context: it sets AbortCalled, which the
        /// request loop and both thread error handlers check, and it fails the writer with a client
        /// error. JobResult is set on every call, to Aborted for a user abort and to Failed
        /// otherwise.
        /// </summary>
        public void AbortBackup(bool userAbort)
        {
            bool? writerClosed = this.SessionSecondaryContext?.AbortCalled;
            if (writerClosed == null)
            {
                Tracer.Info("SessionSecondaryContext is null", this, nameof(AbortBackup));
            }
            else if (writerClosed.Value)
            {
                Tracer.Info("Abort has already been called", this, nameof(AbortBackup));
            }
            else
            {
                Tracer.Info("Abort has been called", this, nameof(AbortBackup));
                this.SessionSecondaryContext.AbortCalled = true;
                this.channelWriter?.PutError(new Exception("ALTERR_AOS_CLIENTERROR_001"));
            }

            this.JobResult = userAbort ? BaseResult.Aborted : BaseResult.Failed;
        }

        /// <summary>
        /// Waits for both threads up to the configured timeout. A failure while joining is raised
        /// as an error event and does not stop cleanup. Statistics are then reported once, and the
        /// session context is disposed.
        /// </summary>
        public void End()
        {
            Tracer.Info("End has been called", this, nameof(End));

            try
            {
                Lannoto.Common.Utils.Threads.Join(new List<Thread> { this.RequestPayloadsThread, this.RunWriterChannelThread },
                    this.BackupControllerOptions.EndSecondaryBackupTimeout, this, nameof(End));
                this.RequestPayloadsThread = null;
                this.RunWriterChannelThread = null;
            }
            catch (Exception ex)
            {
                try
                {
                    this.RaiseProgressEvent(SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.Primary, ex));
                }
                catch (Exception raiseEx)
                {
                    Tracer.Error("Error ignored while signaling error", raiseEx, this, nameof(End));
                }
            }
            finally
            {
                this.writerChannelKpi.Stop();
            }

            // rootMetric could be null in case of error at the start
            // use Exchange to prevents 2 usages of this
            var rootMetric = Interlocked.Exchange(ref this.RootMetric, null);
            // Both conditions are needed: a skipped Start leaves the context null, and a second
            // End finds the metric already taken.
            if (this.SessionSecondaryContext != null && rootMetric != null)
            {
                try
                {
                    rootMetric.Dispose();

                    IBackupStatisticsReport statisticsReport = this.SessionSecondaryContext.CloseStatistics();

                    if (this.backupOperationSummary != null)
                    {
                        // The summary exists only when FinishAllFilesBackup ran, so failed or
                        // aborted runs report the context statistics alone.
                        statisticsReport.AggregateFrom(this.backupOperationSummary);
                    }

                    statisticsReport.Report();
                }
                catch (Exception ex)
                {
                    Tracer.Error("Error reporting statistics", ex, this, nameof(End));
                }
            }

            this.SessionSecondaryContext?.Dispose();

            Tracer.Info($"Done", this, nameof(End));
        }

        /// <summary>
        /// Returns Success when retention is skipped by the option, by missing settings, or because
        /// there is no previous version. Any failure, including an archive type other than None, is
        /// logged and turned into Warning, so retention problems never fail the backup.
        /// </summary>
        public GroundLayerOperationStatus PerformInlineRetention()
        {
            using (Tracer.Region("Inline Retention", this, nameof(PerformInlineRetention)))
            {
                var inlineRetentionContext = this.InlineRetentionContext;
                var retentionSettings = inlineRetentionContext?.RetentionSettings;
                if (this.BackupControllerOptions.SkipInlineRetention)
                {
                    Tracer.Info("Skipping due to SkipInlineRetention", this, nameof(PerformInlineRetention));
                }
                else if (retentionSettings == null)
                {
                    Tracer.Info("Skipping due to missing RetentionPolicySettings", this, nameof(PerformInlineRetention));
                }
                else if (!this.PrevVersionTimestamp.HasValue)
                {
                    Tracer.Info("Skipping due to first backup", this, nameof(PerformInlineRetention));
                }
                else
                {
                    Tracer.Info("Performing inline retention", this, nameof(PerformInlineRetention));

                    try
                    {
                        if (retentionSettings.Archive.ArchiveType != ArchiveType.None)
                        {
                            throw new NotSupportedException(nameof(ArchiveType));
                        }

                        var vmRetentionPolicy = new CutoffAndGfsRetentionPolicy(retentionSettings);
                        // Uses the previous version's timestamp, not the new backup's, as the
                        // reference for deleting old versions.
                        VmRetentionManager.InlineDeleteBackupVersions(
                            this.StoreBackupSession,
                            vmRetentionPolicy,
                            inlineRetentionContext.BackupHistoryManager,
                            this.PrevVersionTimestamp.Value,
                            cancellation);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Inline retention failed", ex, this, nameof(PerformInlineRetention));

                        return GroundLayerOperationStatus.Warning;
                    }
                }

                return GroundLayerOperationStatus.Success;
            }
        }

        /// <summary>
        /// Runs the reader on the calling thread until the mapping stream has been analysed,
        /// reporting Reader progress through the callback. The stage moves to Writer only on
        /// success. Failures are logged and rethrown, so TransferMappingData stops before any
        /// thread is started.
        /// </summary>
        private void RunReaderChannel(Stream sourceStream)
        {
            Tracer.Info("Analyzing mapping DB", this, nameof(RunReaderChannel));

            try
            {
                this.SessionSecondaryContext.SetStage(BackupStages.Reader);
                this.SessionSecondaryContext.TimeKeyPerformanceIndicators.Add(this.readerChannelKpi);
                this.readerChannelKpi.Start();
                using (var secondaryBackupReader = new ChannelSecondaryTargetBackupReader(
                        initialInnerTube: null,
                        mappingDbStream: sourceStream,
                        this.SessionSecondaryContext,
                        this.TargetConcurrencyConfig,
                        (processed, total) => this.RaiseProgressEvent(
                            SecondaryProgressEventArgs.CreateProgress(
                                SecondaryProgressEventArgs.OperationType.Reader,
                                processed,
                                total))))
                {
                    secondaryBackupReader.Run(null);
                }
                SessionSecondaryContext.LogTimings();
                SessionSecondaryContext.SetStage(BackupStages.Writer);
            }
            catch (Exception ex)
            {
                Tracer.Error("Analyzing mapping DB", ex, this, nameof(RunReaderChannel));
                throw;
            }
            finally
            {
                readerChannelKpi.Stop();
                Tracer.Info("Analyzed mapping DB", this, nameof(RunReaderChannel));
            }
        }

        /// <summary>
        /// Runs on its own thread. It raises all payload requests, then ends the writer itself when
        /// nothing was requested, because no TransferBlock call would ever bring the counter to
        /// zero. Errors become Primary error events unless an abort is already in progress.
        /// </summary>
        private void RequestPayloadsThreadMethod()
        {
            Tracer.Info("Requesting Payloads start", this, nameof(RequestPayloadsThreadMethod));

            try
            {
                Bridge localWriter;
                // The writer is created on the other thread, so this polls every 100 ms until it
                // exists and is open, or stops if the writer thread has ended or abort was called.
                // Requests raised before that point would produce blocks that TransferBlock
                // rejects because the channel is closed.
                do
                {
                    localWriter = this.channelWriter;
                    if (localWriter == null || !localWriter.IsOpen)
                    {
                        var writerThread = this.RunWriterChannelThread;
                        if (this.SessionSecondaryContext.AbortCalled || writerThread == null || !writerThread.IsAlive)
                        {
                            Tracer.Info("Writer channel not available, no payloads requested", this, nameof(RequestPayloadsThreadMethod));
                            return;
                        }
                        Tracer.Info($"Waiting for RunWriterChannelThreadMethod to start", this, nameof(RequestPayloadsThreadMethod));
                        Thread.Sleep(100);
                    }
                }
                while (localWriter == null || !localWriter.IsOpen);

                this.RequestPayloads();

                Tracer.Info("Audit payloads requested", this.SessionSecondaryContext.RequestedAuditChecks, this, nameof(RequestPayloadsThreadMethod));

                // With no requested checksums, the null block is the only way the writer's Run
                // learns that input has ended.
                if (this.SessionSecondaryContext.RequestedAuditChecks.ChecksumsCount == 0)
                {
                    // no blocks required, end now
                    Tracer.Info("Signaling RunWriterChannelThreadMethod to end", this,
                        nameof(RequestPayloadsThreadMethod));
                    localWriter.PutBlock(null); // notify end of file (no more payloads)
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(
                    "Requesting Payloads",
                    WrappedException.Unwrap(ex),
                    this,
                    nameof(RequestPayloadsThreadMethod));
                try
                {
                    if (this.SessionSecondaryContext.AbortCalled)
                    {
                        Tracer.Error("Ignoring exception as abort is in progress", this, nameof(RequestPayloadsThreadMethod));
                    }
                    else
                    {
                        this.RaiseProgressEvent(
                                SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.Primary,
                                    ex));
                    }
                }
                catch (Exception raiseEx)
                {
                    Tracer.Error("Error ignored while signaling error", raiseEx, this, nameof(RequestPayloadsThreadMethod));
                }
            }

            finally
            {
                Tracer.Info("Requesting Payloads complete", this, nameof(RequestPayloadsThreadMethod));
            }
        }

        /// <summary>
        /// Null checks on read are turned on only for the Aos and AosPure location types; any other
        /// location type gets false.
        /// </summary>
        private Bridge GetChannelSecondaryTargetBackupWriterInstance()
        {
            bool nullChecksOnRead = this.BackupDescriptor.Location.LocationType == LocationType.AosPure ||
                                    this.BackupDescriptor.Location.LocationType == LocationType.Aos;

            return new ChannelSecondaryTargetBackupWriter(
                innerTube: null,
                this.SessionSecondaryContext,
                this.TargetConcurrencyConfig,
                (processed, total) =>
                    this.RaiseProgressEvent(
                        SecondaryProgressEventArgs.CreateProgress(
                            SecondaryProgressEventArgs.OperationType.Primary,
                            processed,
                            total)),
                nullChecksOnRead);
        }

        /// <summary>
        /// Creates the writer and runs it until the end marker or an error arrives, then finishes
        /// the session. Success raises a Primary completion only when no payload bytes were needed,
        /// then goes through AfterBlockTransferOperation and a final All completion. On failure the
        /// session is still ended with Fail, and only a failure outside an abort sets JobResult and
        /// raises an error.
        /// </summary>
        private void RunWriterChannelThreadMethod()
        {
            Tracer.Info("Starting Channel Secondary Target Backup Writer", this, nameof(RunWriterChannelThreadMethod));
            try
            {
                this.SessionSecondaryContext.SetStage(BackupStages.Transfer);
                // Assigning the field inside the using makes the writer visible to TransferBlock
                // and the request thread while it runs; it is disposed when Run returns or throws.
                using (this.channelWriter = this.GetChannelSecondaryTargetBackupWriterInstance())
                {
                    try
                    {
                        // Subscribed only for the life of Run, so error events raised elsewhere
                        // fail this writer while it runs. The finally block removes the handler
                        // even when Run throws.
                        ProgressEvent += this.PropagateErrorToChannelWriter;
                        this.channelWriter.Run(null);
                    }
                    catch (Exception writerException)
                    {
                        // The exception is put on the bridge only if the bridge has no error yet,
                        // so the first recorded error is kept.
                        if (this.channelWriter.Error == null)
                        {
                            Tracer.Error("Putting error on writer bridge", this, nameof(RunWriterChannelThreadMethod));
                            this.channelWriter.PutError(writerException);
                        }
                        throw;
                    }
                    finally
                    {
                        ProgressEvent -= this.PropagateErrorToChannelWriter;
                    }
                }

                this.SessionSecondaryContext.SetStage(BackupStages.Clearup);
                if (this.SessionSecondaryContext.TotalPayloadBytesRequired == 0)
                {
                    // this completes the secondry target here
                    Tracer.Info("No blocks transferred, raising operation complete", this, nameof(RunWriterChannelThreadMethod));
                    this.RaiseProgressEvent(SecondaryProgressEventArgs.CreateOperationComplete(SecondaryProgressEventArgs.OperationType.Primary, 1));
                }
                else
                {
                    // this completes the secondry target in the AfterBlockTransferOperation method
                    Tracer.Info("Block transfer complete", this, nameof(RunWriterChannelThreadMethod));
                }

                this.AfterBlockTransferOperation();

                this.RaiseProgressEvent(SecondaryProgressEventArgs.CreateOperationComplete(SecondaryProgressEventArgs.OperationType.All, 1));
            }
            catch (Exception ex)
            {
                Tracer.Error(
                    "Channel Secondary Target Backup Writer",
                    WrappedException.Unwrap(ex),
                    this,
                    nameof(RunWriterChannelThreadMethod));

                try
                {
                    if (this.SessionSecondaryContext.AbortCalled)
                    {
                        Tracer.Error("Ignoring exception as abort is in progress", this, nameof(RunWriterChannelThreadMethod));
                        // Under an abort, JobResult was already set by AbortBackup and no error
                        // event is raised, but the session still has to be ended.
                        this.backupResult = this.StoreBackupSession.EndBackupSession(GroundLayerOperationStatus.Fail);
                    }
                    else
                    {
                        this.JobResult = BaseResult.Failed;
                        this.backupResult = this.StoreBackupSession.EndBackupSession(GroundLayerOperationStatus.Fail);
                        this.RaiseProgressEvent(
                            SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.Primary, ex));
                    }
                }
                catch (Exception raiseEx)
                {
                    Tracer.Error("Error ignored while signaling error", raiseEx, this, nameof(RunWriterChannelThreadMethod));
                }
            }
            finally
            {
                Tracer.Info("Channel Secondary Target Backup Writer Complete", this, nameof(RunWriterChannelThreadMethod));
            }
        }

        /// <summary>
        /// Files are finished first, then retention runs, and the session is ended with the
        /// retention status, so a retention Warning is recorded in the session and in JobResult.
        /// The last step raises the Retention completion event.
        /// </summary>
        private void AfterBlockTransferOperation()
        {
            Tracer.Info("Block transfer complete, calling FinishAllFilesBackup", this, nameof(this.AfterBlockTransferOperation));
            this.backupOperationSummary = this.StoreBackupSession.FinishAllFilesBackup();


            Tracer.Info("PerformInlineRetention", this, nameof(this.AfterBlockTransferOperation));
            this.RaiseProgressEvent(SecondaryProgressEventArgs.CreateMarquee(SecondaryProgressEventArgs.OperationType.Retention));
            GroundLayerOperationStatus retentionStatus = this.PerformInlineRetention();

            Tracer.Info($"Calling end backup session with status {retentionStatus}", this, nameof(this.AfterBlockTransferOperation));
            this.backupResult = this.StoreBackupSession.EndBackupSession(retentionStatus);

            this.JobResult = OperationResultMapper.ToBaseResult(retentionStatus);

            this.RaiseProgressEvent(SecondaryProgressEventArgs.CreateOperationComplete(SecondaryProgressEventArgs.OperationType.Retention, 1));
        }

        /// <summary>
        /// Handles ProgressEvent only while the writer runs; events without an error are ignored.
        /// Exceptions from PutError are logged and swallowed so that raising an event never throws
        /// through this handler.
        /// </summary>
        private void PropagateErrorToChannelWriter(object sender, SecondaryProgressEventArgs evt)
        {
            if (evt.Error != null)
            {
                try
                {
                    Tracer.Info("Propagating error to writer channel", this, nameof(PropagateErrorToChannelWriter));
                    this.channelWriter?.PutError(evt.Error);
                    Tracer.Info("Propagated", this, nameof(PropagateErrorToChannelWriter));
                }
                catch (Exception ex)
                {
                    Tracer.Error("Failed to put error on writer channel", ex, this, nameof(PropagateErrorToChannelWriter));
                }
            }
        }

        /// <summary>
        /// Opens the existing incomplete-blocks database and raises one request per unique
        /// checksum, giving the source file id and offset so the caller can read that payload. Each
        /// requested checksum is tracked for auditing. AbortCalled is checked after each request,
        /// and on abort the writer is failed and the loop stops.
        /// </summary>
        private void RequestPayloads()
        {
            using (var db = new IncompleteBlocksDatabase(this.SessionSecondaryContext.IncompleteBlocksDbPath))
            {
                db.Open(FileMode.Open);
                foreach (BlockInfo blockInfo in db.ReadAllUniqueFileChecksums())
                {
                    this.RaiseBlockRequestEvent(
                            new BlockTransferBackupEventArgs(blockInfo.SourceFileId, blockInfo.OffsetInSource)
                        );

                    this.SessionSecondaryContext.RequestedAuditChecks.TrackNotThreadSafe(blockInfo.SharedBlock.PlaintextChecksum);

                    if (this.SessionSecondaryContext.AbortCalled)
                    {
                        Tracer.Info("Requesting Payloads aborting", this, nameof(RequestPayloads));

                        try
                        {
                            this.channelWriter?.PutError(new Exception("ALTERR_AOS_CLIENTERROR_001"));
                        }
                        catch (Exception ex)
                        {
                            Tracer.Error("Error while putting error on WriterChannel", ex, this, nameof(RequestPayloads));
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Converts the gigabyte limit to bytes and throws an error key with both sizes when the
        /// required payload bytes are larger than the limit. It is called only for non-first
        /// backups, and a limit of zero or below skips the check.
        /// </summary>
        private void CheckSeedingThreshold(int seedingThresholdInGb)
        {

            Tracer.Info($"Checking seeding threshold. Limit = {seedingThresholdInGb} GB", this,
                    nameof(CheckSeedingThreshold));
            if (seedingThresholdInGb > 0)
            {
                // The 1024L literal makes the product a long before multiplying, so large limits
                // do not overflow int. For example, 5 GB becomes 5 × 1024 × 1024 × 1024 =
                // 5,368,709,120 bytes.
                long seedingThresholdInBytes = seedingThresholdInGb * 1024L;
                seedingThresholdInBytes *= 1024;
                seedingThresholdInBytes *= 1024;

                Tracer.Info($"Seeding threshold in bytes = {seedingThresholdInBytes}", this,
                    nameof(CheckSeedingThreshold));

                // This compares the raw payload total, before the compression and leeway
                // adjustments used by the free-space check.
                long spaceRequired = (long)this.SessionSecondaryContext.TotalPayloadBytesRequired;
                Tracer.Info($"Size Required: {spaceRequired}", this, nameof(CheckSeedingThreshold));
                if (spaceRequired > seedingThresholdInBytes)
                {
                    Tracer.Info($"Threshold exceeded", this, nameof(CheckSeedingThreshold));
                    Tracer.Info(
                        $"Non manual trigger type not supported. Size Required: {spaceRequired}, Seeding Threshold: {seedingThresholdInBytes}",
                        this, nameof(CheckSeedingThreshold));
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_015" + "|^|" +
                                        StringUtilities.ConvertToSizeString(spaceRequired) + "|^|" +
                                        StringUtilities.ConvertToSizeString(seedingThresholdInBytes));
                }
            }

        }
    }
}
