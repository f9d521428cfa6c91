using System;
using System.Reflection;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.AuthenticationApi;
using WelleRix.Contracts.Dto.Enums.Common;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Endpoint.Api
{
  /// <summary>
  /// Sends sign-in credentials to the cloud console and keeps the returned token and the username
  /// in the cache, so later calls from this endpoint can use them.
  /// </summary>
  internal class Authentication : IAuthentication
  {
    private readonly ILogProvider logProvider;  // the logProvider is defined as strictly being of type ILogProvider allowing all calls of that interface to be performed, but removing access to other non-interface calls, e.g. properties.
    private readonly ICacheProvider cacheProvider;
    private readonly RoeClient roeClient;

    internal Authentication(ILogProvider logProvider,
      ICacheProvider cacheProvider,
      RoeClient roeClient)
    {
      this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
      this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
      this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
    }

    /// <summary>
    /// Only runs when a client id and entity id are already cached; any exception is logged and
    /// returned as a result instead of being thrown.
    /// </summary>
    public CloudReturnResult Authenticate(CredentialsBrief credentialsBrief)
    {
      try
      {
        // Check the Username, and EntityId to see if we are an authenticated Endpoint
        if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId()))
          return RequestGuard.NotRegistered();

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing Authenticate request");

        var response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, EndpointApiCallIdentifier.Authenticate, credentialsBrief);

        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
          // The body is a JSON string, so it is deserialized rather than used raw, which drops the
          // surrounding quotes from the token.
          var jwtRaw = JsonConvert.DeserializeObject<string>(response.ResponseData);

          // Cache the new JsonWebToken if we have one.
          if (!string.IsNullOrWhiteSpace(jwtRaw))
          {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "HTTP call was succesful - Caching JWT.");
            // A blank or missing token leaves any earlier cached token in place, even when the
            // status is OK.
            cacheProvider.SaveJsonWebToken(jwtRaw);
          }
          
          // Cache the username as our new ClientId if the username is different to the one we have
          if (!credentialsBrief.Username.Equals(cacheProvider.GetClientId(), StringComparison.InvariantCultureIgnoreCase))
            cacheProvider.SaveClientId(credentialsBrief.Username);

        }
        return response.ToCloudReturnResult();
      }
      catch (Exception ex)
      {
        logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
        return ex.ToCloudReturnResult();
      }
    }

    /// <inheritdoc cref="IAuthentication"/>
    public System.Threading.Tasks.Task<CloudReturnResult> AuthenticateAsync(CredentialsBrief credentialsBrief) =>
      new System.Threading.Tasks.TaskFactory<CloudReturnResult>().StartNew(() => Authenticate(credentialsBrief));
  }
}
