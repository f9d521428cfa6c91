/*
 * Runs an action first after a fixed delay and then repeatedly at a fixed period, both checked to
 * be non-negative. The values never change, so CalculateTimeSpans returns them as stored and the
 * timer's own period drives the repetition.
 */
using System;

namespace Lannoto.Common.Utils.Scheduling
{
    /// <summary>
    /// A timer scheduler that will invoke an action after a given timespan and then
    /// after a given period.
    /// </summary>
    public class PeriodicScheduler : Scheduler
    {
        public readonly TimeSpan DueTimeSpan;
        public readonly TimeSpan Period;
        
        public PeriodicScheduler(TimeSpan dueTimeSpan, TimeSpan period, Action action, bool start = true) :
          base(action)
        {
            if (dueTimeSpan < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(dueTimeSpan));
            }
            if (period < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(period));
            }

            this.DueTimeSpan = dueTimeSpan;
            this.Period = period;

            if (start)
            {
                Start();
            }
        }

        protected override bool CalculateTimeSpans(out TimeSpan dueTimeSpan, out TimeSpan period)
        {
            dueTimeSpan = DueTimeSpan;
            period = Period;
            // Returning false tells Scheduler not to rebuild the timer after each firing.
            return false;
       }
    }
}
