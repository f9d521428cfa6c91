using System.Collections.Generic;
using Lannoto.Store.Contracts.Operations.Maintenance;

namespace Lannoto.Store.Ground.Providers.Retention.Statistics
{
    internal partial class PPFMaintenanceMetrics
    {
        /// <summary>
        /// The first group holds the steps done for one PPF, one after another, so their sum is
        /// the PPF's duration; the second breaks the block purge down into its parts.
        /// </summary>
        private static readonly MaintenanceMetricGroup[] _timingGroups =
        {
            new MaintenanceMetricGroup((IEnumerable<MaintenanceMetricKey>)new[]
            {
                MaintenanceMetricKey.RestrictingPPF, MaintenanceMetricKey.MergeLinkSolos, MaintenanceMetricKey.PurgeBlocks,
                MaintenanceMetricKey.UploadMetadataFiles, MaintenanceMetricKey.PPFOptimization
            }),
            new MaintenanceMetricGroup(MaintenanceMetricKey.PurgeBlocks, (IEnumerable<MaintenanceMetricKey>)new[]
            {
                MaintenanceMetricKey.CountUnrefBlocks, MaintenanceMetricKey.PopulateUnrefBlocks, MaintenanceMetricKey.ReinsertUnrefBlocks,
                MaintenanceMetricKey.StartUntracking, MaintenanceMetricKey.UntrackBlocks, MaintenanceMetricKey.StopUntracking,
                MaintenanceMetricKey.PPFRemoveBlocks
            })
        };

        public IEnumerable<MaintenanceMetricGroup> TimingGroups => _timingGroups;
    }
}
