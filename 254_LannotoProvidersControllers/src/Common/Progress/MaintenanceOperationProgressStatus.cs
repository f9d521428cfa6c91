/*
 * Collects per-realm maintenance summaries in a concurrent dictionary keyed by realm id and
 * renders them as trace properties. The totals are recomputed on each read by folding over the
 * stored summaries, so nothing is cached and a later write shows up in the next read. RenderTo
 * builds one slim renderer for the combined totals and one for each realm. Each per-realm renderer
 * gets the totals as its reference, so its last percentage column is relative to all realms. The
 * slim renderer turns a summary's operation timings into rows of value, readable value and two
 * fractions, and adds derived PPF, Other and Total rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Utils.Statistics;

namespace Lannoto.Providers.Controllers.Common.Progress
{
    /// <summary>
    /// A thread-safe object to track async maintenance operation completion status.
    /// </summary>
    class MaintenanceOperationProgressStatus : IRenderableAsProperties
    {
        /// <summary>
        /// Keyed by realm id. A later assignment for the same realm replaces the earlier summary
        /// instead of merging with it.
        /// </summary>
        private ConcurrentDictionary<Guid, IMaintenanceOperationSummary> allRealmsProgress = new ConcurrentDictionary<Guid, IMaintenanceOperationSummary>();

        public IMaintenanceOperationSummary this[Guid realmId]
        {
            // Reading a realm that was never assigned throws KeyNotFoundException.
            get { return allRealmsProgress[realmId]; }
            set { allRealmsProgress[realmId] = value; }
        }

        public long TotalReclaimedSpaceBytes => allRealmsProgress.Aggregate(0L, (sum, progress) => sum + progress.Value.TotalSpaceFreed);

        /// <summary>
        /// Null when no realm has been recorded. Otherwise the first summary is the seed, and each
        /// further one is merged into it through its Aggregate method.
        /// </summary>
        public IMaintenanceOperationSummary RealmTotals => allRealmsProgress.Aggregate(default(IMaintenanceOperationSummary), (sum, kvp) => sum?.Aggregate(kvp.Value) ?? kvp.Value);

        public TimeSpan TotalDuration => allRealmsProgress.Aggregate(TimeSpan.Zero, (sum, value) => sum + value.Value.TotalDuration);

        public void RenderTo(IDictionary<string, object> props)
        {
            var realmTotals = RealmTotals;
            // Skipped when no realm exists, so an empty tracker renders only the total duration,
            // which is zero.
            if (realmTotals != null)
            {
                props["Realm statistics (totals)"] = new MaintenanceOperationSummaryRendererSlim(realmTotals);
                // Each realm row is rendered against the combined totals, giving that realm's
                // share of all realms.
                props["Realm statistics (breakdown)"] = allRealmsProgress.ToDictionary(kvp => kvp.Key, kvp => new MaintenanceOperationSummaryRendererSlim(kvp.Value, realmTotals));
            }
            props["Total duration"] = new ReadableStatisticStringBuilder().Append(TotalDuration).AppendReadable(TotalDuration).ToString();
        }
    }

    internal class MaintenanceOperationSummaryRendererSlim : IRenderableAsProperties
    {
        private readonly IMaintenanceOperationSummary _baseSummary;
        private readonly IMaintenanceOperationSummary _referenceSummary;

        public MaintenanceOperationSummaryRendererSlim(IMaintenanceOperationSummary baseSummary, IMaintenanceOperationSummary referenceSummary)
        {
            _baseSummary = baseSummary;
            _referenceSummary = referenceSummary;
        }

        public MaintenanceOperationSummaryRendererSlim(IMaintenanceOperationSummary baseSummary) : this(baseSummary, null)
        {
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            // The PPF block is rendered only when the summary has PPF totals. The reference PPF
            // totals are passed along when a reference summary exists.
            var ppfMetrics = _baseSummary.PPFStatisticsTotals;
            if (ppfMetrics != null)
            {
                props["PPF statistics"] = new PPFMaintenanceSummaryRendererSlim(ppfMetrics, _referenceSummary?.PPFStatisticsTotals);
            }

            // Header row for the Timings table. Every later row uses these four columns in this
            // order.
            var headerRow = new ReadableStatisticStringBuilder().Append("Value").Append("Readable value").Append("Percent of current").Append("Percent of all").ToString();
            var baseDuration = _baseSummary.TotalDuration;
            var referenceDuration = _referenceSummary?.TotalDuration;

            IEnumerable<KeyValuePair<string, object>> everythingElse = new Dictionary<string, object>()
                {
                    {"Statistic", headerRow}
                };

            // PPF statistics are left out here because they are rendered separately above and
            // counted as the PPF processing row below.
            everythingElse = everythingElse.Concat(_baseSummary.OperationTimings.Where(kvp => kvp.Key != MaintenanceMetricKey.PPFStatistics).Select(kvp => new KeyValuePair<string, object>(kvp.Key.ToString(), new ReadableStatisticStringBuilder().Append(kvp.Value).AppendReadable(kvp.Value).AppendFraction(kvp.Value, baseDuration).AppendFraction(kvp.Value, referenceDuration).ToString())));

            // The derived rows are added only when there is a positive duration to divide by.
            if (baseDuration > TimeSpan.Zero)
            {
                var totalSubOpTimings = _baseSummary.OperationTimings.Where(kvp => kvp.Key != MaintenanceMetricKey.PPFStatistics).Aggregate(TimeSpan.Zero, (sum, kvp) => sum + kvp.Value);
                var ppfDuration = ppfMetrics?.TotalDuration ?? TimeSpan.Zero;
                // Time not covered by PPF or the listed sub-operations. For example, 100 s total,
                // 30 s PPF and 50 s of sub-operations leave 20 s. It goes negative if the parts
                // add up to more than the total.
                var remainder = baseDuration - ppfDuration - totalSubOpTimings;

                everythingElse = everythingElse.Concat(new []
                {
                    new KeyValuePair<string, object>("PPF processing", new ReadableStatisticStringBuilder().Append(ppfDuration).AppendReadable(ppfDuration).AppendFraction(ppfDuration, baseDuration).AppendFraction(ppfDuration, referenceDuration).ToString()),
                    new KeyValuePair<string, object>("Other", new ReadableStatisticStringBuilder().Append(remainder).AppendReadable(remainder).AppendFraction(remainder, baseDuration).AppendFraction(remainder, referenceDuration).ToString()),
                    new KeyValuePair<string, object>("Total", new ReadableStatisticStringBuilder().Append(baseDuration).AppendReadable(baseDuration).AppendFraction(baseDuration, baseDuration).AppendFraction(baseDuration, referenceDuration).ToString()),
                });
            }

            props["Timings"] = everythingElse.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        }
    }

}
