/*
 * Expands each block from the inner tube into every source position that shares its content, so a
 * payload loaded once can serve each deduplicated offset. On the Prepare state it opens the
 * blocks-for-transfer database. For each fetched block it reads the group of entries for this
 * source file and the block's plaintext checksum, then returns them one per Fetch. The entry at
 * the block's own offset is returned as the block itself. Other entries get the loaded block's
 * stored-form fields and payload. Byte totals for both cases and the elapsed time go to the
 * shutdown statistics.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Providers.Restore;
using Lannoto.Store.Tubes;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeLoadDedupedBlocks : TubeConnector, ITubeSource<BlockInfo>
    {
        private readonly SourceFile sourceFile;
        private readonly string blocksForTransferDbPath;
        /// <summary>
        /// Created when the session enters Prepare and disposed on cleanup, so Fetch works only
        /// between those two events.
        /// </summary>
        private BlocksForTransferDatabase blocksForTransferDb;
        private long totalDecompressedSize;
        private long totalDedupSize;
        private readonly TelemetryTimer timer;

        /// <summary>
        /// The block most recently pulled from the inner tube. Each entry in the current group
        /// takes its payload and stored-form fields from it.
        /// </summary>
        private BlockInfo currentBlock;
        /// <summary>
        /// Entries still to be returned for currentBlock. It is null before the first Fetch.
        /// </summary>
        private IEnumerator<BlockInfo> blockGroupEnumerator;

        public TubeLoadDedupedBlocks(TubeSession session, ITubeSource<BlockInfo> innerTube, SourceFile sourceFile, string blocksForTransferDbPath)
            : base(session, innerTube)
        {
            this.sourceFile = sourceFile;
            this.blocksForTransferDbPath = blocksForTransferDbPath;
            timer = new TelemetryTimer();

            Session.StateChangedEvent.AddHandler(OnStateChangedEvent);
            Session.ShutdownEvent.AddHandler(OnShutdownEvent);
            Session.CleanupEvent.AddHandler(OnCleanupEvent);
        }
        private void OnStateChangedEvent(object sender, TubeSession.StateChangedEventArgs args)
        {
            if (args.NewState == TubeSession.Status.Prepare)
            {
                blocksForTransferDb = new BlocksForTransferDatabase(blocksForTransferDbPath);
                blocksForTransferDb.Open(FileMode.Open);
            }
        }
        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(
                new BytesMetric(SecondaryRestoreMetrics.TotalDecompressedSize, totalDecompressedSize),
                new BytesMetric(SecondaryRestoreMetrics.TotalDedupSize, totalDedupSize),
                new TimerMetric(SecondaryRestoreMetrics.LoadDedupedBlocks, timer.Value));
        }
        private void OnCleanupEvent(object sender, EventArgs args)
        {
            blocksForTransferDb.Dispose();
        }

        protected ITubeSource<BlockInfo> InnerTubeSource => (ITubeSource<BlockInfo>)InnerTube;

        public bool Fetch(out BlockInfo block)
        {
            using (TelemetryTimer.ITimedSection timedSection = timer.StartTimedSection())
            {
                // A new inner block is fetched only when there is no group yet or the current
                // group is used up.
                if (blockGroupEnumerator == null || !blockGroupEnumerator.MoveNext())
                {
                    // Pausing keeps time spent waiting on upstream tubes out of this tube's timer.
                    timedSection.Pause();

                    // When the inner tube is drained, Fetch returns false and leaves the out block
                    // as the inner tube set it.
                    if (!InnerTubeSource.Fetch(out block)) return false;

                    timedSection.Resume();

                    blockGroupEnumerator = blocksForTransferDb.ReadDeduplicatedBlocks(sourceFile.Id, block.SharedBlock.PlaintextChecksum).GetEnumerator();

                    currentBlock = block;

                    // An empty group means the database has no entry for this block, and that is
                    // treated as fatal.
                    if (!blockGroupEnumerator.MoveNext())
                    {
                        Tracer.Fatal("Block could not be loaded", block);
                        throw new InvalidOperationException("Block could not be loaded");
                    }
                }

                BlockInfo decompressedBlock = blockGroupEnumerator.Current;

                // Every entry in a group must have the same plaintext length as the loaded block,
                // because they all take its one payload.
                if (decompressedBlock.PlaintextLength != currentBlock.PlaintextLength)
                {
                    Tracer.Fatal("PlaintextLength mismatch", decompressedBlock);
                    Tracer.Fatal("Expected", currentBlock);
                    throw new InvalidOperationException("PlaintextLength mismatch");
                }

                // Example: if the block at offset 0 has a group listing offsets 0 and 4096, two
                // Fetch calls return it. The first returns it as itself and counts it in
                // totalDecompressedSize. The second returns it as the 4096 entry with copied
                // fields and counts it in totalDedupSize.
                if (decompressedBlock.OffsetInSource == currentBlock.OffsetInSource)
                {
                    block = currentBlock;
                    totalDecompressedSize += currentBlock.SharedBlock.PlaintextLength;
                }
                else
                {
                    // Only the stored-form fields and payload come from the loaded block. The
                    // entry keeps its own offset and other metadata from the database.
                    decompressedBlock.SharedBlock.TreatedChecksum = currentBlock.SharedBlock.TreatedChecksum;
                    decompressedBlock.SharedBlock.TreatedLength = currentBlock.SharedBlock.TreatedLength;
                    decompressedBlock.CompressedChecksum = currentBlock.CompressedChecksum;
                    decompressedBlock.EncryptionIV = currentBlock.EncryptionIV;
                    decompressedBlock.Payload = currentBlock.Payload;
                    totalDedupSize += currentBlock.SharedBlock.PlaintextLength;
                    block = decompressedBlock;
                }

                return true;
            }
        }
    }
}
