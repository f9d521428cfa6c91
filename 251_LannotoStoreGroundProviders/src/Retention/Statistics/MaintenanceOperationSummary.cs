/*
 * Accumulates the statistics of one maintenance operation for a realm: per-PPF metric objects
 * keyed by PPF id, plus operation-level timings keyed by metric key. A timing recorded more than
 * once under the same key is summed. Aggregate builds a new summary that combines two inputs.
 * RenderTo turns the data into named property entries: PPF totals, a per-PPF breakdown, and a
 * timing table whose shares are measured against the Operation timing, which serves as the total
 * duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Utils;
using Lannoto.Store.Utils.Statistics;

namespace Lannoto.Store.Ground.Providers.Retention.Statistics
{
    public class MaintenanceOperationSummary : IMaintenanceOperationSummary, IRenderableAsProperties
    {
	    /// <summary>
	    /// Entries are created on first use per PPF id by GetOrCreatePPFStatistics.
	    /// </summary>
	    public Dictionary<int, IPPFMaintenanceMetrics> PPFStatistics { get; } = new Dictionary<int, IPPFMaintenanceMetrics>();

	    public Dictionary<MaintenanceMetricKey, TimeSpan> OperationTimings { get; } = new Dictionary<MaintenanceMetricKey, TimeSpan>();

		public MaintenanceOperationSummary(Guid realmId)
	    {
		    RealmId = realmId;
	    }

	    /// <summary>
	    /// Routes to the metrics of the given PPF, creating them if absent; the overload without a
	    /// PPF id records operation-level timings instead.
	    /// </summary>
	    public void RecordTiming(int ppfId, MaintenanceMetricKey key, TimeSpan value) => GetOrCreatePPFStatistics(ppfId).RecordTiming(key, value);

	    public bool HasWarnings { get; set; }

	    public Guid RealmId { get; }

		/// <summary>
		/// The Operation key holds the overall duration; this is zero when it was never recorded.
		/// </summary>
		public TimeSpan TotalDuration => OperationTimings.TryGetValue(MaintenanceMetricKey.Operation, out var totalDuration) ? totalDuration : TimeSpan.Zero;

	    /// <summary>
	    /// Sums the space-freed quantity over every PPF; zero when no PPF was recorded.
	    /// </summary>
	    public long TotalSpaceFreed => PPFStatistics.Sum(stats => stats.Value[LongQuantityKey.SpaceFreedOnDisk]);

	    public void UpdatePPFMetrics(int ppfId, Action<IPPFMaintenanceMetrics> updateAction)
	    {
		    IPPFMaintenanceMetrics metrics = GetOrCreatePPFStatistics(ppfId);
		    updateAction(metrics);
	    }

	    private IPPFMaintenanceMetrics GetOrCreatePPFStatistics(int ppfId)
	    {
		    if (!PPFStatistics.TryGetValue(ppfId, out IPPFMaintenanceMetrics stats))
		    {
			    stats = new PPFMaintenanceMetrics();
			    PPFStatistics.Add(ppfId, stats);
		    }

		    return stats;
	    }

	    public void RecordTiming(MaintenanceMetricKey key, TimeSpan value) => OperationTimings.AddOrUpdate(key, value, (_, oldValue) => oldValue + value);

	    /// <summary>
	    /// Sum of all operation-level timings except Operation itself, i.e. the parts measured
	    /// separately from the overall total.
	    /// </summary>
	    public TimeSpan OperationTimingsCumulativeDuration => OperationTimings.Where(kvp => kvp.Key != MaintenanceMetricKey.Operation).Aggregate(TimeSpan.Zero, (sum, kvp) => sum + kvp.Value);

	    /// <summary>
	    /// Null when no PPF was recorded; otherwise the first PPF's metrics seed the fold and each
	    /// later one is combined through IPPFMaintenanceMetrics.Aggregate.
	    /// </summary>
	    public IPPFMaintenanceMetrics PPFStatisticsTotals => PPFStatistics.Aggregate((IPPFMaintenanceMetrics)null, (sum, kvp) => sum?.Aggregate(kvp.Value) ?? kvp.Value);

	    public IMaintenanceOperationSummary Aggregate(IMaintenanceOperationSummary other)
	    {
		    // Throws InvalidCastException unless other is also a MaintenanceOperationSummary; the
		    // result keeps this summary's RealmId, not the other's.
		    var otherOperationSummary = (MaintenanceOperationSummary) other;
		    var result = new MaintenanceOperationSummary(RealmId);
			result.AggregateFrom(this);
			result.AggregateFrom(otherOperationSummary);
			return result;
	    }

	    private void AggregateFrom(MaintenanceOperationSummary other)
	    {
		    // Warnings are sticky: the merged summary has warnings if either input does.
		    HasWarnings = HasWarnings || other.HasWarnings;
		    foreach (KeyValuePair<int, IPPFMaintenanceMetrics> ppfStats in other.PPFStatistics)
		    {
				// A PPF present in both summaries gets its metrics combined via Aggregate; timings
				// under the same key are summed in the loop below.
				PPFStatistics.AddOrUpdate(ppfStats.Key, ppfStats.Value, (_, existingStats) => existingStats.Aggregate(ppfStats.Value));
		    }

		    foreach (KeyValuePair<MaintenanceMetricKey, TimeSpan> timing in other.OperationTimings)
		    {
			    OperationTimings.AddOrUpdate(timing.Key, timing.Value, (_, existingValue) => existingValue + timing.Value);
		    }
	    }

	    public void RenderTo(IDictionary<string, object> props)
	    {
			var ppfTotals = PPFStatisticsTotals;
			var totalDuration = TotalDuration;
		    // Both PPF sections are left out entirely when no PPF was recorded.
		    if (ppfTotals != null)
		    {
				props["PPF statistics (totals)"] = new PPFMaintenanceStatisticsRenderer(ppfTotals, totalDuration);
				props["PPF statistics (breakdown)"] =
					PPFStatistics.OrderBy((KeyValuePair<int, IPPFMaintenanceMetrics> kvp) => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => new PPFMaintenanceStatisticsRenderer(kvp.Value, ppfTotals, totalDuration));
			}

			// Header row naming the columns that each timing row fills.
			IEnumerable<KeyValuePair<string, object>> statisticToResult = new Dictionary<string, object>
			{
				["Statistic"] = new ReadableStatisticStringBuilder().Append("Value").Append("Readable value").Append("Percent of all").ToString()
			};
			statisticToResult = statisticToResult.Concat(OperationTimings.Where((KeyValuePair<MaintenanceMetricKey, TimeSpan> kvp) => kvp.Key != MaintenanceMetricKey.Operation)
				.Select((KeyValuePair<MaintenanceMetricKey, TimeSpan> kvp) => new KeyValuePair<string, object>(kvp.Key.ToString(), new ReadableStatisticStringBuilder().Append(kvp.Value).AppendReadable(kvp.Value).AppendFraction(kvp.Value, totalDuration).ToString())));
			var ppfProcessingDuration = ppfTotals?.TotalDuration ?? TimeSpan.Zero;
		    // The summary rows measure fractions against the total, so they are added only when a
		    // positive Operation timing exists.
		    if (totalDuration > TimeSpan.Zero)
		    {
				var cumulativeDuration = OperationTimingsCumulativeDuration;
				// Time not covered by PPF processing or by the separately named timings; for
				// example, a total of 10s with 6s of PPF processing and 3s of other timings gives
				// Other 1s.
				var otherDuration = totalDuration - ppfProcessingDuration - cumulativeDuration;
				statisticToResult = statisticToResult.Concat(new[]
				{
					new KeyValuePair<string, object>("PPF processing", new ReadableStatisticStringBuilder().Append(ppfProcessingDuration).AppendReadable(ppfProcessingDuration).AppendFraction(ppfProcessingDuration, totalDuration).ToString()),
					new KeyValuePair<string, object>("Other", new ReadableStatisticStringBuilder().Append(otherDuration).AppendReadable(otherDuration).AppendFraction(otherDuration, totalDuration).ToString()),
					new KeyValuePair<string, object>("Total", new ReadableStatisticStringBuilder().Append(totalDuration).AppendReadable(totalDuration).AppendFraction(totalDuration, totalDuration).ToString())
				});
			}

			props["Operation timings (totals)"] = statisticToResult.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
	    }
    }
}
