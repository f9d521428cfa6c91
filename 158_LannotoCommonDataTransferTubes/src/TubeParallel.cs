using Lannoto.Common.Core;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    /// Similar to AllowConcurrency, but uses multiple threads rather than an
    /// asynchronous notification. Each thread drains blocks from the parallel
    /// section into the bridge.
    /// </summary>
    internal class TubeParallel : TubeConnector
    {
        private readonly Bridge bridge;
        private readonly Tube firstNonParallelTube;
        private readonly Thread[] threads;
        private int activeThreads;
        private Aggregator errors;

        /// <summary>
        /// Creates a new TubeParallel.
        /// </summary>
        /// <param name="innerTube">The first non-parallel Tube, connected below the parallel section.</param>
        /// <param name="parallelTube">
        /// The bridge that the thread workers will PutBlock to. The InnerTube
        /// of its inner most connector is where the first non-parallel tube is
        /// connected, so it must be null.
        /// </param>
        /// <param name="threadCount">
        /// Number of threads to create, e.g. the concurrency level of the
        /// parallel section planned.
        /// </param>
        public TubeParallel(Tube innerTube, Bridge parallelTube, int threadCount)
            : base(parallelTube)
        {
            // The parallel section's innermost connector is where this tube attaches the
            // downstream tube, so it must be empty.
            var innerMostConnector = parallelTube.InnerMostConnector;
            if (innerMostConnector.InnerTube != null)
            {
                throw new ArgumentException("TubeConnector expected to have null innermost Tube", nameof(parallelTube));
            }

            this.bridge = parallelTube;
            this.threads = new Thread[threadCount];
            for (int i = 0; i < threads.Length; ++i)
            {
                threads[i] = Threads.Create(this.ProcessBlocks);
            }

            // Several worker threads put blocks into this tube at once, so a tube that does not
            // allow concurrency is wrapped first.
            innerMostConnector.InnerTube = (innerTube.AllowsConcurrency) ? innerTube : new TubeAllowConcurrent(innerTube);
            this.firstNonParallelTube = innerMostConnector.InnerTube;
        }

        public override void Open()
        {
            if (this.IsOpen) throw new InvalidOperationException("Tube already open");

            foreach (var tube in GetParallelTubeSections())
            {
                // Each tube's concurrency is scaled by the thread count. For example, level 1 with
                // 4 threads becomes 4.
                tube.ConcurrencyLevel *= this.threads.Length;
            }
            this.firstNonParallelTube.ConcurrencyLevel *= this.threads.Length;

            // Set before OpenInner so that the metrics below are created with the thread count.
            this.ConcurrencyLevel = this.threads.Length; // Yes, must override default
            this.OpenInner();

            this.cachedMetricFetch = this.cachedMetricFetch ?? new Telemetry.Metric(Telemetry.Purposes.Fetch, Name, this.TelemetryFilename, this.ConcurrencyLevel);
            this.cachedMetricProcess = this.cachedMetricProcess ?? new Telemetry.Metric(Telemetry.Purposes.Process, Name, this.TelemetryFilename, this.ConcurrencyLevel);

            // The count is raised for all threads before any Start so that a thread that finishes
            // quickly cannot reach zero and send the final null while other threads are still
            // unstarted.
            var started = 0;
            Interlocked.Add(ref this.activeThreads, this.threads.Length);
            foreach (var thread in this.threads)
            {
                try
                {
                    thread.Start(TraceContext.Current.Source);
                    started++;
                }
                catch
                {
                    // This undoes the count for the thread that failed to start and those not yet
                    // started. Threads already started keep running.
                    Interlocked.Add(ref this.activeThreads, -(this.threads.Length - started));
                    throw;
                }
            }

            this.IsOpen = true;
        }

        protected override void CloseSelf(Deadline deadline)
        {
            for (int i = 0; i < this.threads.Length; ++i)
            {
                if (this.threads[i] == null) continue;
                try
                {
                    // Every join shares the same deadline, so later threads get whatever time is
                    // left.
                    if (!this.threads[i].Join(deadline.RemainingNonNegative))
                    {
                        Tracer.Fatal("Timed out waiting for thread " + this.threads[i].ManagedThreadId, this);
                        throw new TimeoutException();
                    }
                    // A null entry marks a joined thread and is skipped if close runs again.
                    this.threads[i] = null;
                }
                catch (Exception roe)
                {
                    // Locked because worker threads add to the same aggregator.
                    lock (this)
                    {
                        Aggregator.Aggregate(ref this.errors, roe);
                    }
                }
            }

            lock (this)
            {
                if (Aggregator.HasAny(this.errors))
                {
                    Tracer.Fatal("Failed to close one or more parallel threads", this);
                    // Throwing here skips base.CloseSelf.
                    Aggregator.ThrowIfAny(this.errors);
                }
            }

            base.CloseSelf(deadline);
        }

        protected override void ProcessBlock(BlockSource block)
        {
            // Nothing to do
        }

        /// <summary>
        /// Processes one or more blocks from the inner tube, onto the outer tube, until the inner tube says it is time to stop.
        /// </summary>
        /// <param name="threadParam">(ITraceSource) the thread's debug log context for easier to understand logs</param>
        private void ProcessBlocks(object threadParam)
        {
            // This is the trace source that Open passes to Start.
            var traceSource = (ITraceSource)threadParam;
            using (new ScopedTraceSource(traceSource))
            {
                try
                {
                    this.OpenOnWorkerThread();
                    this.bridge.InnerTube.Drain(this.bridge.PutBlock);
                }
                catch (Exception roe)
                {
                    try
                    {
                        // The error is handed to the bridge so the next stage sees it. In that
                        // case the last thread does not send a null block.
                        bridge.PutError(roe);
                    }
                    catch (Exception ex)
                    {
                        traceSource.Warn("Failed to transfer exception", ex, this);
                    }
                }
                finally
                {
                    try
                    {
                        // Only the last thread to finish ends the stream, and it does so only when
                        // no error was propagated.
                        if (Interlocked.Decrement(ref this.activeThreads) == 0)
                        {
                            if (bridge.Error == null)
                            {
                                traceSource.Debug("Last thread ready, putting final null block", this);
                                bridge.PutBlock(null);
                            }
                            else
                            {
                                traceSource.Warn("Last thread ready, an error is being propagated", this);
                            }
                        }
                    }
                    catch (Exception roe)
                    {
                        lock (this)
                        {
                            Aggregator.Aggregate(ref this.errors, roe);
                        }
                    }

                    // Runs on every exit path, so the worker-side tubes are closed even after a
                    // failure.
                    this.CloseOnWorkerThread();
                }
            }
        }

        protected string GetThreadName()
        {
            return $"{GetType().Name}#{Thread.CurrentThread.ManagedThreadId}";
        }

        protected IEnumerable<Tube> GetParallelTubeSections()
        {
            // Walks from the bridge inward, stopping at the first non-parallel tube or at an inner
            // tube that is not a connector.
            TubeConnector curr = this.bridge;
            while (curr != null && curr != firstNonParallelTube)
            {
                yield return curr;
                curr = curr.InnerTube as TubeConnector;
            }
        }

        protected internal override void OpenOnWorkerThread()
        {
            // Give the thread a name
            string name = GetThreadName();
            Thread.CurrentThread.Name = name;

            // Open the parallel section's tubes inner to outer
            foreach (var tube in GetParallelTubeSections().Reverse())
            {
                tube.OpenOnWorkerThread();
            }

            base.OpenOnWorkerThread();
        }

        protected internal override void CloseOnWorkerThread()
        {
            // Closes innermost first, and one failure does not stop the others from closing.
            foreach (var tube in GetParallelTubeSections().Reverse())
            {
                try
                {
                    tube.CloseOnWorkerThread();
                }
                catch (Exception roe)
                {
                    lock (this)
                    {
                        Aggregator.Aggregate(ref this.errors, roe);
                    }
                }
            }

            try
            {
                base.CloseOnWorkerThread();
            }
            catch (Exception roe)
            {
                lock (this)
                {
                    Aggregator.Aggregate(ref this.errors, roe);
                }
            }
        }
    }
}
