/*
 * Runs registered cleanup actions once a day on a timer, with the first run about one day after
 * construction plus up to 20 seconds of random jitter. The constructor starts the timer, and
 * callers may add actions at any time. Each tick runs every action in turn, and disposing stops
 * the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Services.Server.Cleanup
{
    public class ServiceCleanupManager : IDisposable
    {
        private static readonly TimeSpan _maxInitialCleanupJitter = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan _cleanupInitialDelay = TimeSpan.FromDays(1);
        private static readonly TimeSpan _cleanupInterval = TimeSpan.FromDays(1);

        private readonly ITraceSource ServiceTracer;
        private readonly ConcurrentBag<Action> _cleanupActions = new ConcurrentBag<Action>();
        private Timer _cleanupTimer;

        public ServiceCleanupManager(ITraceSource serviceTracer)
        {
            ServiceTracer = serviceTracer;

            StartCleanupTimer();
        }

        private void StartCleanupTimer()
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                if (_cleanupTimer != null)
                {
                    Tracer.Info("Purge timer already started");
                    return;
                }

                int initialDelayMsJitter;

                lock (GetType())
                {
                    initialDelayMsJitter = new Random().Next((int)_maxInitialCleanupJitter.TotalMilliseconds);   
                }
                
                // Jitter is a millisecond count in [0, 20000); for example, 7500 ms puts the first
                // run at 1.00:00:07.5 after start, then every day after.
                var initialDelayTimeSpan = _cleanupInitialDelay + TimeSpan.FromMilliseconds(initialDelayMsJitter);

                Tracer.Info($"Starting service cleanup timer. Initial cleanup will occur in {initialDelayTimeSpan}");
                _cleanupTimer = new Timer(Cleanup, null, initialDelayTimeSpan, _cleanupInterval);
            }
        }

        public void AddCleanupAction(Action action)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                _cleanupActions.Add(action);
            }
        }

        private void Cleanup(object state)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                // Enumerating a ConcurrentBag walks a snapshot in no set order, so an action added
                // during a run waits for the next tick.
                foreach (var cleanupAction in _cleanupActions)
                {
                    try
                    {
                        cleanupAction();
                    }
                    catch (Exception ex)
                    {
                        // Catching per action keeps one failure from stopping the remaining
                        // actions or escaping the timer callback.
                        Tracer.Info($"Service cleanup action failed: {ex}");
                    }
                }
            }
        }

        public void Dispose()
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                // The null-conditional call lets Dispose run more than once without throwing.
                _cleanupTimer?.Dispose();
                _cleanupTimer = null;
            }
        }
    }
}
