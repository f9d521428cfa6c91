/*
 * Endpoint billing contract that sends a list of EndpointManagerSubscriptionUsageStatistic
 * entries, as a blocking or Task-returning call, and gets back a plain CloudReturnResult with no
 * data.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.EndpointApi;

using WelleRix.Sdk.Contracts.Data.Results;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint
{
    public interface IBilling
    {
        CloudReturnResult UpdateSubscriptionUsage(List<EndpointManagerSubscriptionUsageStatistic> endpointManagerSubscriptionUsageStatistics);

        Task<CloudReturnResult> UpdateSubscriptionUsageAsync(List<EndpointManagerSubscriptionUsageStatistic> endpointManagerSubscriptionUsageStatistics);
    }
}
