/*
 * Holds a total of elapsed ticks under a key, shows it as human-readable time, and adds other
 * TimerMetric totals to it atomically.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core;

namespace Lannoto.Common.Utils.Measurements
{
    public class TimerMetric : IMetric
    {
        private long totalTicks;

        public MetricKey Key { get; private set; }

        public TimerMetric(MetricKey key, long ticks)
        {
            totalTicks = ticks;
            Key = key;
        }

        public virtual IEnumerable<string> GetDisplayValues(MetricCollection metrics)
        {
            yield return StringUtilities.FormatTicksAsHumanReadable(totalTicks);
        }

        public virtual void AggregateFrom(IMetric otherMetric)
        {
            // Any other IMetric type throws, so only timer metrics can be merged here.
            if (!(otherMetric is TimerMetric timerMetric))
            {
                throw new ArgumentException(nameof(otherMetric));
            }
            Interlocked.Add(ref totalTicks, timerMetric.totalTicks);
        }
    }
}
