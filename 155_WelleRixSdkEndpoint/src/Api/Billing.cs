/*
 * Sends endpoint-manager subscription usage statistics to the endpoint API as a PUT and turns the
 * HTTP response, or any exception thrown on the way, into a CloudReturnResult. The synchronous
 * method first checks that a client id and an entity id are cached. It then reads the cached JSON
 * web token, maps it to request headers and passes the entity id with the request. The async
 * variant only runs the synchronous method on a new task.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using EndpointApi = WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Sdk.Endpoint.Api
{
  internal class Billing : IBilling
  {
    private readonly ILogProvider logProvider;  // the logProvider is defined as strictly being of type ILogProvider allowing all calls of that interface to be performed, but removing access to other non-interface calls, e.g. properties.
    private readonly ICacheProvider cacheProvider;
    private readonly RoeClient roeClient;

    internal Billing(ILogProvider logProvider,
      ICacheProvider cacheProvider,
      RoeClient roeClient)
    {
      this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
      this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
      this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
    }

    public CloudReturnResult UpdateSubscriptionUsage(List<EndpointApi.EndpointManagerSubscriptionUsageStatistic> endpointManagerSubscriptionUsageStatistics)
    {
      try
      {
        // Read once, so the registration check and the request's entity id argument use the same
        // cached value.
        var entityId = cacheProvider.GetEntityId();

        // Check the Username, and EntityId to see if we are an authenticated Endpoint
        if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
          return RequestGuard.NotRegistered();

        var jsonWebToken = cacheProvider.GetJsonWebToken();

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing UpdateSubscriptionUsage Request");

        // PUT with the statistics list as the body, the cached token mapped to headers and the
        // entity id as an extra argument; a non-OK status comes back in the response rather than
        // as an exception.
        var response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put, EndpointApiCallIdentifier.UpdateSubscriptionUsage, endpointManagerSubscriptionUsageStatistics, jsonWebToken.MapAsHeaders(), entityId);

        // Only success is traced; any other status still reaches the caller unchanged through the
        // returned result.
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "HTTP Call Succesful");

        return response.ToCloudReturnResult();
      }
      catch (Exception ex)
      {
        // Failures from the cache, the guard, the request or the mapping are traced and returned
        // as a CloudReturnResult built from the exception instead of being rethrown.
        logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
        return ex.ToCloudReturnResult();
      }
    }

    #region Async
    /// <inheritdoc cref="IBilling"/>
    public System.Threading.Tasks.Task<CloudReturnResult> UpdateSubscriptionUsageAsync(List<EndpointApi.EndpointManagerSubscriptionUsageStatistic> endpointManagerSubscriptionUsageStatistics) =>
      new System.Threading.Tasks.TaskFactory<CloudReturnResult>().StartNew(() => UpdateSubscriptionUsage(endpointManagerSubscriptionUsageStatistics));
    #endregion
  }
}
