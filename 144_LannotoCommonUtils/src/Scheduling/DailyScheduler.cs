/*
 * Computes the delay from now until the next local time that is midnight plus the configured
 * offset, and returns it to the base Scheduler with a period of zero.
 */
using System;

namespace Lannoto.Common.Utils.Scheduling
{
    /// <summary>
    /// A scheduler that will invoke an action at midnight in the current time zone plus a given offset.
    /// </summary>
    public class DailyScheduler : Scheduler
    {
        public readonly TimeSpan OffsetFromMidnightLocal;

        public DailyScheduler(TimeSpan offsetFromMidnightLocal, Action action, bool start = true) :
          base(action)
        {
            // The offset must lie in [0, 1 day), so the due time falls within the day that begins
            // at today's midnight.
            if (offsetFromMidnightLocal < TimeSpan.Zero || offsetFromMidnightLocal >= TimeSpan.FromDays(1))
            {
                throw new ArgumentOutOfRangeException(nameof(offsetFromMidnightLocal));
            }
            this.OffsetFromMidnightLocal = offsetFromMidnightLocal;

            if (start)
            {
                Start();
            }
        }

        protected override bool CalculateTimeSpans(out TimeSpan dueTimeSpan, out TimeSpan period)
        {
            DateTime due = DateTime.Today + OffsetFromMidnightLocal;
            DateTime now = DateTime.Now;
            // For example, with offset 02:00 at 14:00, today's 02:00 has passed, so due moves to
            // tomorrow at 02:00.
            while (due < now)
            {
                due += TimeSpan.FromDays(1);
            }

            // Subtracting UTC values gives the real elapsed time even when a daylight-saving
            // change falls before the due time.
            dueTimeSpan = due.ToUniversalTime() - now.ToUniversalTime();
            period = TimeSpan.Zero;

            return true;
        }
    }
}
