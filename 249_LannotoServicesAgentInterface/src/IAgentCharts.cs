/*
 * WCF contract for chart data. Every operation takes a session token and a ChartQuery, returns a
 * ServiceReturn status, and hands back its series through an out list. Each operation has its own
 * chart type.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentCharts
    {
        /// <summary>
        /// Drive status comes back as pie charts of backup size rather than a trend.
        /// </summary>
        [OperationContract]
        ServiceReturn PlotBackupDriveStatus(string sessionToken, ChartQuery chartQuery,
            out List<BackupSizePieChart> backupSizePieCharts);

        [OperationContract]
        ServiceReturn PlotTotalBackupSizePerDay(string sessionToken, ChartQuery chartQuery,
            out List<TrendBackupSizeChart> trendBackupSizeCharts);

        [OperationContract]
        ServiceReturn PlotAvgBackupDurationPerDay(string sessionToken, ChartQuery chartQuery,
            out List<TrendBackupDurationChart> trendBackupDurationCharts);

        /// <summary>
        /// Per-day transferred data uses its own transfer chart type, separate from the total size
        /// trend.
        /// </summary>
        [OperationContract]
        ServiceReturn PlotDataBackedUpPerDay(string sessionToken, ChartQuery chartQuery,
            out List<TrendBackupTransferChart> trendBackupTransferCharts);

        [OperationContract]
        ServiceReturn PlotCompression(string sessionToken, ChartQuery chartQuery,
            out List<CompressionChart> compressionCharts);

        /// <summary>
        /// Deduplication has a ratio chart type of its own, apart from compression.
        /// </summary>
        [OperationContract]
        ServiceReturn PlotDeduplicationRatio(string sessionToken, ChartQuery chartQuery,
            out List<DeduplicationRatioChart> deduplicationRatioCharts);
    }
}
