/*
 * Builds and traces a statistics report for a secondary backup. The constructor merges the
 * per-source-file statistics into one summary flagged as secondary. It also extends the given time
 * indicators with "Other" and "Total" entries taken from the telemetry's total duration.
 * AggregateFrom folds operation summaries into that summary, so it must run before Report if they
 * are to appear. Report then traces the summary, the duration breakdown and the telemetry inside
 * one region.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts.Operations.Backup;

namespace Lannoto.Providers.Deduplication.Contracts.Statistics
{
	internal class SecondaryBackupStatisticsReport : IBackupStatisticsReport
	{
		private readonly Telemetry _telemetry;
		private readonly BackupStatistics _statsVm;
		private readonly List<TimeKeyPerformanceIndicator> _timeKeyPerformanceIndicators;

		public IList<BackupStatistics> SourceFileStats { get; }

		public SecondaryBackupStatisticsReport(
			IList<BackupStatistics> sourceFileStats,
			Telemetry telemetry,
			IEnumerable<TimeKeyPerformanceIndicator> timeKeyPerformanceIndicators)
		{
			SourceFileStats = sourceFileStats;
			_telemetry = telemetry;
			// The indicators are copied into a new list, so adding the two extra entries leaves
			// the caller's sequence unchanged.
			_timeKeyPerformanceIndicators = new List<TimeKeyPerformanceIndicator>(timeKeyPerformanceIndicators);
			// "Other" is the total minus the sum of the supplied indicators. For example, a 100 s
			// total with indicators of 30 s and 50 s gives 20 s.
			var restOfBackupTimeKeyPerformanceIndicator = new TimeKeyPerformanceIndicator("Other")
			{
				CustomDuration = _telemetry.TotalDuration - _timeKeyPerformanceIndicators.Aggregate(TimeSpan.Zero, (total, current) => total + current.Elapsed)
			};

			var totalBackupTimeKeyPerformanceIndicator = new TimeKeyPerformanceIndicator("Total")
			{
				CustomDuration = telemetry.TotalDuration
			};

			// These entries are added only after the sum above is taken, so neither counts toward
			// "Other".
			_timeKeyPerformanceIndicators.Add(restOfBackupTimeKeyPerformanceIndicator);
			_timeKeyPerformanceIndicators.Add(totalBackupTimeKeyPerformanceIndicator);

			_timeKeyPerformanceIndicators
				.ForEach(timeKeyPerformanceIndicator =>
					{
						// Every indicator, including "Other" and "Total", gets the same telemetry
						// total as its TotalDuration.
						timeKeyPerformanceIndicator.TotalDuration = _telemetry.TotalDuration;
					});

			_statsVm = BackupStatistics.Aggregate(sourceFileStats, telemetry.TotalDuration);
			_statsVm.IsSecondaryBackup = true;
			_statsVm.RenderSanityCheckedBlocksStatistics = true;
		}

		public void AggregateFrom(BackupOperationSummary backupOperationSummary)
		{
			_statsVm.AggregateFrom(backupOperationSummary);
		}

		public void Report()
		{
			using (Tracer.Region("Statistics and Telemetry", this))
			{
				Tracer.Info("Statistics for VM", _statsVm, this);
				Tracer.Info("Duration breakdown:", _timeKeyPerformanceIndicators, this);
				Tracer.Info("Secondary backup telemetry", _telemetry, this);
			}
		}
	}
}
