/*
 * Sends storage-usage statistics and operation history from the endpoint manager to the endpoint
 * API. Both synchronous methods follow the same sequence: read the entity and client ids from the
 * cache and check them with RequestGuard, then issue an authenticated PUT with the supplied list
 * as the body. The HTTP response is mapped to a CloudReturnResult, and any exception is logged and
 * mapped to a result as well. The async methods wrap the synchronous ones in tasks. The class
 * shares its cache, log provider and request client with the other API classes through the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Endpoint.Api
{
    /// <summary>
    ///     Class to facilitate interactions to do with reporting
    /// </summary>
    internal class Reporting : IReporting
    {
        private readonly ICacheProvider cacheProvider;
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// A null dependency throws ArgumentNullException here, so every method can use them
        /// directly.
        /// </summary>
        internal Reporting(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #region Public methods

        /// <summary>
        ///     Updates the storage usage stats for the repositories connected to the FMM
        /// </summary>
        /// <return></return>
        public CloudReturnResult UpdateStorageUsage(List<EndpointManagerStorageStatistic> endpointManagerStorageStatistics)
        {
            try
            {
                // The entity id is read once and reused for the guard and the request. If the
                // guard fails, the method returns RequestGuard's result before the token is read
                // or any request is sent.
                var entityId = cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                    return RequestGuard.NotRegistered();
                var jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing UpdateStorageUsage request");
                // The list is passed to the request as the PUT body exactly as given. A null or
                // empty list is not rejected here.
                var response = roeClient.GetBaseRoeClient().ProcessRequest
                (HttpMethodType.Put, EndpointApiCallIdentifier.UpdateStorageUsage, endpointManagerStorageStatistics
                    , JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId);

                // Success is logged only for a 200 response. Other statuses are not logged here,
                // but the mapper still builds the result from the response so the caller can
                // inspect it.
                if (response.StatusCode == HttpStatusCode.OK)
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "HTTP Call Successful");

                // This payload-less overload is used because the PUT has no typed response body to
                // deserialize.
                return CloudReturnResultMapper.ToCloudReturnResult(response);
            }
            catch (Exception ex)
            {
                // Guard, cache and request exceptions all land here and become a result instead of
                // propagating.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        ///     Updates the storage usage stats for the repositories connected to the FMM asynchronously
        /// </summary>
        /// <param name="endpointManagerStorageStatistics"></param>
        /// <returns></returns>
        public Task<CloudReturnResult> UpdateStorageUsageAsync(List<EndpointManagerStorageStatistic> endpointManagerStorageStatistics)
        {
            // The lambda holds the same list reference the caller passed in. Changing the list
            // before the task sends it would change what is sent.
            var task = new TaskFactory<CloudReturnResult>();
            return task.StartNew(() => UpdateStorageUsage(endpointManagerStorageStatistics));
        }

        /// <summary>
        ///     Sends a list of operations that occured on the Endpoint Manager
        /// </summary>
        /// <param name="operationHistoryList"></param>
        /// <returns></returns>
        public CloudReturnResult SendOperationHistory(List<EndpointManagerOperationHistory> operationHistoryList)
        {
            try
            {
                // This follows the same guard-then-token order as UpdateStorageUsage, so an
                // unregistered client is rejected before any network call.
                var entityId = cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                    return RequestGuard.NotRegistered();
                var jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    $"Processing SendOperationHistory Request");
                // The operation history list is sent unchanged as the PUT body, along with the
                // token headers and the entity id.
                var response = roeClient.GetBaseRoeClient().ProcessRequest
                (HttpMethodType.Put, EndpointApiCallIdentifier.SendOperationHistory, operationHistoryList,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId);

                // As in UpdateStorageUsage, only a 200 response is traced, while every response is
                // mapped to the returned result.
                if (response.StatusCode == HttpStatusCode.OK)
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "HTTP Call Successful");

                return CloudReturnResultMapper.ToCloudReturnResult(response);
            }
            catch (Exception ex)
            {
                // Any failure, including a problem sending the list, is logged and returned as an
                // exception-based result.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }
        
        /// <summary>
        ///     Sends a list of operations that occured on the Endpoint Manager asynchronously
        /// </summary>
        /// <param name="operationHistoryList"></param>
        /// <returns></returns>
        public Task<CloudReturnResult> SendOperationHistoryAsync(List<EndpointManagerOperationHistory> operationHistoryList)
        {
            // The list is captured by reference for the task. The caller should not modify it
            // until the returned task completes.
            var task = new TaskFactory<CloudReturnResult>();
            return task.StartNew(() => SendOperationHistory(operationHistoryList));
        }

        #endregion
    }
}
