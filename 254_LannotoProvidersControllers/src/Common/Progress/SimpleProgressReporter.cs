/*
 * Calls a progress callback on a timer at a fixed interval and traces its value on every Nth tick.
 * Disposing stops the timer and makes one final, always-traced update. Exceptions from the
 * callback are logged as warnings and never propagated.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

using Lannoto.Common.Tracing;

namespace Lannoto.Providers.Controllers.Common.Progress
{
    public class SimpleProgressReporter<T> : IDisposable
    {
        private readonly int _traceEvery;
        private readonly Func<T> _getProgressUpdateFunc;
        private readonly object _caller;
        private readonly string _memberName;

        private readonly Timer _timer;

        private int _traceCounter;

        public SimpleProgressReporter(TimeSpan updateInterval, int traceEvery, Func<T> getProgressUpdateFunc, object caller, [CallerMemberName]string memberName = null)
        {
            _traceEvery = traceEvery;
            _getProgressUpdateFunc = getProgressUpdateFunc;

            _caller = caller;
            _memberName = memberName;

            // The first tick fires one interval after construction and then repeats on thread-pool
            // threads.
            _timer = new Timer(OnTimerElapsed, null, updateInterval, updateInterval);
        }

        private void OnTimerElapsed(object state)
        {
            bool traceProgress = false;

            if (_traceEvery > 0)
            {
                // With traceEvery 3 the counter cycles 0, 1, 2, 0, so ticks 1, 4, 7 are traced;
                // with traceEvery of zero or less the callback still runs but nothing is traced.
                traceProgress = _traceCounter == 0;
                _traceCounter = (_traceCounter + 1) % _traceEvery;
            }

            ProgressUpdate("PROGRESS", traceProgress);
        }

        private void ProgressUpdate(string label, bool traceProgress)
        {
            try
            {
                // The callback runs on every tick even when the result is not traced.
                var updateValue = _getProgressUpdateFunc();

                if (traceProgress)
                {
                    Tracer.Info(label, updateValue, _caller, _memberName);
                }
            }
            catch (Exception ex)
            {
                // Logging instead of rethrowing keeps an exception from escaping the timer
                // callback.
                Tracer.Warn("Error during '" + label + "'", ex, _caller, _memberName);
            }
        }

        public void Dispose()
        {
            // The timer is stopped first, and then the FINAL update is traced unconditionally.
            _timer.Dispose();

            ProgressUpdate("FINAL", true);
        }
    }
}
