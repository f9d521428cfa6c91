namespace WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.AgentApi.OperationHistory;
    using WelleRix.Contracts.Dto.PhysicalServerApi;
    using Data.Results;

    /// <summary>
    /// Physical Server API - Telemetry SDK common interface
    /// </summary>
    public interface IReporting
    {
        /// <summary>
        /// Sends operation history async
        /// </summary>
        /// <param name="operationHistoryList">The operation history list to send</param>
        /// <returns>CloudReturnResult API call result object</returns>
        CloudReturnResult SendOperationHistory(List<AgentOperationHistory> operationHistoryList);

        /// <summary>
        /// Sends operation history async
        /// </summary>
        /// <param name="operationHistoryList">The operation history list to send</param>
        /// <returns>CloudReturnResult API call result object</returns>
        Task<CloudReturnResult> SendOperationHistoryAsync(List<AgentOperationHistory> operationHistoryList);

        /// <summary>
        /// Update the physical server storage usage async
        /// </summary>
        /// <param name="physicalServerStorageStatistics">The usage statistics</param>
        /// <returns>CloudReturnResult API call result object</returns>
        CloudReturnResult UpdateStorageUsage(List<PhysicalServerStorageStatistic> physicalServerStorageStatistics);

        /// <summary>
        /// Update the physical server storage usage async
        /// </summary>
        /// <param name="physicalServerStorageStatistics">The usage statistics</param>
        /// <returns>CloudReturnResult API call result object</returns>
        Task<CloudReturnResult> UpdateStorageUsageAsync(List<PhysicalServerStorageStatistic> physicalServerStorageStatistics);

        /// <summary>
        /// Send free space alerts async
        /// </summary>
        /// <param name="physicalServerFreeSpaceAlerts">The alerts</param>
        /// <returns>CloudReturnResult API call result object</returns>
        CloudReturnResult SendFreeSpaceAlert(List<PhysicalServerFreeSpaceAlert> physicalServerFreeSpaceAlerts);

        /// <summary>
        /// Send free space alerts async
        /// </summary>
        /// <param name="physicalServerFreeSpaceAlerts">The alerts</param>
        /// <returns>CloudReturnResult API call result object</returns>
        Task<CloudReturnResult> SendFreeSpaceAlertAsync(List<PhysicalServerFreeSpaceAlert> physicalServerFreeSpaceAlerts);
    }
}
