/*
 * A keyed metric that renders display strings against a collection and aggregates values from
 * another metric.
 */
using System.Collections.Generic;

namespace Lannoto.Common.Utils.Measurements
{
    public interface IMetric
    {
        MetricKey Key { get; }

        IEnumerable<string> GetDisplayValues(MetricCollection metrics);

        void AggregateFrom(IMetric otherMetric);
    }
}
