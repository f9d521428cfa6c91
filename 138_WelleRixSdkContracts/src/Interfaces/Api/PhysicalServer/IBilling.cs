namespace WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.PhysicalServerApi;
    using Data.Results;

    /// <summary>
    /// Service Provider - Physical Server API - Billing SDK common interface
    /// </summary>
    public interface IBilling
    {
        /// <summary>
        /// Update the physical server subscription usage async
        /// </summary>
        /// <param name="physicalServerSubscriptionUsageStatistics">The usage statistics</param>
        /// <returns>CloudReturnResult API call result object</returns>
        CloudReturnResult UpdateSubscriptionUsage(List<PhysicalServerSubscriptionUsageStatistic> physicalServerSubscriptionUsageStatistics);

        /// <summary>
        /// Update the physical server subscription usage async
        /// </summary>
        /// <param name="physicalServerSubscriptionUsageStatistics">The usage statistics</param>
        /// <returns>CloudReturnResult API call result object</returns>
        Task<CloudReturnResult> UpdateSubscriptionUsageAsync(List<PhysicalServerSubscriptionUsageStatistic> physicalServerSubscriptionUsageStatistics);
    }
}
