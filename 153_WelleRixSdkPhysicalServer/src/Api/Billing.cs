/*
 * Reports a list of subscription usage statistics to the remote service for a registered physical
 * server. UpdateSubscriptionUsage refuses when no client id and entity id are cached. Otherwise it
 * sends the list as the body of a PUT, with the cached token as headers and the cached entity id.
 * Any exception is logged and mapped into a failed result, and UpdateSubscriptionUsageAsync queues
 * the same call as a task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace WelleRix.Sdk.PhysicalServer.Api
{
    internal class Billing : IBilling
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly RoeClient roeClient;

        internal Billing(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        public CloudReturnResult UpdateSubscriptionUsage(List<PhysicalServerSubscriptionUsageStatistic> physicalServerSubscriptionUsageStatistics)
        {
            try
            {
                // Read once so the guard and the request use the same entity id.
                string entityId = cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                // Not checked for a missing value, so calling before Authenticate sends whatever
                // token the cache holds.
                string jsonWebToken = cacheProvider.GetJsonWebToken();
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing UpdateSubscriptionUsage Request");

                // The list is passed as given, so an empty list or null is still sent and left to
                // the service to handle.
                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put,
                    WelleRix.Contracts.Dto.Enums.Common.PhysicalServerApiCallIdentifier.UpdateSubscriptionUsage, physicalServerSubscriptionUsageStatistics,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken),
                    entityId);

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Succesful");
                }

                // The result is mapped from the response for every status, and any non-OK status
                // becomes a failed result here.
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> UpdateSubscriptionUsageAsync(List<PhysicalServerSubscriptionUsageStatistic> physicalServerSubscriptionUsageStatistics)
        {
            // Exceptions are caught inside UpdateSubscriptionUsage, so the task completes with a
            // failed result instead of faulting for them.
            return new TaskFactory<CloudReturnResult>().StartNew(() => UpdateSubscriptionUsage(physicalServerSubscriptionUsageStatistics));
        }
    }
}
