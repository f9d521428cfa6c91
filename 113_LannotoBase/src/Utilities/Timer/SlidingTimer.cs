using System;
using System.Threading;

namespace Lannoto.Base.Utilities.Timer
{
    /// <summary>
    /// Runs a callback again and again on a thread of its own, never two runs at once: the first run
    /// comes after the due time; after a run that succeeds (the callback returns true) the next one
    /// waits the maximum interval, after a failed run (false or an exception) the wait slides up from
    /// the minimum interval, doubling with each failure in a row, to the maximum. All times in
    /// seconds. Disposing stops the runs. (The runs do not wait for a free thread pool thread, which
    /// a busy service may not have for a long time.)
    /// </summary>
    public class SlidingTimer : IDisposable
    {
        private readonly Func<object, bool> callback;
        private readonly TimeSpan minimumInterval;
        private readonly TimeSpan maximumInterval;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public SlidingTimer(Func<object, bool> callback, int dueTimeSeconds, int minimumIntervalSeconds, int maximumIntervalSeconds)
        {
            this.callback = callback ?? throw new ArgumentNullException(nameof(callback));
            minimumInterval = TimeSpan.FromSeconds(minimumIntervalSeconds);
            maximumInterval = TimeSpan.FromSeconds(maximumIntervalSeconds);
            new Thread(() => Run(TimeSpan.FromSeconds(dueTimeSeconds))) { IsBackground = true, Name = nameof(SlidingTimer) }.Start();
        }

        private void Run(TimeSpan wait)
        {
            var failureInterval = minimumInterval;
            while (!stopped.WaitOne(wait))
            {
                bool succeeded;
                try
                {
                    succeeded = callback(null);
                }
                catch (Exception)
                {
                    succeeded = false;
                }

                if (succeeded)
                {
                    failureInterval = minimumInterval;
                    wait = maximumInterval;
                }
                else
                {
                    wait = failureInterval;
                    var doubled = TimeSpan.FromTicks(failureInterval.Ticks * 2);
                    failureInterval = doubled > maximumInterval ? maximumInterval : doubled;
                }
            }
        }

        public void Dispose()
        {
            stopped.Set();
        }
    }
}
