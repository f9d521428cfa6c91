/*
 * Declares one VM backup billing call, in blocking and Task-returning forms, that sends a list of
 * AgentSplaUsageStatistic records and yields a result with no payload.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.AgentApi;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup
{
    public interface IBilling
    {
        CloudReturnResult UpdateSubscriptionUsage(
            List<AgentSplaUsageStatistic> agentSplaUsageStatistics);

        Task<CloudReturnResult> UpdateSubscriptionUsageAsync(
            List<AgentSplaUsageStatistic> agentSplaUsageStatistics);
    }
}
