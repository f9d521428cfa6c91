/*
 * Endpoint reporting contract that sends storage statistics and operation history lists, each as a
 * blocking and Task-returning call returning a plain CloudReturnResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.EndpointApi;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint
{
    public interface IReporting
    {
        CloudReturnResult UpdateStorageUsage(List<EndpointManagerStorageStatistic> endpointManagerStorageStatistics);

        Task<CloudReturnResult> UpdateStorageUsageAsync(List<EndpointManagerStorageStatistic> endpointManagerStorageStatistics);

        /// <summary>
        /// Operation history goes as one list per call, matching the list form of
        /// UpdateStorageUsage.
        /// </summary>
        CloudReturnResult SendOperationHistory(List<EndpointManagerOperationHistory> operationHistoryList);

        Task<CloudReturnResult> SendOperationHistoryAsync(
                List<EndpointManagerOperationHistory> operationHistoryList);
    }
}
