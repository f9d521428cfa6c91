/*
 * Declares VM backup reporting calls, each a blocking and Task-returning pair that sends a list
 * and returns a result with no payload. They cover operation history, storage usage statistics and
 * free-space alerts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.AgentApi.Alert;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using WelleRix.Contracts.Dto.AgentApi.OperationHistory;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup
{
    public interface IReporting
    {
        CloudReturnResult SendOperationHistory(List<AgentOperationHistory> operationHistoryList);

        Task<CloudReturnResult> SendOperationHistoryAsync(List<AgentOperationHistory> operationHistoryList);

        CloudReturnResult UpdateStorageUsage(List<StorageStatistic> storageStatistics);

        Task<CloudReturnResult> UpdateStorageUsageAsync(List<StorageStatistic> storageStatistics);

        /// <summary>
        /// Alerts are passed as a list of FreeSpaceAlertBrief items, so several can go in one call.
        /// </summary>
        CloudReturnResult SendFreeSpaceAlert(List<FreeSpaceAlertBrief> freeSpaceAlerts);

        Task<CloudReturnResult> SendFreeSpaceAlertAsync(List<FreeSpaceAlertBrief> freeSpaceAlerts);
    }
}
