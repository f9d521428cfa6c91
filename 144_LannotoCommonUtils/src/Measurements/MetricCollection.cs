using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Common.Utils.Measurements
{
    /// <summary>
    /// Metrics in the order their keys were first added. A metric whose key is already held is
    /// merged into the held one by AggregateFrom. Safe to use from several threads at once.
    /// </summary>
    public class MetricCollection : IEnumerable<IMetric>
    {
        private readonly List<IMetric> metrics = new List<IMetric>();
        private readonly Dictionary<MetricKey, IMetric> metricsByKey = new Dictionary<MetricKey, IMetric>();

        public void Add(params IMetric[] newMetrics)
        {
            lock (metrics)
            {
                foreach (var metric in newMetrics)
                {
                    if (metricsByKey.TryGetValue(metric.Key, out var held))
                    {
                        held.AggregateFrom(metric);
                    }
                    else
                    {
                        metricsByKey.Add(metric.Key, metric);
                        metrics.Add(metric);
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates a snapshot, so metrics added meanwhile do not disturb the enumeration.
        /// </summary>
        public IEnumerator<IMetric> GetEnumerator()
        {
            lock (metrics)
            {
                return metrics.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
