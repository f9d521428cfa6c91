/*
 * Keeps a value of T, shown through an optional formatter or else as its invariant-culture string.
 * AggregateFrom sums it with another metric of the same T.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lannoto.Common.Utils.Measurements
{
    /// <summary>
    /// A numeric value, shown as is or through the given formatter; merged metrics add up.
    /// </summary>
    public class GenericMetric<T> : IMetric
    {
        private readonly Func<T, MetricCollection, IEnumerable<string>> formatter;

        public T Value { get; private set; }

        public MetricKey Key { get; private set; }

        public GenericMetric(MetricKey key, T value, Func<T, MetricCollection, IEnumerable<string>> formatter = null)
        {
            Key = key;
            Value = value;
            this.formatter = formatter;
        }

        /// <summary>
        /// A formatter that returns null also falls back to the invariant string; for example, 1.5
        /// shows as "1.5" whatever the current culture.
        /// </summary>
        public IEnumerable<string> GetDisplayValues(MetricCollection metrics) =>
            formatter?.Invoke(Value, metrics) ?? new[] { Convert.ToString(Value, CultureInfo.InvariantCulture) };

        public void AggregateFrom(IMetric otherMetric)
        {
            if (!(otherMetric is GenericMetric<T> genericMetric))
            {
                throw new ArgumentException(nameof(otherMetric));
            }
            lock (this)
            {
                // The dynamic addition resolves + at run time, so T must support it; for example,
                // 2 plus 3 stores 5.
                Value = (T)((dynamic)Value + (dynamic)genericMetric.Value);
            }
        }
    }
}
