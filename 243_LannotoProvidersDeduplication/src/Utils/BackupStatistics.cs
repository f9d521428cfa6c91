/*
 * Collects block-level counters for a deduplicating backup of one source, or for the sum over
 * many, and renders them as an aligned text report. During a run, callers classify each block with
 * TrackBlockLength, record the total bytes with TrackTotalSize, and count treated, unchanged,
 * duplicate, healed and first-seen blocks through the other Track and Increment methods; most
 * counters are updated with Interlocked or concurrent statistics so worker threads can share one
 * instance. StartOperation and StopOperation bracket the run, and StopOperation also folds the
 * replication statistics gathered per thread into one summary. Aggregate merges per-file instances
 * into one, and RenderTo prints counts and percentages against the block total and the byte total.
 */
namespace Lannoto.Providers.Deduplication.Utils
{
    using Lannoto.Base.Utilities;
    using Lannoto.Base.Utilities.String;
    using Lannoto.Common.DataTransfer.Core;
    using Lannoto.Common.Tracing.Formatters;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Replication.Statistics;
    using Lannoto.Providers.Deduplication.Contracts;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    public class BackupStatistics : IRenderable
    {
        /// <summary>
        /// Optional; when set, RenderTo prints its original path as the first line, and instances
        /// built by Aggregate never set it.
        /// </summary>
        public readonly ExtendedStoreSourceDescriptor SourceDescriptor;

        /// <summary>
        /// Blocks reported as identical to the previous version; it is also the base that
        /// DeltaBlocks subtracts from the totals.
        /// </summary>
        private readonly SimpleConcurrentStatistic sameAsPrevVersionBlocks = new SimpleConcurrentStatistic(0, 0);
        public readonly SimpleConcurrentStatistic SanityCheckedBlocks = new SimpleConcurrentStatistic(0, 0);
        public readonly SimpleConcurrentStatistic TreatedBlocks = new SimpleConcurrentStatistic(0, 0);

        private readonly SimpleConcurrentStatistic inactiveBlocks = new SimpleConcurrentStatistic(0, 0);
        private readonly SimpleConcurrentStatistic zeroBlocks = new SimpleConcurrentStatistic(0, 0);

        /// <summary>
        /// Blank blocks are tracked here (count and bytes) when the block is marked inactive, and
        /// in zeroBlocks otherwise.
        /// </summary>
        public readonly ConcurrentStatistic OtherBlockSizes = new ConcurrentStatistic();
        /// <summary>
        /// Non-blank blocks shorter than the minimum block size.
        /// </summary>
        private readonly SimpleConcurrentStatistic lastBlockSizes = new SimpleConcurrentStatistic(0, 0);

        /// <summary>
        /// Created by StartOperation; while it is null, Duration falls back to the value assigned
        /// through its setter.
        /// </summary>
        private Stopwatch durationWatch;
        private TimeSpan durationActual;
        private TimeSpan checkpointDuration = TimeSpan.Zero;
        /// <summary>
        /// Filled from several threads by AddReplicationStatistics under a lock on this list, and
        /// read once by StopOperation.
        /// </summary>
        private readonly IList<ReplicationSourceBlocksStatistics> replicationThreadsStatistics = new List<ReplicationSourceBlocksStatistics>();

        public bool IsSecondaryBackup = false;
        public bool RenderSanityCheckedBlocksStatistics = false;

        /// <summary>
        /// Computed on first read and then reused, so it reflects the counters at that moment and
        /// later tracking does not change it. Example: 100 total blocks over 1,000,000 bytes with
        /// 70 unchanged blocks of 700,000 bytes gives 30 changed blocks and 300,000 bytes.
        /// </summary>
        public SimpleConcurrentStatistic DeltaBlocks => cachedDeltaBlocks ?? (cachedDeltaBlocks = new SimpleConcurrentStatistic(TotalBlocks - sameAsPrevVersionBlocks.N, Math.Abs(totalSize - sameAsPrevVersionBlocks.Sum)));

        /// <summary>
        /// Total number of tracked blocks
        /// </summary>
        private int TotalBlocks => zeroBlocks.N + minLengthBlocks + maxLengthBlocks + OtherBlockSizes.N + lastBlockSizes.N + inactiveBlocks.N;
        /// <summary>
        /// Exact minimum and maximum sized blocks keep only a count, since their byte total is the
        /// count times the fixed size.
        /// </summary>
        private int minLengthBlocks;
        private int maxLengthBlocks;
        private int firstEncounteredBlocks;
        private int duplicateBlocksInMemory;
        private int duplicateBlocksInPreviousMapping;
        private int duplicateBlocksInDedupService;

        private long sanityCheckedTreatedLength;
        private long treatedTreatedLength;
        private long totalSize;
        private long totalPerFileDurationTicks;

        /// <summary>
        /// The total treated length of the treated blocks + the size of a header for each treated block
        /// </summary>
        public long WrittenToRawDataFile => treatedTreatedLength + (long)TreatedBlocks.N * 4 * 16; //64 bytes of header per block

        /// <summary>
        /// aggregated value of uncompressed block sizes of <see cref="TreatedBlocks"/>
        /// </summary>
        public long UncompressedWrittenToRawDataFile => TreatedBlocks.Sum;

        private readonly BlockSizeParameters blockSizeParameters;
        /// <summary>
        /// blockSizeParameters may be null, which is what Aggregate passes for an empty list;
        /// RenderTo then skips the min, max and other length lines.
        /// </summary>
        public BackupStatistics(BlockSizeParameters blockSizeParameters, ExtendedStoreSourceDescriptor source = null)
        {
            this.blockSizeParameters = blockSizeParameters;
            SourceDescriptor = source;
        }

        public void StartOperation()
        {
            durationWatch = new Stopwatch();
            durationWatch.Start();
        }

        public void StopOperation()
        {
            durationWatch?.Stop();

            // AddReplicationTransmissionStatistics does nothing until this has run, because the
            // summary it adds to is created here.
            this.replicationSummaryStatistics = ReplicationSourceBlockStatisticsSummary.Compute(this.replicationThreadsStatistics);
        }

        public void AddReplicationTransmissionStatistics(ReplicationDataTransmitterStatisticsSummary transmitterSummary)
        {
            this.replicationSummaryStatistics?.AddReplicationTransmissionStatistics(transmitterSummary);
        }

        /// <summary>
        /// The bytes of totalSize not accounted for by any length category are added to the
        /// unchanged-block statistic, followed by removing a value of 0. Min and max blocks are
        /// costed as count times block size. Example: totalSize 1,000 with zero 100, 2 min blocks
        /// of 100, 1 max block of 300, other 150, last 50 and inactive 0 adds 1,000 − 100 − 200 −
        /// 300 − 150 − 50 = 200.
        /// </summary>
        public void AdjustStatisticsForInterim()
        {
            this.sameAsPrevVersionBlocks.AddValue(
                totalSize - zeroBlocks.Sum - (long)minLengthBlocks * blockSizeParameters.MinBlockSize -
                (long)maxLengthBlocks * blockSizeParameters.MaxBlockSize - (long)OtherBlockSizes.Sum -
                lastBlockSizes.Sum - inactiveBlocks.Sum);
            sameAsPrevVersionBlocks.RemoveValue(0);
        }

        /// <summary>
        /// Each block falls into exactly one category, and the sum of the category counts is
        /// TotalBlocks.
        /// </summary>
        internal void TrackBlockLength(BlockInfo block)
        {
            // Blank blocks are counted by their plaintext length and never reach the size
            // comparisons below.
            if (block.IsBlank)
            {
                if (block.IsInactive)
                {
                    inactiveBlocks.AddValue(block.PlaintextLength);
                }
                else
                {
                    zeroBlocks.AddValue(block.PlaintextLength);
                }
                return;
            }

            // Exact matches are tested before the greater-than test, so a block of exactly the
            // maximum length counts as max and not as other. Example: with min 4,096 and max
            // 65,536, a length of 10,000 goes to OtherBlockSizes and 1,000 goes to lastBlockSizes.
            if (block.PlaintextLength == this.blockSizeParameters.MinBlockSize)
            {
                Interlocked.Increment(ref minLengthBlocks);
            }
            else if (block.PlaintextLength == this.blockSizeParameters.MaxBlockSize)
            {
                Interlocked.Increment(ref maxLengthBlocks);
            }
            else if (block.PlaintextLength > this.blockSizeParameters.MinBlockSize)
            {
                OtherBlockSizes.AddValue(block.PlaintextLength);
            }
            else
            {
                lastBlockSizes.AddValue(block.PlaintextLength);
            }
        }

        internal void TrackSameAsPrevVersionBlock(int plaintextLength)
        {
            this.sameAsPrevVersionBlocks.AddValue(plaintextLength);
        }

        /// <summary>
        /// Adds the sanity checked blocks statistics of the given <paramref name="summary"/>
        /// </summary>
        internal void AggregateFrom(Lannoto.Store.Contracts.Operations.Backup.BackupOperationSummary summary)
        {
            // The summary's count and sum are wrapped in a statistic so they merge through the
            // same Add used for per-file aggregation.
            this.SanityCheckedBlocks.Add(new SimpleConcurrentStatistic(summary.SanityCheckedBlocks.Count, summary.SanityCheckedBlocks.Sum));
            Interlocked.Add(ref this.sanityCheckedTreatedLength, summary.SanityCheckedBlocksTreatedLength);
        }

        internal void TrackTreatedBlock(BlockInfo block)
        {
            TreatedBlocks.AddValue(block.PlaintextLength);
            // The plaintext length feeds TreatedBlocks and the treated length feeds
            // treatedTreatedLength; RenderTo divides the second by the first as the compression
            // ratio.
            Interlocked.Add(ref treatedTreatedLength, block.TreatedLength);
        }

        internal void IncrementFirstEncounteredBlocks() => Interlocked.Increment(ref firstEncounteredBlocks);
        internal void IncrementDuplicateBlocksInMemory() => Interlocked.Increment(ref duplicateBlocksInMemory);
        internal void IncrementDuplicateBlocksInPreviousMapping() => Interlocked.Increment(ref duplicateBlocksInPreviousMapping);
        internal void IncrementDuplicateBlocksInDedupService() => Interlocked.Increment(ref duplicateBlocksInDedupService);

        internal void TrackCheckpointDuration(TimeSpan duration) => checkpointDuration += duration;

        public void AddReplicationStatistics(ReplicationSourceBlocksStatistics repStat)
        {
            // Several replication threads may report at once, and List is not safe for concurrent
            // Add.
            lock (this.replicationThreadsStatistics)
            {
                this.replicationThreadsStatistics.Add(repStat);
            }
        }

        /// <summary>
        /// Merges each per-file instance into accumulator, or into a new instance that uses the
        /// first file's block size parameters. Every per-file instance must have had StartOperation
        /// called, because its stopwatch is read directly. Stopwatch ticks are summed raw and
        /// converted to TimeSpan ticks once at the end. SourceDescriptor, the replication
        /// statistics, the healed-block count and the two render flags are not carried over.
        /// </summary>
        internal static BackupStatistics Aggregate(IList<BackupStatistics> fileStats, TimeSpan totalDuration, BackupStatistics accumulator = null)
        {
            var first = fileStats.FirstOrDefault();
            var init = accumulator ?? new BackupStatistics(first?.blockSizeParameters);

            BackupStatistics res =
                fileStats.Aggregate<BackupStatistics, BackupStatistics>(init, (BackupStatistics acc, BackupStatistics perFile) =>
                {
                    acc.sameAsPrevVersionBlocks.Add(perFile.sameAsPrevVersionBlocks);
                    acc.SanityCheckedBlocks.Add(perFile.SanityCheckedBlocks);
                    acc.TreatedBlocks.Add(perFile.TreatedBlocks);

                    acc.zeroBlocks.Add(perFile.zeroBlocks);
                    acc.minLengthBlocks += perFile.minLengthBlocks;
                    acc.maxLengthBlocks += perFile.maxLengthBlocks;

                    acc.OtherBlockSizes.Add(perFile.OtherBlockSizes);
                    acc.lastBlockSizes.Add(perFile.lastBlockSizes);

                    acc.firstEncounteredBlocks += perFile.firstEncounteredBlocks;
                    acc.duplicateBlocksInMemory += perFile.duplicateBlocksInMemory;
                    acc.duplicateBlocksInPreviousMapping += perFile.duplicateBlocksInPreviousMapping;
                    acc.duplicateBlocksInDedupService += perFile.duplicateBlocksInDedupService;

                    acc.sanityCheckedTreatedLength += perFile.sanityCheckedTreatedLength;
                    acc.treatedTreatedLength += perFile.treatedTreatedLength;
                    acc.totalSize += perFile.totalSize;

                    acc.totalPerFileDurationTicks += perFile.durationWatch.ElapsedTicks;
                    acc.inactiveBlocks.Add(perFile.inactiveBlocks);

                    acc.checkpointDuration += perFile.checkpointDuration;
                    return acc;
                });

            // A new accumulator has no stopwatch, so this value is what Duration returns.
            res.Duration = totalDuration;
            res.totalPerFileDurationTicks = LannotoConverter.StopwatchTicksToTimeSpanTicks(res.totalPerFileDurationTicks);
            return res;
        }

        public TimeSpan Duration
        {
            get
            {
                // A stopped stopwatch still reports its elapsed time, so after StartOperation the
                // setter's value is ignored.
                return durationWatch == null ? durationActual : durationWatch.Elapsed;
            }
            set
            {
                durationActual = value;
            }
        }

        private SimpleConcurrentStatistic cachedDeltaBlocks = null;

        private long blocksHealedByThisBackup;

        public void RenderTo(IndentedTextWriter writer)
        {
            // Read once so every percentage in the report shares the same denominator even if
            // tracking continues on other threads.
            var totalBlocks = TotalBlocks;
            if (SourceDescriptor != null)
            {
                writer.WriteLine("	File:              " + SourceDescriptor.OriginalPath);
            }
            writer.WriteLine("	Total blocks:      {0,12:N0} {1,17}", totalBlocks, StringUtilities.FormatBytesAsHumanReadable(totalSize));
            writer.WriteLine("	Inactive:          {0,12:N0} {1,5:P0} {2,11} {3,5:P0}", inactiveBlocks.N, inactiveBlocks.N / (double)totalBlocks, StringUtilities.FormatBytesAsHumanReadable(inactiveBlocks.Sum), inactiveBlocks.Sum / (double)totalSize);

            writer.WriteLine("	Zero #:            {0,12:N0} {1,5:P0} {2,11} {3,5:P0}", zeroBlocks.N, zeroBlocks.N / (double)totalBlocks, StringUtilities.FormatBytesAsHumanReadable(zeroBlocks.Sum), zeroBlocks.Sum / (double)totalSize);
            if (this.blockSizeParameters != null)
            {
                writer.WriteLine("	Min Length #:      {0,12:N0} {1,5:P0} {2,11}", minLengthBlocks, minLengthBlocks / (double)totalBlocks, "×" + StringUtilities.FormatBytesAsHumanReadable(blockSizeParameters.MinBlockSize));
                writer.WriteLine("	Max Length #:      {0,12:N0} {1,5:P0} {2,11}", maxLengthBlocks, maxLengthBlocks / (double)totalBlocks, "×" + StringUtilities.FormatBytesAsHumanReadable(blockSizeParameters.MaxBlockSize));
                writer.WriteLine("	Other Length #:    {0,12:N0} {1,5:P0} {2,11} {3,5:P0}", OtherBlockSizes.N, OtherBlockSizes.N / (double)totalBlocks, StringUtilities.FormatBytesAsHumanReadable((long)OtherBlockSizes.Sum), OtherBlockSizes.Sum / totalSize);
                // Mean and standard deviation are printed only when more than one block has an
                // other length. The expected mean shown next to it is the midpoint of the block
                // size limits, for example (4,096 + 65,536) / 2 = 34,816.
                if (OtherBlockSizes.N > 1)
                {
                    var expectedMeanSize = (blockSizeParameters.MinBlockSize + blockSizeParameters.MaxBlockSize) / 2;
                    writer.WriteLine("	  -> Mean Length:  {0,12}       {1,11}", StringUtilities.FormatBytesAsHumanReadable((long)OtherBlockSizes.Mean), "×" + StringUtilities.FormatBytesAsHumanReadable(expectedMeanSize));
                    writer.WriteLine("	  -> Length S.D.:  {0,12}", StringUtilities.FormatBytesAsHumanReadable((long)OtherBlockSizes.PopulationStandardDeviation));
                }
            }
            // Short blocks get a count and a byte total but no percentage.
            if (lastBlockSizes.N > 0)
            {
                writer.WriteLine("	Last block size:   {0,12:N0}       {1,11}", lastBlockSizes.N, StringUtilities.FormatBytesAsHumanReadable(lastBlockSizes.Sum));
            }

            writer.WriteLine("	Unchanged blocks:  {0,12:N0} {1,5:P0} {2,11} {3,5:P0}", sameAsPrevVersionBlocks.N, sameAsPrevVersionBlocks.N / (double)totalBlocks, StringUtilities.FormatBytesAsHumanReadable(sameAsPrevVersionBlocks.Sum), sameAsPrevVersionBlocks.Sum / (double)totalSize);
            SimpleConcurrentStatistic deltaBlocks = DeltaBlocks;
            writer.WriteLine("	Changed blocks:    {0,12:N0} {1,5:P0} {2,11} {3,5:P0}", deltaBlocks.N, deltaBlocks.N / (double)totalBlocks, StringUtilities.FormatBytesAsHumanReadable(deltaBlocks.Sum), deltaBlocks.Sum / (double)totalSize);

            writer.WriteLine("	Treated blocks:    {0,12:N0} {1,5:P0}", TreatedBlocks.N, TreatedBlocks.N / (double)totalBlocks);

            if (TreatedBlocks.N > 0)
            {
                writer.WriteLine("	  -> Plain Length: {0,12:N0}", StringUtilities.FormatBytesAsHumanReadable(TreatedBlocks.Sum));
                // The percentage is treated bytes over plaintext bytes, so 40,000 treated from
                // 100,000 plain shows 40%.
                writer.WriteLine("	  -> Treated Len.: {0,12:N0} {1,5:P0} compression ratio", StringUtilities.FormatBytesAsHumanReadable(treatedTreatedLength), treatedTreatedLength / (double)TreatedBlocks.Sum);
            }
            if (RenderSanityCheckedBlocksStatistics)
            {
                writer.WriteLine("	Sanity chk blocks: {0,12:N0} {1,5:P0}", SanityCheckedBlocks.N, SanityCheckedBlocks.N / (double)totalBlocks);
                if (SanityCheckedBlocks.N > 0)
                {
                    writer.WriteLine("	  -> Plain Length: {0,12:N0}", StringUtilities.FormatBytesAsHumanReadable(SanityCheckedBlocks.Sum));
                    writer.WriteLine("	  -> Treated Len.: {0,12:N0} {1,5:P0}", StringUtilities.FormatBytesAsHumanReadable(sanityCheckedTreatedLength), sanityCheckedTreatedLength / (double)SanityCheckedBlocks.Sum);
                }
            }
            // Uses WrittenToRawDataFile, which includes the 64-byte per-block headers, relative to
            // the total uncompressed size.
            writer.WriteLine("	Transmit w/ hdrs:  {0,12:N0} {1,5:P0} of total uncompressed size", StringUtilities.FormatBytesAsHumanReadable(WrittenToRawDataFile), WrittenToRawDataFile / (double)totalSize);

            writer.WriteLine("	Dup. in memory:        {0,12:N0} {1,5:P0}", duplicateBlocksInMemory, duplicateBlocksInMemory / (double)totalBlocks);

            writer.WriteLine("	Dup. in Prev Mapping:  {0,12:N0} {1,5:P0}", duplicateBlocksInPreviousMapping, duplicateBlocksInPreviousMapping / (double)totalBlocks);

            writer.WriteLine("	Dup. in dedup svc:     {0,12:N0} {1,5:P0}", duplicateBlocksInDedupService, duplicateBlocksInDedupService / (double)totalBlocks);

            writer.WriteLine("	First encountered:     {0,12:N0} {1,5:P0}", firstEncounteredBlocks, firstEncounteredBlocks / (double)totalBlocks);

            TimeSpan duration = Duration;
            writer.WriteLine("	Actual duration:   {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(duration));
            // The per-100-blocks figures are guarded by this test so an empty source does not
            // divide by zero. Example: 2 s over 400 blocks is 20,000,000 ticks × 100 / 400 =
            // 5,000,000 ticks, or 0.5 s.
            if (totalBlocks > 0)
            {
                writer.WriteLine("	  -> / 100 blocks: {0,12}", StringUtilities.FormatTicksAsHumanReadable(duration.Ticks * 100 / totalBlocks));
            }

            // Checkpoint time is shown as a share of the overall duration.
            writer.WriteLine("	Checkpoint(s):     {0,12} {1,5:P0}", StringUtilities.FormatTimeSpanAsHumanReadable(checkpointDuration), checkpointDuration.Ticks / (double)duration.Ticks);

            // totalPerFileDurationTicks is only set by Aggregate, so this section appears for
            // aggregated statistics and is hidden when IsSecondaryBackup is set.
            if (!IsSecondaryBackup && totalPerFileDurationTicks > 0) //Print this only per-disk in VBO 
            {
                writer.WriteLine("	Total duration:    {0,12} {1,5:P0}", StringUtilities.FormatTicksAsHumanReadable(totalPerFileDurationTicks), totalPerFileDurationTicks / (double)duration.Ticks);

                if (totalBlocks > 0)
                {
                    writer.WriteLine("	  -> / 100 blocks: {0,12}", StringUtilities.FormatTicksAsHumanReadable(totalPerFileDurationTicks * 100 / totalBlocks));
                }

                // Overhead is wall-clock duration minus the summed per-file durations. Example: 10
                // s overall with 8 s of per-file time gives 2 s, or 20%.
                long overheadTicks = duration.Ticks - totalPerFileDurationTicks;
                writer.WriteLine("	Overheads duration:{0,12} {1,5:P0}", StringUtilities.FormatTicksAsHumanReadable(overheadTicks), overheadTicks / (double)duration.Ticks);
                if (totalBlocks > 0)
                {
                    writer.WriteLine("	  -> / 100 blocks: {0,12}", StringUtilities.FormatTicksAsHumanReadable(overheadTicks * 100 / totalBlocks));
                }
            }

            writer.WriteLine("	Current backup bad blocks healed by this backup:    {0,12:N0}", blocksHealedByThisBackup);
        }

        internal void TrackTotalSize(long size)
        {
            // Interlocked keeps the byte total exact when several threads report sizes for the
            // same instance.
            Interlocked.Add(ref totalSize, size);
        }

        internal void IncrementBlocksHealedByThisBackup()
        {
            Interlocked.Increment(ref blocksHealedByThisBackup);
        }

        /// <summary>
        /// Null until StopOperation computes it from the per-thread replication statistics.
        /// </summary>
        public ReplicationSourceBlockStatisticsSummary replicationSummaryStatistics;
    }
}
