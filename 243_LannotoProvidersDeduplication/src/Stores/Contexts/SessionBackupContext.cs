/*
 * Collects per-file backup statistics and routes block lookups, writes and heals to the store
 * backup session for one backup session. Callers frame each source file with BeginFileBackup and
 * EndFileBackup, which open and close a fresh statistics record, match the file against the
 * previous mapping database on incremental runs, and start and end replication for that file.
 * Between those calls the block methods update the current StatsFile. A delta manager is created
 * lazily for change-tracked sources, kept for later files and released in Dispose.
 */
namespace Lannoto.Providers.Deduplication.Stores.Contexts;

using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.OptionSupport;
using BlockInfo = Lannoto.Common.DataTransfer.Core.BlockInfo;
using BlockShared = Lannoto.Common.DataTransfer.Core.BlockShared;

internal class SessionBackupContext : IDisposable
{
    public readonly IVmReplicationSourceManager ReplicationSourceManager;
    internal readonly Telemetry telemetry;
    public BackupStatistics StatsFile;
    private readonly IBackupOptions backupOptions;
    private readonly IConcurrencyConfig concurrencyConfig;
    private readonly ITubeControllerOptions tubeControllerOptions;
    private readonly IStoreBackupSession storeBackupSession;
    /// <summary>
    /// Null until the first file that needs delta tracking; from then on the same instance serves
    /// every later file until Dispose.
    /// </summary>
    private DeltaManagerPrimary deltaManager;
    private readonly BackupDescriptor backupDescriptor;
    /// <summary>
    /// Reset at the start of each matching attempt, so it only holds the entry found for the
    /// current file.
    /// </summary>
    internal SourceFile prevMappingDbSourceFile;

    public Type SplitterType { get; private set; }
    public BlockSizeParameters BlockSizeParameters { get; private set; }

    public SourceFile PrevMappingDbSourceFile => prevMappingDbSourceFile;

    public readonly IList<BackupStatistics> StatsAllFiles = new List<BackupStatistics>();

    public SessionBackupContext(
        IBackupOptions backupOptions,
        IConcurrencyConfig concurrencyConfig,
        ITubeControllerOptions tubeControllerOptions,
        BackupDescriptor backupDescriptor,
        IList<ExtendedStoreSourceDescriptor> sourceDescriptors,
        IStoreBackupSession storeBackupSession,
        IVmReplicationSourceManager replicationSourceManager,
        BlockSizeParameters blockSizeParameters,
        Telemetry telemetry)
    {
        this.backupOptions = backupOptions;
        this.concurrencyConfig = concurrencyConfig;
        this.tubeControllerOptions = tubeControllerOptions;
        this.storeBackupSession = storeBackupSession;
        // Only the replication manager is rejected when null; the other arguments are stored as
        // given.
        this.ReplicationSourceManager = replicationSourceManager ?? throw new ArgumentNullException(nameof(replicationSourceManager));
        this.backupDescriptor = backupDescriptor;
        this.telemetry = telemetry;
        // The estimate is only logged; with no descriptors it logs zero.
        var estimatedSize = sourceDescriptors == null ? 0 : Estimate.StorageSpaceRequired(sourceDescriptors, false);
        Tracer.Info($"Estimated total source size: {estimatedSize:N0}", this);
        this.BlockSizeParameters = blockSizeParameters;
    }

    public IBackupOptions BackupOptions => this.backupOptions;
    public IConcurrencyConfig ConcurrencyConfig => this.concurrencyConfig;
    public ITubeControllerOptions TubeControllerOptions => this.tubeControllerOptions;

    /// <summary>
    /// True only for incremental sources whose change range type is WinChangeTracker or VmcDiffIn;
    /// a first backup never tracks deltas.
    /// </summary>
    internal bool ShouldTrackDelta(ExtendedStoreSourceDescriptor sourceDescriptor) => !sourceDescriptor.FirstBackup && (sourceDescriptor.ChangeRangeType == ChangeRangeTypes.WinChangeTracker || sourceDescriptor.ChangeRangeType == ChangeRangeTypes.VmcDiffIn);

    /// <summary>
    /// Needs a prior BeginFileBackup that passed ShouldTrackDelta, since deltaManager stays null
    /// until then.
    /// </summary>
    public void TrackDelta(BlockInfo block) => this.deltaManager.TrackDelta(block);

