/*
 * Puts a BlockingHeap of the given capacity into a session as a stage, handing items out through
 * Fetch and taking them in through Put, with fetchPredicate passed to every removal. Fetch first
 * calls TryRemove and only then the timed, cancellable Remove. Put calls AddWithPriority with the
 * session's FetchAndPutWaitTime and cancellation token. Time spent in both is added to
 * QueueMetrics. CompletePut closes the heap; on shutdown the metrics join the session statistics,
 * and on cleanup the heap is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Measurements;

namespace Lannoto.Store.Tubes
{
    public class SortedTubeQueue<TItem> : Tube, ITubeSource<TItem>
    {
        private readonly BlockingHeap<TItem> queue;
        private readonly TimeSpan fetchAndPutWaitTime;
        private readonly Func<TItem, bool> fetchPredicate;
        private readonly QueueMetrics metrics;

        public SortedTubeQueue(TubeSession session, int capacity, Func<TItem, bool> fetchPredicate, MetricKey metricKey) : base(session)
        {
            metrics = new QueueMetrics(metricKey);
            queue = new BlockingHeap<TItem>(capacity);
            fetchAndPutWaitTime = Options.FetchAndPutWaitTime;
            this.fetchPredicate = fetchPredicate;
            session.CleanupEvent.AddHandler(OnCleanupEvent);
            session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }

        /// <summary>
        /// TubeSession.Run raises cleanup after shutdown, so any Pump workers have already been
        /// joined before the heap is disposed.
        /// </summary>
        private void OnCleanupEvent(object sender, EventArgs args)
        {
            try
            {
                ((IDisposable)queue).Dispose();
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
                // Fetches served by TryRemove count as uncontended and those needing the timed
                // Remove as contended; a false result from Remove is passed on and ends the
                // caller's fetch loop.
                if (queue.TryRemove(out item, fetchPredicate))
                {
                    metrics.uncontendedFetches++;
                    return true;
                }
                var fetched = queue.Remove(ref item, fetchAndPutWaitTime, Session.CancellationToken, fetchPredicate);
                if (fetched)
                {
                    metrics.contendedFetches++;
                }
                return fetched;
            }
        }

        public void Put(TItem item)
        {
            using (metrics.putTime.StartTimedSection())
            {
                var oldItem = item;
                queue.AddWithPriority(item, fetchAndPutWaitTime, Session.CancellationToken);
                if ((object)oldItem == (object)item)
                {
                    metrics.uncontendedPuts++;
                }
                else
                {
                    metrics.contendedPuts++;
                }
            }
        }

        public void CompletePut()
        {
            queue.Close();
        }
    }
}
