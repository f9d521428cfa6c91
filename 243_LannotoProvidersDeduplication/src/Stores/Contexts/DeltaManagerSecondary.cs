namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Lannoto.Common.Core;
    using Lannoto.Common.Core.Collections;
    using Lannoto.Common.DataTransfer.Core;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Utils;
    using Lannoto.Contracts.Interfaces.OptionSupport;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Store.Foundation.Providers.Common.OptionSupport;

    internal class DeltaManagerSecondary
    {
        private readonly SessionSecondaryContext secondaryContext;
        private Thread thread;
        // For some unknown reason the original implementation of this
        // was based off the primary (ie, backup) code which uses a
        // BlockingHeap<T> that slots items into the heap based on their
        // computed priority. This doesn't have the same usage mechanics
        // exactly (as items are retrieved by specifying the offset,
        // instead of "polled" from the top of the heap), resulting in
        // convoluted code that's confusing to read.
        //
        // In fact, this implementation works off the assumption that
        // blocks will always be ordered by their file offsets. This in
        // turn is because the matching code assumes that the source file
        // offsets in the block hash DB in both the current backup version and
        // the previous one are in order.
        //
        // Therefore, use the BlockingQueue<T> that does not need to
        // perform priority computation, and would be a better fit in
        // this scenario.
        private BlockingQueueV2<BlockInfo> queue;

        public DeltaManagerSecondary(SessionSecondaryContext secondaryContext)
        {
            this.secondaryContext = secondaryContext;
        }

        public ITubeControllerOptions TubeControllerOptions => this.secondaryContext.TubeControllerOptions;
        public DateTime PrevVersionTimestamp => this.secondaryContext.PrevVersionTimestamp.Value;

        public void Start()
        {
            // Bounded at twice the buffer parallelism; Enqueue in TrackDelta blocks up to the
            // block timeout when this worker falls behind.
            this.queue = new BlockingQueueV2<BlockInfo>(ConcurrencyConfig.Default.BufferDegreeOfParallelism * 2);
            this.thread = Threads.Create(this.FindDeltas, this.GetType().Name);
            this.thread.Start();
        }
        
        public void Stop(Deadline deadline)
        {
            try
            {
                // Closing lets a waiting Dequeue return false so the worker thread can be joined.
                this.queue?.Close();
                Threads.Join(new List<Thread> { this.thread }, deadline, this, nameof(this.Stop));
            }
            finally
            {
                this.queue = null;
                this.thread = null;
            }
        }

        private bool DequeueNextBlock(out BlockInfo block)
        {
            // False means a timeout or a closed queue; callers end the comparison in both cases.
            if (!this.queue.Dequeue(out block, this.TubeControllerOptions.GetBlockTimeout))
            {
                Tracer.Info($"Dequeued null block", this, nameof(DequeueNextBlock));
                return false;
            }

            return true;
        }
        
        private void FindDeltas()
        {
            BlockingQueueV2<BlockInfo> queue = this.queue;
            IMappingDatabase prevMappingFile;
            try
            {
                Tracer.Info("Get previous mapping DB", this, nameof(this.FindDeltas));
                // Without a previous mapping database there is nothing to compare, so the queue
                // is closed and TrackDelta does not block on it.
                prevMappingFile = this.secondaryContext.GetPreviousMappingFile();
            }
            catch (Exception err)
            {
                Tracer.Info("Failed to get previous mapping DB", err, this, nameof(this.FindDeltas));
                queue.Close();
                return;
            }

            BlockInfo cur = null;

            SourceFile[] prevFiles;
            try
            {
                // The previous file list is loaded once and searched by name for every current file.
                prevFiles = prevMappingFile.GetSourceFiles().ToArray();
                Tracer.Info("Discovering changes from previous version", prevFiles, this, nameof(this.FindDeltas));

                if (!this.DequeueNextBlock(out cur))
                    return;

                // Read all files from previous version.
                while (true)
                {
                    // Each file must be entered at its first block; a nonzero offset means blocks
                    // were skipped or arrived out of order.
                    if (cur.OffsetInSource != 0)
                    {
                        throw new InvalidOperationException("Block source offset expected to be 0");
                    }

                    SourceFile curFile = this.secondaryContext.GetSourceFileDetails(cur.SourceFileId);
                    Tracer.Info("Matching source file", curFile, this, nameof(this.FindDeltas));

                    // Find previous file based on name.
                    SourceFile prevFile = prevFiles.FirstOrDefault(
                        prevSourceFile => StringComparer.OrdinalIgnoreCase.Equals(prevSourceFile.Filename, curFile.Filename)
                    );

                    if (prevFile is null)
                    {
                        Tracer.Info("New source file is being backed up", this, nameof(this.FindDeltas));
                    }
                    else
                    {
                        Tracer.Info($"Matched to previous source file Id {prevFile.Id}", this, nameof(this.FindDeltas));

                        // assert: cur.OffsetInSource == 0

                        // Read the previous file's blocks and compare to the current file's blocks.
                        foreach (BlockInfo prev in prevMappingFile.ReadAllWithLength(prevFile.Id, prevFile.Size))
                        {

                            // Current blocks are consumed while they start inside the previous
                            // block, so both files advance in offset order.
                            while ((prev.IsBlank && prev.OffsetInSource >= cur.OffsetInSource) ||
                                   (!prev.IsBlank && prev.OffsetInSource + prev.PlaintextLength > cur.OffsetInSource))
                            {

                                if (!prev.IsBlank && !cur.IsBlank &&
                                    prev.OffsetInSource == cur.OffsetInSource &&
                                    prev.PlaintextLength == cur.PlaintextLength &&
                                    ByteArray.EqualityComparer.Equals(prev.SharedBlock.PlaintextChecksum, cur.SharedBlock.PlaintextChecksum))
                                {
                                    this.secondaryContext.StatsAllFiles[cur.SourceFileId].TrackSameAsPrevVersionBlock(cur.SharedBlock.PlaintextLength);
                                }
                                else if ((prev.IsZero && cur.IsZero) || (prev.IsInactive && cur.IsInactive))
                                {
                                    long inIntersection =
                                        Math.Max(prev.OffsetInSource, cur.OffsetInSource);

                                    long outIntersection =
                                        Math.Min(
                                            prev.OffsetInSource + prev.PlaintextLength,
                                            cur.OffsetInSource + cur.PlaintextLength);

                                    if (inIntersection < outIntersection)
                                    {
                                        this.secondaryContext.StatsAllFiles[cur.SourceFileId]
                                            .TrackSameAsPrevVersionBlock(checked((int)(outIntersection - inIntersection)));
                                    }

                                }

                                if (!this.DequeueNextBlock(out cur))
                                    return;

                                // Reaching the next file's first block ends this file's
                                // comparison, and the outer loop starts on it.
                                if (cur.SourceFileId != curFile.Id)
                                    break;
                            }

                            if (cur.SourceFileId != curFile.Id)
                                break;
                        }
                        // We read as many blocks from the previous version as possible
                        // and the last block doesn't match.
                        // Therefore, there is no reason to continue consuming blocks
                        // from the previous version that won't be matched to blocks
                        // from the current version.
                    }

                    // We're currently in the middle of a source file.
                    // We do not need to compare to the previous version.
                    // Dequeue blocks until:
                    // (a) start new file and back up new file blocks (on the current version)
                    // (b) there are no more blocks in the backup

                    Tracer.Info($"Skipping the rest of source file ID {curFile.Id}", this, nameof(this.FindDeltas));

                    int blocksSkipped = 0;
                    try
                    {
                        // Remaining blocks of this file are drained so the next iteration begins
                        // at a new file's offset 0.
                        while (cur.SourceFileId == curFile.Id)
                        {
                            if (!this.DequeueNextBlock(out cur))
                                return;
                            ++blocksSkipped;
                        }
                    }
                    finally
                    {
                        Tracer.Info($"Skipped {blocksSkipped} blocks from source file ID {curFile.Id}", this, nameof(this.FindDeltas));
                    }
                }
            }
            catch (Exception err)
            {
                Tracer.Error("Aborting delta calculation", err, this, nameof(this.FindDeltas));
                if (cur is not null) Tracer.Error("Offending block", cur, this, nameof(this.FindDeltas));
                // Closing with the error lets producers blocked in Enqueue notice the abort.
                queue.Close(err);
                return;
            }
            finally
            {
                Tracer.Info("Finished discovering changes from previous version", this, nameof(this.FindDeltas));

                // Runs on every exit so TrackDelta never blocks waiting on a worker that has
                // ended.
                queue.Close();
            }
        }

        public void TrackDelta(BlockInfo block)
        {
            // Read once into a local because Stop may set the field to null concurrently.
            var queue = this.queue;
            if (queue is null)
            {
                Tracer.Info("Skipping tracking block as the DeltaManager was stopped", this, nameof(TrackDelta));
                return;
            }

            // A null block marks the end of input and closes the queue.
            if (block is null)
            {
                queue.Close(null);
                return;
            }

            try
            {
                queue.Enqueue(block, this.TubeControllerOptions.GetBlockTimeout);
            }
            catch (ObjectDisposedException) when (queue.Error == null)
            {
                // The worker ended without an error and closed the queue; the block is not compared.
                Tracer.Info("Skipping tracking block as the DeltaManager worker has ended", this, nameof(TrackDelta));
            }
        }
    }
}
