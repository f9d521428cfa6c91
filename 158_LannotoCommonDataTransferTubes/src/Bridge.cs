/*
 * Hands blocks from producing code to a consumer that pulls them, through a buffer owned by each
 * subclass, and carries the first error across with them. Producers call PutBlock, which times the
 * call and passes the block to the subclass's buffer; a null block closes the buffer as the end of
 * the stream, and PutError closes it with an exception. The consumer's FetchBlock waits up to
 * GetBlockTimeout and rethrows any stored error. BridgeHeap buffers in offset order,
 * BridgeHeapOrdered releases only the block at the next expected offset, BridgeQueue is first-in
 * first-out, and BridgeReadAhead drains its inner tube into the queue on a thread of its own.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lannoto.Common.DataTransfer.Tubes
{
    abstract class Bridge : TubeConnector
    {
        public readonly TimeSpan GetBlockTimeout;

        protected Bridge(Tube innerTube, TimeSpan? getBlockTimeout)
            : base(innerTube)
        {
            // A null timeout falls back to DedupGetBlockTimeout, which is twelve hours.
            GetBlockTimeout = getBlockTimeout ?? DataTransferConstants.DedupGetBlockTimeout;
        }

        public bool PutError(Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            // Every reported error is traced, even one that ends up ignored.
            Tracer.Warn($"Setting error: ({Thread.CurrentThread.Name}/{ex.GetType().FullName}) {ex.Message}", this, "PutError");
            // SetError is true only for the call that stored the error and closed the buffer;
            // later calls find it already closed.
            if (SetError(ex))
            {
                Tracer.Fatal("Closed with error", ex, this, "PutError");
                return true;
            }

            // This is a reference comparison: the same exception object reported again is logged
            // at Info instead of Warn.
            if (ex == Error)
                Tracer.Info("Subsequent identical error suppressed", this, "PutError");
            else
                Tracer.Warn("Ignored subsequent error", ex, this, "PutError");
            return false;
        }

        public override void Open()
        {
            base.Open();
            // Built once in Open, after base.Open, and reused by every PutBlock.
            cachedMetricPut = new Telemetry.Metric(Telemetry.Purposes.Put, this.Name, this.TelemetryFilename, this.ConcurrencyLevel);
        }

        Telemetry.Metric cachedMetricPut;
        public void PutBlock(BlockSource block)
        {
            // The whole PutBlockImplementation call runs inside the metric scope.
            using (Telemetry.GetOrCreateMetric(cachedMetricPut))
            {
                PutBlockImplementation(block);
            }
        }
        /// <summary>
        /// Blocks pass through the buffer rather than being processed here.
        /// </summary>
        protected override void ProcessBlock(BlockSource block) { }
        public abstract void PutBlockImplementation(BlockSource block);
        protected abstract bool SetError(Exception exception);
        public abstract Exception Error { get; }
    }

    class BridgeHeap : Bridge
    {
        protected readonly BlockingHeap<BlockSource> PriorityQueue;
        /// <summary>
        /// capacity bounds the heap, and the comparer orders it by OffsetInSource.
        /// </summary>
        public BridgeHeap(Tube innerTube, int capacity, TimeSpan? getBlockTimeout = null)
            : base(innerTube, getBlockTimeout)
        {
            PriorityQueue = new BlockingHeap<BlockSource>(capacity, BlockSourceComparer.Instance);
        }

        public int Capacity { get { return PriorityQueue.Capacity; } }

        protected override void CloseSelf(Deadline deadline)
        {
            PriorityQueue.Close(null);
            base.CloseSelf(deadline);
        }

        /// <summary>
        /// A null block is the end-of-stream marker. It closes the heap with no error and without
        /// clearing it, unlike SetError's ClearAndClose.
        /// </summary>
        public override void PutBlockImplementation(BlockSource block)
        {
            if (block == null)
                PriorityQueue.Close(null);
            else
                PriorityQueue.AddWithPriority(block, block.ProcessingDeadline);
        }

        protected override bool SetError(Exception exception)
        {
            // Discards buffered blocks and closes with the exception, which FetchBlock then
            // rethrows.
            return PriorityQueue.ClearAndClose(exception);
        }

        public override Exception Error { get { return PriorityQueue.Error; } }

        protected internal override BlockSource FetchBlock()
        {
            // When Remove fails, only a stored error becomes an exception; otherwise block is
            // returned as Remove left it.
            if (!PriorityQueue.Remove(out BlockSource block, GetBlockTimeout))
            {
                Exception error = PriorityQueue.Error;
                if (error != null)
                    throw error;
            }

            return block;
        }
    }

    /// <summary>
    /// Releases blocks strictly in source order, whichever worker finished first.
    /// </summary>
    class BridgeHeapOrdered : BridgeHeap
    {
        public BridgeHeapOrdered(Tube innerTube, int capacity, TimeSpan? getBlockTimeout = null)
            : base(innerTube, capacity, getBlockTimeout)
        {
        }

        /// <summary>
        /// Offset of the next block due out. It starts at 0 and grows by each released block's
        /// PlaintextLength.
        /// </summary>
        long nextOffset;

        protected internal override BlockSource FetchBlock()
        {
            // Only the block whose offset equals nextOffset may be removed. Example: with 2 MiB
            // blocks, releasing offset 0 sets nextOffset to 2097152, so a block at 4194304 that
            // arrives early stays in the heap until the one at 2097152 is taken.
            if (PriorityQueue.Remove(out BlockSource block, GetBlockTimeout, b => b.OffsetInSource == nextOffset))
                nextOffset += block.PlaintextLength;
            else
            {
                Exception error = PriorityQueue.Error;
                if (error != null)
                    throw error;
            }

            return block;
        }
    }

    class BridgeQueue : Bridge
    {
        /// <summary>
        /// First-in first-out buffer; queueSize caps how many blocks it holds.
        /// </summary>
        protected readonly BlockingQueueV2<BlockSource> Queue;
        public BridgeQueue(Tube innerTube, int queueSize, TimeSpan? getBlockTimeout)
            : base(innerTube, getBlockTimeout)
        {
            Queue = new BlockingQueueV2<BlockSource>(queueSize);
        }

        protected override void CloseSelf(Deadline deadline)
        {
            Queue.Close(null);
            base.CloseSelf(deadline);
        }

        public override void PutBlockImplementation(BlockSource block)
        {
            // Uses the same null end-of-stream convention as BridgeHeap.
            if (block == null)
                Queue.Close(null);
            else
                Queue.Enqueue(block, block.ProcessingDeadline);
        }

        protected override bool SetError(Exception exception)
        {
            return Queue.ClearAndClose(exception);
        }

        public override Exception Error { get { return Queue.Error; } }

        protected internal override BlockSource FetchBlock()
        {
            if (!Queue.Dequeue(out BlockSource block, GetBlockTimeout))
            {
                Exception error = Queue.Error;
                if (error != null)
                    throw error;
            }

            return block;
        }

        /// <summary>
        /// Unlike the heap bridges, this one reports that concurrent use is allowed.
        /// </summary>
        public override bool AllowsConcurrency { get { return true; } }
    }

    /// <summary>
    /// Pre-reads the inner tube on a dedicated thread, with up to readAheadCount blocks queued
    /// ahead of the consumer.
    /// </summary>
    class BridgeReadAhead : BridgeQueue
    {
        Thread workerThread;

        public BridgeReadAhead(Tube innerTube, int readAheadCount, TimeSpan? getBlockTimeout = null)
            : base(innerTube, readAheadCount, getBlockTimeout)
        {
            // The thread is created here but started only by Open, so the inner tube is not
            // drained before the bridge is open.
            workerThread = Threads.Create(DoWork, this.GetType().Name);
        }

        public override void Open()
        {
            base.Open();
            this.workerThread.Start();
        }

        protected override void CloseSelf(Deadline deadline)
        {
            // The queue is closed before joining the worker. If the worker has not finished by the
            // deadline, TimeoutException is thrown and workerThread stays set, so a later close
            // tries the join again.
            Queue.Close(null);
            if (workerThread != null)
            {
                if (workerThread.Join(deadline))
                    workerThread = null;
                else
                    throw new System.TimeoutException();
            }
            base.CloseSelf(deadline);
        }

        protected IEnumerable<Tube> GetThreadTubeSections()
        {
            // Walks from the inner tube inward through each TubeConnector's InnerTube, stopping at
            // a tube that is not a connector or at a null inner tube.
            Tube item = this.InnerTube;
            while (item != null)
            {
                yield return item;
                var c = item as TubeConnector;
                item = c == null ? null : c.InnerTube;
            }
        }

        protected internal override void OpenOnWorkerThread()
        {
            // The list is reversed, so the innermost tube (the data source) opens first and each
            // wrapper opens after the tube it reads from.
            foreach (var tube in GetThreadTubeSections().Reverse())
                tube.OpenOnWorkerThread();

            base.OpenOnWorkerThread();
        }

        protected internal override void CloseOnWorkerThread()
        {
            Aggregator aggregator = null;
            // Every section is closed even if earlier ones throw; all failures are collected and
            // thrown together at the end.
            foreach (var tube in GetThreadTubeSections().Reverse())
            {
                try
                {
                    tube.CloseOnWorkerThread();
                }
                catch (Exception ex)
                {
                    Aggregator.Aggregate(ref aggregator, ex);
                }
            }

            try
            {
                base.CloseOnWorkerThread();
            }
            catch (Exception exception)
            {
                Aggregator.Aggregate(ref aggregator, exception);
            }

            Aggregator.ThrowIfAny(aggregator);
        }

        void DoWork()
        {
            try
            {
                // Runs the whole read side on this thread: it opens the sections, drains every
                // block into the queue, then sends the null end marker.
                OpenOnWorkerThread();
                InnerTube.Drain(PutBlock);
                PutBlock(null);
            }
            catch (Exception ex)
            {
                // The error goes into the queue so the consumer's FetchBlock rethrows it; a
                // failure to store it can only be traced.
                try
                {
                    PutError(ex);
                }
                catch (Exception e2)
                {
                    Tracer.Error("Failed to transfer exception", e2, this, "DoWork");
                }
            }
            finally
            {
                // Cleanup runs on every path, and the second step runs even if the first throws.
                Aggregator aggregator = null;
                try
                {
                    Queue.Close(null);
                }
                catch (Exception ex)
                {
                    Aggregator.Aggregate(ref aggregator, ex);
                }

                try
                {
                    CloseOnWorkerThread();
                }
                catch (Exception ex)
                {
                    Aggregator.Aggregate(ref aggregator, ex);
                }

                Aggregator.ThrowIfAny(aggregator);
            }
        }
    }
}
