/*
 * Runs a bounded producer-consumer pipeline. Callers queue batches with AddItems, and one
 * long-running task drains the queue through PLINQ, handing each batch to the supplied action on
 * up to degreeOfParallelism threads at once. Callers finish adding with CompleteAddingItems, then
 * WaitForItemsToBeProcessed blocks until the queue is drained, and Release disposes the queue. A
 * failing batch cancels the session and faults the processor task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel.Concurrency;


namespace Lannoto.Store.Kernel {
    public class BatchProcessor<T> : Common.Utils.Releasable {
        private readonly IAbortableSessionContext abortableSessionContext;
        private readonly Task processorTask;
        private readonly BlockingCollection<IEnumerable<T>> batchQueue;
        private readonly int degreeOfParallelism;
        private readonly Action<IEnumerable<T>> processBatchAction;
        private readonly string label;

        private long batchesProcessed;
        private int currentConcurrency;
        private int maxConcurrency;

        public BatchProcessor(int degreeOfParallelism, IAbortableSessionContext abortableSessionContext, Action<IEnumerable<T>> processBatchAction, string label = null) {
            if (degreeOfParallelism < 1) {
                throw new ArgumentException($"Invalid degree of parallelism: {degreeOfParallelism}", nameof(degreeOfParallelism));
            }

            this.abortableSessionContext = abortableSessionContext;
            this.degreeOfParallelism = degreeOfParallelism;
            this.processBatchAction = processBatchAction ?? throw new ArgumentNullException(nameof(processBatchAction));
            this.label = label ?? "Processor";

            // The bound is twice the parallelism, so 4 workers allow 8 queued batches; AddItems
            // blocks beyond that, holding producers to the consumers' pace.
            this.batchQueue = new BlockingCollection<IEnumerable<T>>(degreeOfParallelism * 2);

            // The task starts at once, so consumption begins before any batch arrives and waits on
            // the empty queue.
            this.processorTask = new Task(
                this.Processor,
                abortableSessionContext.AnyCancellation,
                TaskCreationOptions.LongRunning
            );
            this.processorTask.Start();
        }

        public void AddItems(IEnumerable<T> batch) {
            if (this.batchQueue.IsAddingCompleted) {
                throw new InvalidOperationException("Adding to the collection is completed");
            }
            // Blocks while the queue is full; cancelling the session token ends the wait with
            // OperationCanceledException.
            this.batchQueue.Add(batch, this.abortableSessionContext.AnyCancellation);
        }

        public void CompleteAddingItems() {
            this.batchQueue.CompleteAdding();
        }

        public void WaitForItemsToBeProcessed() {
            // The consuming enumerable ends only once adding is completed and the queue is empty,
            // so this returns only after CompleteAddingItems; if a batch failed, Wait throws an
            // AggregateException carrying the error.
            this.processorTask.Wait();
        }

        private void Processor() {
            Tracer.Debug(
                $"({label}) start",
                new Dictionary<string, object> { { "Degree of parallelism", degreeOfParallelism } },
                this
            );

            // NoBuffering hands each batch to a worker as soon as it is taken, instead of holding
            // batches back in chunks.
            Partitioner.Create(
                    this.batchQueue.GetConsumingEnumerable(this.abortableSessionContext.AnyCancellation),
                    EnumerablePartitionerOptions.NoBuffering)
                .AsParallel()
                .WithMergeOptions(ParallelMergeOptions.NotBuffered)
                .WithDegreeOfParallelism(this.degreeOfParallelism)
                .ForAll(this.ProcessBatch);

            Tracer.Debug(
                $"({label}) ready",
                new Dictionary<string, object> {
                    { "Batches processed", this.batchesProcessed },
                    { "Max concurrency reached", this.maxConcurrency},
                },
                this
            );
        }

        private void ProcessBatch(IEnumerable<T> batch) {
            // Counts this batch as in flight and passes the new count to ExchangeIfGreaterThan on
            // maxConcurrency, the value traced at the end as "Max concurrency reached".
            this.maxConcurrency.ExchangeIfGreaterThan(Interlocked.Increment(ref this.currentConcurrency));

            try {
                this.processBatchAction.Invoke(batch);
                // Only batches that complete without throwing are counted.
                Interlocked.Increment(ref this.batchesProcessed);
            } catch (Exception ex) {
                Tracer.Error($"({label}) error while processing batch", ex, this);

                // Cancelling the session source lets other work in the session stop, and
                // rethrowing ends ForAll so that the processor task faults.
                this.abortableSessionContext.SessionAbortCancellationSource.Cancel();

                throw;
            } finally {
                // Runs on success and failure alike, so the in-flight count stays balanced.
                Interlocked.Decrement(ref this.currentConcurrency);
            }
        }

        public override void Release() {
            // Disposing the queue while the processor still consumes it would make the consumer
            // fail, so this belongs after WaitForItemsToBeProcessed.
            this.batchQueue.Dispose();
        }
    }
}
