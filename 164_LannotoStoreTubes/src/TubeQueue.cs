/*
 * Holds QueueMetrics, which records counts and times for a queue and formats them for the session
 * statistics, and TubeQueue, a bounded BlockingCollection that serves as both source and sink
 * between stages. Fetch and Put each try once without waiting, then wait up to FetchAndPutWaitTime
 * under the session's cancellation token. Either throws TimeoutException if that wait runs out.
 * CompletePut marks the collection complete, so Fetch returns false once it is drained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using System.Globalization;
using Lannoto.Common.Utils.Measurements;

namespace Lannoto.Store.Tubes
{
    internal class QueueMetrics : IMetric
    {
        public long contendedFetches;
        public long uncontendedFetches;
        public readonly TelemetryTimer fetchTime = new TelemetryTimer();
        public long contendedPuts;
        public long uncontendedPuts;
        public readonly TelemetryTimer putTime = new TelemetryTimer();

        public QueueMetrics(MetricKey key)
        {
            Key = key;
        }

        /// <summary>
        /// Each temporary TimerMetric has count 1 and yields just its total, so the output is six
        /// values: fetch time, fc, fu, put time, pc, pu.
        /// </summary>
        public IEnumerable<string> GetDisplayValues(MetricCollection metrics)
        {
            foreach (var value in new TimerMetric(null, fetchTime.Value).GetDisplayValues(metrics))
            {
                yield return value;
            }
            yield return "fc: " + contendedFetches.ToString(CultureInfo.InvariantCulture);
            yield return "fu: " + uncontendedFetches.ToString(CultureInfo.InvariantCulture);
            foreach (var value in new TimerMetric(null, putTime.Value).GetDisplayValues(metrics))
            {
                yield return value;
            }
            yield return "pc: " + contendedPuts.ToString(CultureInfo.InvariantCulture);
            yield return "pu: " + uncontendedPuts.ToString(CultureInfo.InvariantCulture);

        }

        public void AggregateFrom(IMetric otherMetric)
        {
            // These metrics cannot be merged; any aggregation call throws.
            throw new NotSupportedException();
        }

        public MetricKey Key { get; private set; }
    }

    public class TubeQueue<TItem> : Tube, ITubeSource<TItem>, ITubeSink<TItem>
    {
        private readonly BlockingCollection<TItem> queue;
        private readonly TimeSpan fetchAndPutWaitTime;
        private readonly int fetchAndPutWaitTimeMillis;
        private readonly QueueMetrics metrics;

        public TubeQueue(TubeSession session, int capacity, MetricKey metricKey) : base(session)
        {
            metrics = new QueueMetrics(metricKey);
            // BlockingCollection rejects a capacity of zero or less with
            // ArgumentOutOfRangeException.
            queue = new BlockingCollection<TItem>(capacity);
            fetchAndPutWaitTime = Options.FetchAndPutWaitTime;
            // The checked cast throws OverflowException when the wait exceeds int.MaxValue
            // milliseconds, about 24.8 days.
            fetchAndPutWaitTimeMillis = checked((int)Options.FetchAndPutWaitTime.TotalMilliseconds);
            session.CleanupEvent.AddHandler(OnCleanupEvent);
            session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }

        private void OnCleanupEvent(object sender, EventArgs args)
        {
            try
            {
                queue.Dispose();
            }
            catch
            {
            }
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(metrics);
        }

        public bool Fetch(out TItem item)
        {
            using (metrics.fetchTime.StartTimedSection())
            {
                // A zero-millisecond attempt separates uncontended fetches from ones that had to
                // wait; a cancelled session token makes TryTake throw OperationCanceledException.
                if (queue.TryTake(out item, 0, Session.CancellationToken))
                {
                    metrics.uncontendedFetches++;
                    return true;
                }
                var fetched = queue.TryTake(out item, fetchAndPutWaitTimeMillis, Session.CancellationToken);
                if (fetched)
                {
                    metrics.contendedFetches++;
                }
                else if (!queue.IsCompleted)
                {
                    Tracer.Warn($"Timeout expired: {fetchAndPutWaitTime}", TraceCaller);
                    throw new TimeoutException();
                }
                // False comes back only once adding is complete and the queue is empty; a plain
                // timeout throws instead, so callers never mistake a slow producer for the end of
                // data.
                return fetched;
            }
        }

        public void Put(TItem item)
        {
            using (metrics.putTime.StartTimedSection())
            {
                if (queue.TryAdd(item, 0, Session.CancellationToken))
                {
                    metrics.uncontendedPuts++;
                }
                else
                {
                    metrics.contendedPuts++;
                    // The contended count is taken before this wait, so it includes puts that then
                    // time out; after CompleteAdding, TryAdd throws InvalidOperationException.
                    if (!queue.TryAdd(item, fetchAndPutWaitTimeMillis, Session.CancellationToken))
                    {
                        Tracer.Warn($"Timeout expired: {fetchAndPutWaitTime}", TraceCaller);
                        throw new TimeoutException();
                    }
                }
            }
        }

        public void CompletePut()
        {
            queue.CompleteAdding();
        }
    }
}
