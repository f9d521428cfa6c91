/*
 * Metrics for one PPF: long quantities indexed by LongQuantityKey, timings by
 * MaintenanceMetricKey, and aggregation with another instance.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    public interface IPPFMaintenanceMetrics
    {
        /// <summary>
        /// The indexer is read-write, so counters are set by key.
        /// </summary>
        long this[LongQuantityKey key] { get; set; }
        TimeSpan TotalDuration { get; }
        Dictionary<MaintenanceMetricKey, TimeSpan> Timings { get; }
        IEnumerable<MaintenanceMetricGroup> TimingGroups { get; }

        void RecordTiming(MaintenanceMetricKey key, TimeSpan value);
        IPPFMaintenanceMetrics Aggregate(IPPFMaintenanceMetrics other);
    }
}
