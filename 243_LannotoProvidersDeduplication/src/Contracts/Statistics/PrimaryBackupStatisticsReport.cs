/*
 * Collects per-file backup statistics for one VM backup and writes them to the trace. The
 * constructor aggregates the file statistics into a VM total using the telemetry's total duration.
 * It also builds a replication summary from only those files that carry replication statistics.
 * AggregateFrom folds an operation summary into that VM total, so it has to be called before
 * Report for its numbers to show. Report traces each file, the VM total, the replication summary
 * when there is one, and the telemetry, all inside one trace region.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts.Operations.Backup;

namespace Lannoto.Providers.Deduplication.Contracts.Statistics
{
    internal class PrimaryBackupStatisticsReport : IBackupStatisticsReport
    {
        public IList<BackupStatistics> SourceFileStats { get; }
        private readonly Telemetry _telemetry;

        private readonly BackupStatistics _statsVm;
        private readonly ReplicationSourceBlockStatisticsSummary _statsVmReplication;

        public PrimaryBackupStatisticsReport(IList<BackupStatistics> sourceFileStats, Telemetry telemetry)
        {
            SourceFileStats = sourceFileStats;
            _telemetry = telemetry;
            _statsVm = BackupStatistics.Aggregate(sourceFileStats, telemetry.TotalDuration);
            // Turns on sanity-checked block output for the VM total only; the per-file statistics
            // keep their own setting.
            _statsVm.RenderSanityCheckedBlocksStatistics = true;

            _statsVmReplication = ReplicationSourceBlockStatisticsSummary.Compute(
                from w in sourceFileStats where w.replicationSummaryStatistics != null
                select w.replicationSummaryStatistics);
        }

        public void AggregateFrom(BackupOperationSummary backupOperationSummary)
        {
            _statsVm.AggregateFrom(backupOperationSummary);
        }

        public void Report()
        {
            using (Tracer.Region("Statistics and Telemetry", this))
            {
                foreach (BackupStatistics backupStatistics in SourceFileStats)
                {
                    Tracer.Info("Statistics for " + Paths.GetFileName(backupStatistics.SourceDescriptor.OriginalPath) + ":", backupStatistics, this);
                }
                Tracer.Info("Statistics for VM", _statsVm, this);

                // Compute may yield null, and then the replication section is left out of the
                // report.
                if (_statsVmReplication != null)
                {
                    Tracer.Info("Replication Statistics for VM", _statsVmReplication, this);
                }

                Tracer.Info("Primary backup telemetry", _telemetry, this);
            }
        }
    }
}
