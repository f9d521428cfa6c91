/*
 * Reads an IClock's current time, retrying while the clock throws TimeAnomalyException, and can
 * trace how much discrepancy was absorbed. GetNowWithLeeway returns the total discrepancy and the
 * number of waits through its out values. A caller can pass those to TraceTimeDiscrepency, which
 * logs a warning when either is non-zero.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server.Clocks
{
    public static class ClockExtension
    {
        /// <summary>
        /// Checks the current time monotonicity, retries for a maximum <paramref name="maximumWait"/> until it gets a monotonic time
        /// </summary>
        internal static DateTimeOffset GetNowWithLeeway(this IClock clock, TimeSpan maximumWait, out TimeSpan totalDiscrepency, out long numTimesWaited)
        {
            // One deadline, built from maximumWait, bounds all retries together rather than each
            // wait.
            Deadline deadline = new Deadline(maximumWait);
            // Only a placeholder: the loop exits only after a clock.Now read succeeds, and that
            // read overwrites it.
            var nowWithRetryTimeLeft = DateTimeOffset.Now;
            totalDiscrepency = default(TimeSpan);
            numTimesWaited = 0;

            bool reTry;
            do
            {
                try
                {
                    nowWithRetryTimeLeft = clock.Now;
                    reTry = false;
                }
                catch (TimeAnomalyException machineTimesComparedToMatchTimestampIsInconsistent)
                {
                    // Once the deadline has expired, the last anomaly is rethrown instead of
                    // retried.
                    if (deadline.Expired)
                    {
                        throw;
                    }

                    // Pauses for up to the reported discrepancy before the next read.
                    deadline.SleepAtMost(machineTimesComparedToMatchTimestampIsInconsistent.Discrepancy);
                    // Adds the reported discrepancy, whatever the sleep actually lasted.
                    totalDiscrepency += machineTimesComparedToMatchTimestampIsInconsistent.Discrepancy;
                    ++numTimesWaited;

                    reTry = true;
                }
            } while (reTry);

            return nowWithRetryTimeLeft;
        }

        public static void TraceTimeDiscrepency(this TimeSpan timeDiscrepancy, long numRetries, Object caller, [System.Runtime.CompilerServices.CallerMemberName]String memberName = null)
        {
            // Stays silent only when no discrepancy was seen and no retry happened.
            if (timeDiscrepancy.Ticks > 0 || numRetries > 0)
            {
                Tracer.Warn("Time discrepancy found: " + timeDiscrepancy.FormatTimeSpanAsHumanReadable() + " " + $"Number of retries : {numRetries}", caller, memberName);
            }
        }
    }
}
