/*
 * Holds optimization progress per realm, keyed by realm GUID, and turns it into metrics: one bytes
 * metric for each PPF entry of each realm, then a total. The indexer and the public dictionary use
 * the same storage.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Constants;
using Lannoto.Store.Contracts.Operations;

namespace Lannoto.Providers.Controllers.Common.Progress {
    internal class MaintenanceOperationProgressStatus<T>
        where T : PPFOptimizationProgressStatus {
        /// <summary>
        /// Reading an unknown realm throws KeyNotFoundException; setting adds the realm or replaces
        /// its entry.
        /// </summary>
        public T this[System.Guid realmId] {
            get => RealmOptimizationProgressStatus[realmId];
            set => RealmOptimizationProgressStatus[realmId] = value;
        }

        /// <summary>
        /// This is recomputed on each read and gives 0 when no realm is stored.
        /// </summary>
        public long TotalReclaimedSpaceBytes => RealmOptimizationProgressStatus.Aggregate(0L, (sum, progress) => sum + progress.Value.TotalReclaimedSpaceBytes);

        public Dictionary<System.Guid, T> RealmOptimizationProgressStatus = new Dictionary<System.Guid, T>();

        public virtual MetricCollection ToMetricCollection() {
            MetricCollection mc = new MetricCollection();
            int metricIndex = 0;

            foreach (var val in RealmOptimizationProgressStatus.Values) {
                foreach (var ppfSpaceReclaim in val.PPFReclaimedSpaceBytes) {
                    // Keys are numbered in enumeration order, so two realms with two and one PPF
                    // entries get indexes 0 to 2.
                    mc.Add(new BytesMetric(new MetricKey(metricIndex++, $"Realm {val.RealmId} | PPF {ppfSpaceReclaim.Key}", -1), ppfSpaceReclaim.Value));
                }
            }

            // metricIndex is one past the last PPF metric, so Total gets 3 in that example and 0
            // when nothing is stored.
            mc.Add(new BytesMetric(new MetricKey(metricIndex, "Total", -1), TotalReclaimedSpaceBytes));

            return mc;
        }
    }
}
