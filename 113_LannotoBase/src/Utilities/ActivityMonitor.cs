/*
 * Tracks open operations in a shared list guarded by one lock: MonitorAction adds an entry, its
 * handle's Dispose removes it, and a timer calls Poll, which checks each entry against its
 * thresholds. Disposing the monitor stops polling and forgets all entries; handles disposed after
 * that remove nothing but still log if they were slow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// Watches running operations: every polling interval it checks each operation started with
    /// MonitorAction and logs once when it has run longer than its slow time and once more when it
    /// has run longer than its stuck time. Disposing the handle returned by MonitorAction ends the
    /// watch (and logs how long a slow operation took in the end).
    /// </summary>
    public class ActivityMonitor : IDisposable
    {
        private readonly ILogProvider logger;
        private readonly object sync = new object();
        private readonly List<Activity> activities = new List<Activity>();
        private readonly System.Threading.Timer timer;
        private bool disposed;

        public ActivityMonitor(TimeSpan pollingInterval, ILogProvider logger)
        {
            this.logger = logger;
            // The first poll comes one interval after construction, then one every interval.
            timer = new System.Threading.Timer(_ => Poll(), null, pollingInterval, pollingInterval);
        }

        public IDisposable MonitorAction(string name, TimeSpan slowTime, TimeSpan stuckTime)
        {
            var activity = new Activity(this, name, slowTime, stuckTime);
            lock (sync)
            {
                activities.Add(activity);
            }
            return activity;
        }

        private void Poll()
        {
            Activity[] running;
            lock (sync)
            {
                // A callback already queued when Dispose ran finds the flag set and does nothing.
                if (disposed)
                {
                    return;
                }
                // Checks run on a copy, outside the lock, so logging never holds up MonitorAction
                // or End.
                running = activities.ToArray();
            }

            foreach (var activity in running)
            {
                activity.Check();
            }
        }

        private void End(Activity activity)
        {
            lock (sync)
            {
                activities.Remove(activity);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                activities.Clear();
            }
            timer.Dispose();
        }

        private sealed class Activity : IDisposable
        {
            private readonly ActivityMonitor monitor;
            private readonly string name;
            private readonly TimeSpan slowTime;
            private readonly TimeSpan stuckTime;
            /// <summary>
            /// Timing starts when MonitorAction creates the entry.
            /// </summary>
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private bool reportedSlow;
            private bool reportedStuck;

            public Activity(ActivityMonitor monitor, string name, TimeSpan slowTime, TimeSpan stuckTime)
            {
                this.monitor = monitor;
                this.name = name;
                this.slowTime = slowTime;
                this.stuckTime = stuckTime;
            }

            public void Check()
            {
                var elapsed = stopwatch.Elapsed;
                // The stuck test comes first and marks slow as reported too, so an operation that
                // passes both limits between two polls logs only the stuck warning. For example,
                // with slow 30 s, stuck 5 min and a 10 s interval, the slow warning comes within
                // 10 s after 30 s and the stuck one within 10 s after 5 min.
                if (!reportedStuck && elapsed > stuckTime)
                {
                    reportedStuck = reportedSlow = true;
                    monitor.logger.TraceWarning(monitor, MethodBase.GetCurrentMethod(),
                        $"Operation {name} seems stuck: running for {elapsed} (stuck after {stuckTime})");
                }
                else if (!reportedSlow && elapsed > slowTime)
                {
                    reportedSlow = true;
                    monitor.logger.TraceWarning(monitor, MethodBase.GetCurrentMethod(),
                        $"Operation {name} is slow: running for {elapsed} (slow after {slowTime})");
                }
            }

            public void Dispose()
            {
                // Stopping first freezes the time that the end message reports; only operations
                // reported slow or stuck log on ending.
                stopwatch.Stop();
                monitor.End(this);
                if (reportedSlow)
                {
                    monitor.logger.Trace(monitor, MethodBase.GetCurrentMethod(),
                        $"Slow operation {name} ended after {stopwatch.Elapsed}");
                }
            }
        }
    }
}
