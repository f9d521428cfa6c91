/*
 * Summary of one maintenance run on a realm: per-PPF metrics keyed by an int PPF id,
 * operation-level timings, and totals.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    public interface IMaintenanceOperationSummary
    {
        bool HasWarnings { get; set; }
        Guid RealmId { get; }
        Dictionary<int, IPPFMaintenanceMetrics> PPFStatistics { get; }
        Dictionary<MaintenanceMetricKey, TimeSpan> OperationTimings { get; }
        TimeSpan TotalDuration { get; }
        IPPFMaintenanceMetrics PPFStatisticsTotals { get; }
        long TotalSpaceFreed { get; }

        void RecordTiming(MaintenanceMetricKey key, TimeSpan value);
        /// <summary>
        /// Records a timing against one PPF rather than the whole operation.
        /// </summary>
        void RecordTiming(int ppfId, MaintenanceMetricKey key, TimeSpan value);
        /// <summary>
        /// Per-PPF updates go through a callback that receives the PPF's metrics object instead of
        /// a setter.
        /// </summary>
        void UpdatePPFMetrics(int ppfId, Action<IPPFMaintenanceMetrics> updateAction);
        IMaintenanceOperationSummary Aggregate(IMaintenanceOperationSummary other);
    }
}
