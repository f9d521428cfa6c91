/*
 * Takes processed blocks, puts them back into SequenceId order, and forwards them so that the
 * output covers the disk with no gaps in offset. Blocks that arrive out of order are parked in a
 * list. Each in-order block is written, followed by any parked blocks that now follow it. A gap
 * before a block's offset is filled with blocks recalled from the previous backup version of
 * sourceFile or, without one, with blank blocks. Too many parked non-blank blocks reset the shared
 * ReaderState event to pause the reading stage, and the event is set again once the backlog
 * shrinks. After the last block, the tail is padded up to diskSize and the output queue is
 * completed.
 */
using Lannoto.Common.Core;
using Lannoto.Base.Utilities;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Resources.Strings;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    internal class TransferUnitLookupMapping : TransferUnit
    {
        // variables
        private readonly IStore storeProvider;
        private readonly SourceFile sourceFile;
        private readonly long diskSize;
        /// <summary>
        /// Number of blocks taken from the input queue, reported by DumpStats.
        /// </summary>
        private long totalBlocks;
        /// <summary>
        /// Sum of the payload lengths received; a block with a null payload adds zero.
        /// </summary>
        private long totalBytesRead;
        /// <summary>
        /// Source offset at which the next written block must start; only WriteBlock advances it.
        /// </summary>
        private long nextExpectedOffset;
        /// <summary>
        /// SequenceId the next handled block must carry; it advances once per real input block,
        /// never per filler.
        /// </summary>
        private long nextExpectedBlockSequence;
        /// <summary>
        /// Count of parked non-blank blocks at which the reader is paused.
        /// </summary>
        private readonly long cachedBlocksTreshold;

        private readonly ReaderState readerState;
        /// <summary>
        /// Shared with the reading stage: Reset pauses the reader and Set lets it continue.
        /// </summary>
        private ManualResetEventSlim StopReaderEvent => readerState.StopReaderEvent;

        public TransferUnitLookupMapping(
            BlockingCollection<BlockInfoEx> inputQueue,
            BlockingCollection<BlockInfoEx> outputQueue,
            SourceFile sourceFile,
            IStore storeProvider,
            CancellationToken cancelToken,
            ITraceSource logger,
            long diskSize,
            long cachedBlocksTreshold,
            ReaderState readerState) :
            base(inputQueue, outputQueue, cancelToken, logger)
        {
            this.sourceFile = sourceFile;
            this.storeProvider = storeProvider;
            this.diskSize = diskSize;
            this.cachedBlocksTreshold = cachedBlocksTreshold;
            this.readerState = readerState;
        }

        public override void DumpStats()
        {
            log.Info($"Lookup Mapping Stats: Total blocks:      {totalBlocks}", this);
            log.Info($"Lookup Mapping Stats: Actual bytes read: {totalBytesRead}", this);
        }

        /// <summary>
        /// Single exit for all output. It runs the store checkpoint hook, enqueues the block with a
        /// timeout, then moves nextExpectedOffset past the block's plaintext, so fillers and real
        /// blocks alike advance the offset by their own size.
        /// </summary>
        private void WriteBlock(BlockInfoEx blockInfo)
        {
            // Handle checkpoint
            storeProvider.HandleCheckpoint();

            // Write block to next processing stage
            if (!outputQueue.TryAdd(blockInfo, Constants.QueueTimeout, cancelToken))
            {
                // A full queue that stays full for the whole timeout fails the stage; cancellation
                // surfaces from TryAdd itself.
                throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
            }

            // Update next expected offset
            nextExpectedOffset += blockInfo.PlaintextLength;
        }

        /// <summary>
        /// Writes one in-sequence block, first filling any gap between nextExpectedOffset and the
        /// block's offset.
        /// </summary>
        public void HandleBlock(BlockInfoEx blockInfo)
        {
            // Write any blanks and holes, or blocks using the mapping, until we find the incoming block offset
            while (blockInfo.OffsetInSource != nextExpectedOffset)
            {
                if (sourceFile != null)
                {
                    WriteSameAsPreviousBlock();
                }
                else
                {
                    // Just write blank
                    var blankSize = Maths.Min((blockInfo.OffsetInSource - nextExpectedOffset), Constants.MaxRabinBlockSize);
                    var filler = new BlockInfoEx(BlockInfo.CreateBlankBlock(nextExpectedOffset, (int)blankSize, false));
                    WriteBlock(filler);
                }
            }

            // Write the original block
            WriteBlock(blockInfo);
            // Incremented only here, so fillers never consume a sequence number.
            nextExpectedBlockSequence++;
        }

        /// <summary>
        /// Reuses the previous version's block at nextExpectedOffset, flagged
        /// SameAsPreviousVersion; that block's plaintext length decides how far the offset moves.
        /// </summary>
        private void WriteSameAsPreviousBlock()
        {
            var previousBlock = storeProvider.MappingOperations.BackupVersionRecallBlock(sourceFile, nextExpectedOffset);
            // The previous mapping must cover every gap offset; otherwise this stage fails.
            if (previousBlock == null)
            {
                log.Info($"Previous mapping data does not contain offset: {nextExpectedOffset}", this);
                throw new WindowsAgentInvalidDataException("InvalidDataFromPreviousBackup", typeof(WindowsAgentStrings));
            }

            previousBlock.SameAsPreviousVersion = true;

            WriteBlock(new BlockInfoEx(previousBlock));
        }

        public override void DoWork()
        {
            log.Info($"Starting DoWork()", this);

            var initialCachedBlocksTreshold = cachedBlocksTreshold;
            var blockSourceStopped = false;

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // Blocks that arrived ahead of nextExpectedBlockSequence, held until their turn comes.
            var waitForSequence = new System.Collections.Generic.List<BlockInfoEx>();

            log.Info($"Checking blocks against previous mapping", this);

            // Only non-blank parked blocks count towards the pause threshold.
            int cachedNonBlankBlocks = 0;
            while (true)
            {
                // An input queue that stays empty for the whole timeout counts as a stall and
                // fails the stage.
                if (!inputQueue.TryTake(out BlockInfoEx blockInfo, Constants.QueueTimeout, cancelToken))
                {
                    throw new WindowsAgentTimeoutException("InvalidDataFromPreviousBackup", typeof(WindowsAgentStrings));
                }

                totalBlocks++;
                totalBytesRead += blockInfo.Payload?.Length ?? 0;

                // For example, if 5 is expected and 7 arrives, 7 is parked; when 5 arrives and 6
                // is already parked, 5, 6 and 7 are written in that order.
                if (nextExpectedBlockSequence != blockInfo.SequenceId)
                {
                    // Sometimes we get a block that is out of sequence, cache them till we can write them all
                    waitForSequence.Add(blockInfo);
                    if (!blockInfo.IsBlank)
                    {
                        cachedNonBlankBlocks++;
                    }

                    // The reader is paused exactly when the count reaches the threshold; further
                    // parked blocks raise the count without another reset.
                    if (cachedNonBlankBlocks == initialCachedBlocksTreshold)
                    {
                        // read transfer unit needs to stop if it was too much ahead
                        log.Info($"Setting event to non-signalled to stop the read thread from reading more blocks", this);
                        StopReaderEvent.Reset();
                        blockSourceStopped = true;
                    }

                    continue;
                }

                HandleBlock(blockInfo);
                // The last-block flag is OR-ed with that of every drained block, so completion is
                // still noticed when the final block had been parked.
                var lastBlock = blockInfo.LastBlock;

                // See if we have any out of sequence blocks that follow this one
                while (waitForSequence.Count > 0)
                {
                    // Searches the parked list linearly and keeps draining while the next expected
                    // sequence is present.
                    var followingBlock = waitForSequence.FirstOrDefault(block => nextExpectedBlockSequence == block.SequenceId);

                    if (followingBlock == null)
                        break;

                    HandleBlock(followingBlock);
                    waitForSequence.Remove(followingBlock);
                    if (!followingBlock.IsBlank)
                    {
                        cachedNonBlankBlocks--;
                    }
                    lastBlock |= followingBlock.LastBlock;
                }

                // Resumes the reader once draining brings the backlog back under the threshold.
                if (blockSourceStopped && cachedNonBlankBlocks < initialCachedBlocksTreshold)
                {
                    // read transfer unit can be awake now and read more
                    log.Info($"Signaling read transfer unit to continue reading blocks, total cached non blank blocks: {cachedNonBlankBlocks}", this);
                    StopReaderEvent.Set();
                    blockSourceStopped = false;
                }

                // After the final block, the rest of the disk up to diskSize is filled, so the
                // output spans the whole disk.
                if (lastBlock) // src can be completed
                {
                    // complete hole to end of disk if incremental, because another backup way way later could make it un-hole
                    // this does not apply to compactor, because compactor puts data that might have holes
                    while (nextExpectedOffset < diskSize)
                    {
                        if (sourceFile != null)
                        {
                            WriteSameAsPreviousBlock();
                        }
                        else
                        {
                            PadTilEndOfDisk();
                        }
                    }

                    // All done
                    outputQueue.CompleteAdding();
                    stopwatch.Stop();
                    log.Info("Lookups in previous mapping completed in " + StringUtilities.FormatTimeSpanAsHumanReadable(stopwatch.Elapsed) + " seconds", this);
                }
            }
        }

        /// <summary>
        /// Emits one blank block from nextExpectedOffset, capped at both MaxRabinBlockSize and the
        /// remaining disk size; the caller loops until diskSize is reached.
        /// </summary>
        private void PadTilEndOfDisk()
        {
            var blockSize = Maths.Min(diskSize - nextExpectedOffset, Constants.MaxRabinBlockSize);
            var blankBlockInfo = new BlockInfoEx(BlockInfo.CreateBlankBlock(nextExpectedOffset, (int)blockSize, false));
            WriteBlock(blankBlockInfo);
        }
    }
}