    /// <summary>
    /// Counts the block for the current file and then classifies it from the flags and lookup state
    /// left on the block after the store lookup.
    /// </summary>
    public void LookupBlock(BlockInfo block)
    {
        this.StatsFile.TrackBlockLength(block);
        if (block.SameAsPreviousVersion || block.IsBlankFragment)
        {
            this.StatsFile.TrackSameAsPrevVersionBlock(block.SharedBlock.PlaintextLength);
        }

        this.storeBackupSession.LookupBlock(block);

        // Blank blocks are looked up and length-counted but get no duplicate or first-seen count.
        if (block.IsBlank)
        {
            return;
        }

        // A block already met in this session counts as an in-memory duplicate whatever its lookup
        // state; any other state not listed here adds no counter.
        if (block.AlreadyEncountered)
        {
            this.StatsFile.IncrementDuplicateBlocksInMemory();
        }
        else if (block.SharedBlock.DedupLookupState == Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.DeduplicatedInPrevious)
        {
            this.StatsFile.IncrementDuplicateBlocksInPreviousMapping();
        }
        else if (block.SharedBlock.DedupLookupState == Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.DeduplicatedInDedupService)
        {
            this.StatsFile.IncrementDuplicateBlocksInDedupService();
        }
        else if (block.SharedBlock.DedupLookupState == Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.NewBlock)
        {
            this.StatsFile.IncrementFirstEncounteredBlocks();
        }
    }

    public void WriteBlock(BlockInfo block)
    {
        // Only a Written result counts as a treated block; any other result leaves the statistics
        // unchanged.
        if (WriteBlockResult.Written == this.storeBackupSession.WriteBlock(block))
        {
            this.StatsFile.TrackTreatedBlock(block);
        }
    }

    public void BeginFileBackup(ExtendedStoreSourceDescriptor sourceDescriptor, BlockSizeParameters blockSizeParameters)
    {
        // StatsFile must be set before any block call for the file, because those calls write to
        // it directly.
        this.StatsFile = new(blockSizeParameters, sourceDescriptor);
        this.StatsFile.StartOperation();
        this.StatsAllFiles.Add(this.StatsFile);

        this.StatsFile.TrackTotalSize(sourceDescriptor.SourceSize);

        // The session-level flag decides whether the previous mapping is consulted; the per-source
        // flag is checked again inside.
        if (!this.backupDescriptor.FirstBackup)
        {
            this.FetchPrevMappingDatabaseAndMatchSourceFile(sourceDescriptor);
        }

        if (this.ShouldTrackDelta(sourceDescriptor))
        {
            if (this.deltaManager == null)
            {
                this.deltaManager = new(this, this.storeBackupSession);
            }

            this.deltaManager.BeginFileBackup(sourceDescriptor);
        }

        this.ReplicationSourceManager.StartFileReplication(sourceDescriptor.OriginalPath);
    }

    public void HealBlock(BlockInfo block)
    {
        var result = this.storeBackupSession.HealBlock(block);
        if (result)
        {
            this.StatsFile.IncrementBlocksHealedByThisBackup();
        }
    }

    /// <summary>
    /// On a match, stores the previous-version source entry whose file name equals the source's
    /// original path, ignoring case.
    /// </summary>
    public void FetchPrevMappingDatabaseAndMatchSourceFile(ExtendedStoreSourceDescriptor sourceDescriptor)
    {
        this.prevMappingDbSourceFile = null;

        var prevMappingDb = this.storeBackupSession.GetPreviousMappingFile();

        // The previous mapping file is fetched even when this source is new, but no match is
        // attempted.
        if (sourceDescriptor.FirstBackup)
        {
            Tracer.Info("New source file", this);
            return;
        }

        try
        {
            // First throws when no entry matches; the error is logged and rethrown, so
            // BeginFileBackup fails for that file.
            this.prevMappingDbSourceFile = prevMappingDb.GetSourceFiles().First(x => StringComparer.OrdinalIgnoreCase.Equals(x.Filename, sourceDescriptor.OriginalPath));
            Tracer.Info("Found previous mapping source file", this.prevMappingDbSourceFile, this);
        }
        catch (Exception e)
        {
            Tracer.Error("Failed to match previous version source file", e, this);
            throw;
        }
    }

    public void SetSplitterType(Type splitterType) => this.SplitterType = splitterType;

    /// <summary>
    /// Closes the current file: ends delta tracking, stops timing, applies the interim adjustment
    /// and attaches replication transfer statistics.
    /// </summary>
    public void EndFileBackup()
    {
        if (this.deltaManager != null)
        {
            this.deltaManager.EndFileBackup();
        }

        if (this.StatsFile != null)
        {
            this.StatsFile.StopOperation();
            // The adjustment depends on SetSplitterType having been called for this file, since
            // the type is cleared at the end of each file.
            if (this.SplitterType == typeof(TubeStreamSplitterInterim))
            {
                Tracer.Info("Adjusting statistics for interim backup", this);
                this.StatsFile.AdjustStatisticsForInterim();
            }

            if (null != this.ReplicationSourceManager)
            {
                var stats = this.ReplicationSourceManager.EndCurrentFileReplication();
                this.StatsFile.AddReplicationTransmissionStatistics(stats);
            }

            // Cleared so a repeated call does not stop the operation or add replication statistics
            // twice.
            this.StatsFile = null;
        }

        this.SplitterType = null;
    }

    public void Dispose()
    {
        // Disposing twice is harmless because the field is nulled after the first call.
        if (this.deltaManager != null)
        {
            this.deltaManager.Dispose();
            this.deltaManager = null;
        }
    }
}
