/*
 * Keeps a running sum and count of long samples that many threads can add to at once, each updated
 * with Interlocked; Add and AggregateFrom feed it, and GetDisplayValues emits count, sum and mean
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Lannoto.Common.Utils.Measurements
{
    public class ConcurrentLongCountSumMetric : IMetric
    {
        private int count;
        private long sum;

        public int Count => count;

        public long Sum => sum;

        /// <summary>
        /// With count still zero this is a double division by zero, giving NaN for a zero sum.
        /// </summary>
        public double Mean => (double)sum / count;

        public MetricKey Key { get; private set; }

        public ConcurrentLongCountSumMetric(MetricKey key)
        {
            Key = key;
        }

        /// <summary>
        /// Sum and count are added in two separate atomic steps, so a concurrent reader may see one
        /// updated before the other.
        /// </summary>
        public void Add(long sumValue, int countValue = 1)
        {
            Interlocked.Add(ref sum, sumValue);
            Interlocked.Add(ref count, countValue);
        }

        public void AggregateFrom(IMetric otherMetric)
        {
            if (otherMetric is ConcurrentLongCountSumMetric longCountSumMetric)
            {
                Interlocked.Add(ref sum, longCountSumMetric.sum);
                Interlocked.Add(ref count, longCountSumMetric.count);
            }
            else
            {
                throw new ArgumentException(nameof(otherMetric));
            }
        }

        public IEnumerable<string> GetDisplayValues(MetricCollection metrics)
        {
            yield return count.ToString("N0", CultureInfo.InvariantCulture);
            yield return sum.ToString("N0", CultureInfo.InvariantCulture);
            yield return Mean.ToString("N0", CultureInfo.InvariantCulture);
        }

        public override string ToString() => $"Count={count} Sum={sum}";
    }
}
