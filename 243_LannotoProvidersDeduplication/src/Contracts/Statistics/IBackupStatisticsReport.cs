/*
 * Interface for a backup statistics report that holds per-source-file statistics, takes in
 * operation summaries and then writes itself out.
 */
using System.Collections.Generic;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts.Operations.Backup;

namespace Lannoto.Providers.Deduplication.Contracts.Statistics
{
	public interface IBackupStatisticsReport
	{
		IList<BackupStatistics> SourceFileStats { get; }

		void AggregateFrom(BackupOperationSummary backupOperationSummary);

		void Report();
	}
}
