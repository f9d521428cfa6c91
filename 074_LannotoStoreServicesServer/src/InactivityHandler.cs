/*
 * Watches for a stretch without activity and runs a callback once when one occurs. The constructor
 * records the current time as the last activity. It then starts a timer that fires every fifth of
 * the limit, or every 200 ms if that is longer. Callers report activity with SetLastActivity. On
 * each tick, HandleInactivityTimer compares the idle time with the limit. Once the limit is
 * passed, it disposes the timer and invokes the action a single time. A null timer field marks
 * that checking has stopped, whether through expiry or Dispose. The activity, stop and check
 * methods all lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Services.Server
{
    internal class InactivityHandler : IDisposable
    {
        public static readonly TimeSpan MinPeriod = TimeSpan.FromMilliseconds(200);

        private readonly ITraceSource ServiceTracer;
        private volatile Timer inactivityTimer;
        private readonly TimeSpan inactivityLimit;
        private readonly string name;
        private readonly Action inactivityAction;

        public InactivityHandler(TimeSpan inactivityLimit, string name, Action inactivityAction, ITraceSource tracer)
        {
            if (inactivityLimit == TimeSpan.Zero)
                throw new ArgumentException("Limit is required", nameof(inactivityLimit));

            ServiceTracer = tracer;
            this.name = name;
            this.inactivityLimit = inactivityLimit;
            this.inactivityAction = inactivityAction;
            // Set before the timer starts, so the first check measures idle time from
            // construction.
            LastActivity = DateTimeOffset.Now;

            StartInactivityTimer();
        }

        public DateTimeOffset LastActivity { get; private set; }

        public void SetLastActivity()
        {
            lock (this)
            {
                ServiceTracer.Info($"Activity for {name}");

                LastActivity = DateTimeOffset.Now;
            }
        }

        private void StopInactivityTimer()
        {
            // Monitor locks are reentrant, so this works when called from HandleInactivityTimer,
            // which already holds the same lock.
            lock (this)
            {
                if (inactivityTimer != null)
                {
                    ServiceTracer.Debug($"Disposing timer for {name}");

                    inactivityTimer.Dispose();
                    inactivityTimer = null;
                }
            }
        }

        private void StartInactivityTimer()
        {
            // Integer division of ticks. A 10-minute limit gives a 2-minute period. A 500 ms limit
            // gives 100 ms, which is then raised to MinPeriod, 200 ms.
            var period = new TimeSpan(inactivityLimit.Ticks / 5);
            if (period < MinPeriod)
                period = MinPeriod;

            ServiceTracer.Trace(
                    $"Starting timer for {name}",
                    new Dictionary<string, object>
                    {
                        { "Limit", inactivityLimit.FormatTimeSpanAsHumanReadable() },
                        { "Period", period.FormatTimeSpanAsHumanReadable() }
                    });

            // The due time equals the period, so the first check happens one period after
            // construction, not at once.
            inactivityTimer = new Timer(HandleInactivityTimer, null, period, period);
        }

        private void HandleInactivityTimer(object state)
        {
            lock (this)
            {
                // A callback that was already queued when the timer was stopped arrives here and
                // returns without checking.
                if (inactivityTimer == null)
                {
                    ServiceTracer.Trace($"Ignoring check for inactivity of {name} as object was disposed");
                    return;
                }

                ServiceTracer.Debug($"Checking for inactivity of {name}");

                var now = DateTimeOffset.Now;
                // Example: with a 10-minute limit and the last activity 10 minutes 30 seconds ago,
                // inactiveFor exceeds the limit and the action fires. At exactly 10 minutes it
                // does not, because the test is strict.
                var inactiveFor = now - LastActivity;

                if (inactiveFor > inactivityLimit)
                {
                    ServiceTracer.Warn(
                        $"Detected inactive operation {name}",
                        new Dictionary<string, object>
                        {
                            { "Inactive since", LastActivity },
                            { "Inactive for", inactiveFor.FormatTimeSpanAsHumanReadable() },
                            { "Limit", inactivityLimit.FormatTimeSpanAsHumanReadable() }
                        });

                    // Stop the timer forever
                    StopInactivityTimer();

                    // The action runs while this thread still holds the instance lock, so
                    // SetLastActivity and Dispose on other threads wait until it returns.
                    // Exceptions are logged and not rethrown, and the timer stays stopped either
                    // way.
                    try
                    {
                        using (new ScopedTraceSource(ServiceTracer))
                        {
                            // Handle inactivity if appliccable
                            inactivityAction?.Invoke();
                        }
                    }
                    catch (Exception e)
                    {
                        ServiceTracer.Error($"Failed to handle inactivity of {name}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly, because later calls find a null timer and do nothing. The
        /// action is not invoked on dispose.
        /// </summary>
        public void Dispose()
        {
            StopInactivityTimer();
        }
    }
}
