/*
 * Compares the blocks of the file being backed up with the previous version's mapping DB on a
 * worker thread, and records in the stats file how many bytes are unchanged. BeginFileBackup
 * creates a fresh heap and starts the worker. The backup side pushes each block in through
 * TrackDelta, prioritised by its processing deadline, and the worker takes blocks back out by
 * source offset, in file order. EndFileBackup closes the heap, waits for the worker and clears the
 * per-file state, so each file needs Begin, then any number of TrackDelta calls, then End.
 */
namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Lannoto.Common.Core;
    using Lannoto.Common.Core.Collections;
    using Lannoto.Common.DataTransfer.Core;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Utils;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Store.Foundation.Providers.Common.OptionSupport;

    internal class DeltaManagerPrimary : IDisposable
    {
        private readonly SessionBackupContext sessionBackupContext;
        private readonly IStoreBackupSession storeBackupSession;
        private Thread thread;
        private BlockingHeap<BlockInfo> heap;
        /// <summary>
        /// Set once TrackDelta sees the heap disposed, so the remaining blocks of the file are
        /// dropped instead of each one raising; BeginFileBackup resets it.
        /// </summary>
        private bool heapIsClosed;

        public DeltaManagerPrimary(
            SessionBackupContext sessionBackupContext,
            IStoreBackupSession storeBackupSession)
        {
            this.sessionBackupContext = sessionBackupContext;
            this.storeBackupSession = storeBackupSession;
        }

        public void BeginFileBackup(ExtendedStoreSourceDescriptor sourceDescriptor)
        {
            // A new heap for every file; clearing the flag lets TrackDelta feed it even if the
            // previous file's heap had been closed.
            this.heap = new BlockingHeap<BlockInfo>(ConcurrencyConfig.Default.BufferDegreeOfParallelism);
            this.heapIsClosed = false;
            this.thread = Threads.Create(this.FindDeltas, this.GetType().Name);
            this.thread.Start(sourceDescriptor);
        }
        
        public void EndFileBackup()
        {
            try
            {
                if (this.heap != null)
                {
                    Tracer.Info("Closing heap", this, nameof(this.EndFileBackup));
                    // Closed before the join so the worker stops waiting for blocks that will no
                    // longer arrive.
                    this.heap.Close(null);
                }
                // The finally drops heap and thread even when the join throws.
                Threads.Join(new List<Thread> { this.thread }, this.sessionBackupContext.BackupOptions.DbCloseTimeout, this, nameof(this.EndFileBackup));
            }
            finally
            {
                this.heap = null;
                this.thread = null;
            }
        }

        private void FindDeltas(object arg)
        {
            // Local copy, because EndFileBackup nulls the field while this thread may still be
            // running.
            BlockingHeap<BlockInfo> heap = this.heap;
            IMappingDatabase prevMappingFile = null;
            try
            {
                Tracer.Info("Opening previous mapping DB", this, nameof(this.FindDeltas));
                prevMappingFile = this.storeBackupSession.GetPreviousMappingFile();
            }
            catch (Exception err)
            {
                Tracer.Warn("Failed to open previous mapping DB", err, this, nameof(this.FindDeltas));
                // Closing with the error makes later TrackDelta calls hit a closed heap and stop
                // adding blocks.
                heap.Close(err);
                return;
            }

            try
            {
                Tracer.Info("Discovering changes from previous version", this, nameof(this.FindDeltas));

                // End offset of the current blocks consumed so far, which is the source offset the
                // next current block must start at.
                long offsetForClosure = 0;
                foreach (var prev in prevMappingFile.ReadAllWithLength(sessionBackupContext.PrevMappingDbSourceFile.Id, sessionBackupContext.PrevMappingDbSourceFile.Size))
                {
                    // A non-blank prev keeps pulling current blocks while it reaches past
                    // offsetForClosure; a blank prev does so only while it starts at or after it.
                    // Example: prev 0..4096 with offsetForClosure 0 takes the current block at 0,
                    // and if that block is 4096 long the offset becomes 4096, 0+4096 > 4096 fails,
                    // and the next prev block is read.
                    while ((prev.IsBlank && prev.OffsetInSource >= offsetForClosure) ||
                        (!prev.IsBlank && prev.OffsetInSource + prev.PlaintextLength > offsetForClosure))
                    {
                        // Waits up to the per-block timeout for the block starting exactly at
                        // offsetForClosure; on failure the worker ends and the finally closes the
                        // heap.
                        if (!heap.Remove(
                            out BlockInfo cur,
                            this.sessionBackupContext.TubeControllerOptions.PerBlockTimeout,
                            b => b.OffsetInSource == offsetForClosure))
                        {
                            return;
                        }

                        if (!prev.IsBlank && !cur.IsBlank &&
                            prev.OffsetInSource == offsetForClosure &&
                            prev.PlaintextLength == cur.PlaintextLength &&
                            ByteArray.EqualityComparer.Equals(prev.SharedBlock.PlaintextChecksum, cur.SharedBlock.PlaintextChecksum))
                        {
                            this.sessionBackupContext.StatsFile.TrackSameAsPrevVersionBlock(cur.SharedBlock.PlaintextLength);
                        }
                        else if (prev.IsBlank && cur.IsBlank)
                        {
                            // Two blank blocks count only their overlap: prev 0..8192 and current
                            // 4096..12288 give 4096..8192, so 4096 bytes.
                            long inIntersection =
                                Math.Max(prev.OffsetInSource, cur.OffsetInSource);

                            long outIntersection =
                                Math.Min(
                                    prev.OffsetInSource + prev.PlaintextLength,
                                    cur.OffsetInSource + cur.PlaintextLength);

                            if (inIntersection < outIntersection)
                            {
                                // checked makes an overlap too large for int throw, which the
                                // catch turns into an aborted calculation.
                                this.sessionBackupContext.StatsFile.TrackSameAsPrevVersionBlock(checked((int)(outIntersection - inIntersection)));
                            }

                        }

                        // Advances by the consumed block's length whether it matched or not.
                        offsetForClosure += cur.PlaintextLength;
                    }
                }
                return;
            }
            catch (Exception err)
            {
                Tracer.Warn("Aborting delta calculation", err, this, nameof(this.FindDeltas));
                heap.Close(err);
                return;
            }
            finally
            {
                Tracer.Info("Finished discovering changes from previous version", this, nameof(this.FindDeltas));

                // Runs on every exit of the comparison, including the early return after a failed
                // Remove.
                heap.Close(null);
            }
        }

        public void TrackDelta(BlockInfo block)
        {
            if (!this.heapIsClosed)
            {
                try
                {
                    this.heap.AddWithPriority(block, block.ProcessingDeadline);
                }
                catch (ObjectDisposedException err)
                {
                    this.heapIsClosed = true;
                    Tracer.Warn($"Detected closed heap: {err.Message}", this, nameof(TrackDelta));
                }
            }
        }
        
        public void Dispose()
        {
            try
            {
                this.EndFileBackup();
            }
            catch (Exception err)
            {
                Tracer.Warn("Failed to close",err,this,"Dispose");
            }
        }
    }
}
