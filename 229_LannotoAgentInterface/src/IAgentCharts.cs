/*
 * WCF contract for backup history charts. Each operation takes the session token and a ChartQuery,
 * reports its outcome in the AgentServiceReturn and delivers the chart data through a list out
 * parameter.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data.History;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentCharts
    {
        /// <summary>
        /// Drive status comes back as pie charts; the per-day operations below return trend charts,
        /// and PlotCompression returns compression charts.
        /// </summary>
        [OperationContract]
        AgentServiceReturn PlotBackupDriveStatus(string sessionToken, ChartQuery chartQuery, out List<BackupSizePieChart> backupSizePieCharts);

        [OperationContract]
        AgentServiceReturn PlotTotalBackupSizePerDay(string sessionToken, ChartQuery chartQuery, out List<TrendBackupSizeChart> trendBackupSizeCharts);

        [OperationContract]
        AgentServiceReturn PlotAvgBackupDurationPerDay(string sessionToken, ChartQuery chartQuery, out List<TrendBackupDurationChart> trendBackupDurationCharts);

        [OperationContract]
        AgentServiceReturn PlotDataBackedUpPerDay(string sessionToken, ChartQuery chartQuery, out List<TrendBackupTransferChart> trendBackupTransferCharts);

        [OperationContract]
        AgentServiceReturn PlotCompression(string sessionToken, ChartQuery chartQuery, out List<CompressionChart> compressionCharts);
    }
}
