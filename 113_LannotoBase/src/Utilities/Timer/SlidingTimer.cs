using System;

namespace Lannoto.Base.Utilities.Timer
{
    /// <summary>
    /// Runs a callback again and again on one timer, never two runs at once: the first run comes
    /// after the due time; after a run that succeeds (the callback returns true) the next one waits
    /// the maximum interval, after a failed run (false or an exception) the wait slides up from the
    /// minimum interval, doubling with each failure in a row, to the maximum. All times in seconds.
    /// Disposing stops the runs.
    /// </summary>
    public class SlidingTimer : IDisposable
    {
        private readonly Func<object, bool> callback;
        private readonly TimeSpan minimumInterval;
        private readonly TimeSpan maximumInterval;
        private readonly System.Threading.Timer timer;
        private readonly object sync = new object();
        private TimeSpan failureInterval;
        private bool disposed;

        public SlidingTimer(Func<object, bool> callback, int dueTimeSeconds, int minimumIntervalSeconds, int maximumIntervalSeconds)
        {
            this.callback = callback ?? throw new ArgumentNullException(nameof(callback));
            minimumInterval = TimeSpan.FromSeconds(minimumIntervalSeconds);
            maximumInterval = TimeSpan.FromSeconds(maximumIntervalSeconds);
            failureInterval = minimumInterval;
            timer = new System.Threading.Timer(Run, null, TimeSpan.FromSeconds(dueTimeSeconds), System.Threading.Timeout.InfiniteTimeSpan);
        }

        private void Run(object state)
        {
            bool succeeded;
            try
            {
                succeeded = callback(state);
            }
            catch (Exception)
            {
                succeeded = false;
            }

            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                TimeSpan next;
                if (succeeded)
                {
                    failureInterval = minimumInterval;
                    next = maximumInterval;
                }
                else
                {
                    next = failureInterval;
                    var doubled = TimeSpan.FromTicks(failureInterval.Ticks * 2);
                    failureInterval = doubled > maximumInterval ? maximumInterval : doubled;
                }

                timer.Change(next, System.Threading.Timeout.InfiniteTimeSpan);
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
                timer.Dispose();
            }
        }
    }
}
