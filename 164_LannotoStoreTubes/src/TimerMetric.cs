/*
 * Holds a total time in ticks plus how many metrics were merged into it, with the count starting
 * at one for itself.
 */
using System.Collections.Generic;
using System.Globalization;
using Lannoto.Common.Core;
using Lannoto.Common.Utils.Measurements;

namespace Lannoto.Store.Tubes
{
    public class TimerMetric : IMetric
    {
        private long totalTicks;
        private int count = 1;


        public TimerMetric(MetricKey key, long ticks)
        {
            totalTicks = ticks;
            Key = key;
        }

        public IEnumerable<string> GetDisplayValues(MetricCollection metrics)
        {
            yield return StringUtilities.FormatTicksAsHumanReadable(totalTicks);
            // Average and thread count appear only after merging, e.g. 300 and 100 ticks merged
            // give a total of 400, an average of 200 and 2 threads.
            if (count > 1)
            {
                yield return StringUtilities.FormatTicksAsHumanReadable(totalTicks / count);
                yield return count.ToString(CultureInfo.InvariantCulture) + " threads";
            }
        }

        public void AggregateFrom(IMetric otherMetric)
        {
            // A metric of another type throws InvalidCastException.
            var otherTimedMetric = (TimerMetric)otherMetric;
            count += otherTimedMetric.count;
            totalTicks += otherTimedMetric.totalTicks;
        }

        public MetricKey Key { get; private set; }
    }
}
