/*
 * Holds a byte total that AggregateFrom grows atomically and that GetDisplayValues renders as a
 * single human-readable string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core;

namespace Lannoto.Common.Utils.Measurements
{
    /// <summary>
    /// A byte count, shown human readable; merged metrics add up.
    /// </summary>
    public class BytesMetric : IMetric
    {
        private long bytes;

        public MetricKey Key { get; private set; }

        public BytesMetric(MetricKey key, long bytes)
        {
            this.bytes = bytes;
            Key = key;
        }

        public IEnumerable<string> GetDisplayValues(MetricCollection metrics)
        {
            yield return StringUtilities.FormatBytesAsHumanReadable(bytes);
        }

        public void AggregateFrom(IMetric otherMetric)
        {
            // Only another BytesMetric can be merged. Any other metric type, or null, throws
            // ArgumentException.
            if (!(otherMetric is BytesMetric bytesMetric))
            {
                throw new ArgumentException(nameof(otherMetric));
            }
            // Interlocked.Add lets concurrent merges add without a lock; for example, 1024 merged
            // with 2048 leaves 3072.
            Interlocked.Add(ref bytes, bytesMetric.bytes);
        }
    }
}
