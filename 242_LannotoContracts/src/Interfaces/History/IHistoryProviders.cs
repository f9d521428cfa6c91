/*
 * Declares three history contracts: one returns filtered archived jobs with a total record count,
 * one queries chart data and updates per-job chart figures, and one returns error history.
 */
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using System.Collections.Generic;
using Job = Lannoto.Contracts.Data.Jobs.Job;

namespace Lannoto.Contracts.Interfaces.History
{
	public interface IArchivedJobProvider2
	{
		/// <summary>
		/// The out parameter returns a total record count that is separate from the returned list.
		/// </summary>
		List<ArchivedJob> Get(OperationHistoryFilter filter, out int totalRecords);
		List<ArchivedJob> GetProper(OperationHistoryFilter filter, out int totalRecords);
	}

	public interface IChartsV7Provider
	{
		// v7
		IEnumerable<DeduplicationRatioChart> QueryDeduplicationRatioChart(ChartQuery chartQuery);

		IEnumerable<BackupSizePieChart> QueryBackupSizePieChart(ChartQuery chartQuery);
		IEnumerable<TrendBackupSizeChart> QueryTrendBackupSizeChart(ChartQuery chartQuery);
		IEnumerable<TrendBackupTransferChart> QueryTrendBackupTransferChart(ChartQuery chartQuery);

		IEnumerable<TrendBackupDurationChart> QueryTrendBackupDurationChart(ChartQuery chartQuery);
		/// <summary>
		/// The range query reuses TrendBackupDurationChart as its element type.
		/// </summary>
		IEnumerable<TrendBackupDurationChart> QueryTrendBackupDurationRangeChart(ChartQuery chartQuery);

		#region Archival methods

		/// <summary>
		/// Each method takes a Job and returns nothing.
		/// </summary>
		void UpdateBackupFolderSize(Job job);
		void UpdateDataTransferred(Job job);
		void UpdateProtectedVmDataSize(Job job);
		void UpdateDuration(Job job);
		void UpdateDurationRange(Job job);

		#endregion Archival methods
	}

	public interface IErrorRepositoryProvider2
	{
		/// <summary>
		/// Get uses the filter and result types from the WelleRix.Contracts.Dto.History namespace,
		/// while GetProper takes this namespace's OperationHistoryFilter and returns a count
		/// through an out parameter.
		/// </summary>
		WelleRix.Contracts.Dto.History.ErrorHistoryResult Get(WelleRix.Contracts.Dto.History.OperationHistoryFilter filter);
		List<ErrorMessage> GetProper(OperationHistoryFilter filter, out int totalRecords);
	}
}
