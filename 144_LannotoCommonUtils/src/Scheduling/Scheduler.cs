/*
 * Base class for timer-driven schedulers: a subclass supplies the first delay and the period
 * through CalculateTimeSpans, and its return value decides whether the timer is rebuilt after
 * every firing. Start may be called only once. Release clears the action and disposes the timer,
 * after which Start throws ObjectDisposedException.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.Scheduling
{
    public abstract class Scheduler : Releasable
    {
        private Action action;
        private Timer timer;
        private bool recalculateTimeSpans = true;

        protected Scheduler(Action action)
        {
            this.action = action ?? throw new ArgumentNullException(nameof(action));
        }

        protected abstract bool CalculateTimeSpans(out TimeSpan dueTime, out TimeSpan period);

        public void Start()
        {
            if (timer != null)
            {
                throw new InvalidOperationException("Already started");
            }
            if (action == null)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
            StartTimer();
        }

        private void StartTimer()
        {
            // Disposing any existing timer first means a rebuild never leaves two timers running.
            StopTimer();
            if (action != null)
            {
                recalculateTimeSpans = CalculateTimeSpans(out var dueTimeSpan, out var period);
                Tracer.Info($"Timer due at {DateTimeOffset.Now + dueTimeSpan:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}; period {period}", this);
                timer = new Timer(OnTimer, null, dueTimeSpan, period);
            }
        }

        private void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void OnTimer(object state)
        {
            Tracer.Info("Timer elapsed", this);
            // Exceptions from the action are logged instead of rethrown, so the rescheduling below
            // still runs.
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Timer action failed", ex, this);
            }

            if (recalculateTimeSpans)
            {
                StartTimer();
            }
        }

        public override void Release()
        {
            // Once the action is cleared, OnTimer skips it and StartTimer no longer creates a new
            // timer.
            action = null;
            StopTimer();
        }
    }
}
