using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;

namespace Lannoto.Contracts.Interfaces.History
{
    /// <summary>
    /// Chart reads plus the updates that feed chart data after each operation.
    /// </summary>
    public interface IChartsProvider
    {
        /// <summary>
        /// Executes the Query to get a CompressionChart
        /// </summary>
        /// <returns>A ChartData object with the requested data</returns>
        IEnumerable<CompressionChart> QueryCompressionChart(ChartQuery chartQuery);

        /// <summary>
        /// Executes the Query to get a DeduplicationRatioChart
        /// </summary>
        /// <returns>A ChartData object with the requested data</returns>
        IEnumerable<DeduplicationRatioChart> QueryDeduplicationRatioChart(ChartQuery chartQuery);

        /// <summary>
        /// Executes the Query to get a BackupSizePieChart
        /// </summary>
        /// <returns>A ChartData object with the requested data</returns>
        IEnumerable<BackupSizePieChart> QueryBackupSizePieChart(ChartQuery chartQuery);

        /// <summary>
        /// Executes the Query to get a TrendBackupSizeChart
        /// </summary>
        /// <returns>A ChartData object with the requested data</returns>
        IEnumerable<TrendBackupSizeChart> QueryTrendBackupSizeChart(ChartQuery chartQuery);

        /// <summary>
        /// Executes the Query to get a TrendBackupTransferChart
        /// </summary>
        /// <returns>A ChartData object with the requested data</returns>
        IEnumerable<TrendBackupTransferChart> QueryTrendBackupTransferChart(ChartQuery chartQuery);

        /// <summary>
        /// Executes the Query to get a TrendBackupDurationRangeChart
        /// </summary>
        /// <returns>A ChartData object with the requested data</returns>
        IEnumerable<TrendBackupDurationChart> QueryTrendBackupDurationRangeChart(ChartQuery chartQuery);

        /// <summary>
        /// Executes the Query to update the total size of the backup folder
        /// </summary>
        void UpdateBackupFolderSize(JobOperationType operationType, BaseOperationResult operationResult,
            BaseOperationRetrospective operationRetrospective, DateTime operationDateTime);

        /// <summary>
        /// Executes the Query to update the amount of data transferred from host to GD
        /// </summary>
        void UpdateDataTransferred(JobOperationType operationType, BaseOperationResult operationResult,
            BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId);

        /// <summary>
        /// Executes the Query to update the total size of the data on a particular VM
        /// </summary>
        void UpdateProtectedVmDataSize(JobOperationType operationType, BaseOperationResult operationResult,
            BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId);

        void InsertDurationRange(JobOperationType operationType, BaseOperationResult operationResult,
            BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId);

        /// <summary>
        /// Writes one job row to chart history; ReplicationFlags is stored with it for later
        /// filtering.
        /// </summary>
        void InsertChartsJobHistory(string virtualMachineDbId, string jobId, JobOperationType operationType, JobSubOperationType subOperationType, BaseResult jobResult, bool hasWarnings, DateTime? timeStarted, long totalDuration, uint ReplicationFlags);

        /// <summary>
        /// A null fromDate applies no lower date bound.
        /// </summary>
        List<ReplicationHistoryChart> GetChartsJobHistory(JobOperationType jobOperationType, string virtualMachineId, DateTime? fromDate = null);

        /// <summary>
        /// Returns the ids of the entries removed.
        /// </summary>
        List<string> CleanupChartsJobHistory();
    }
}
