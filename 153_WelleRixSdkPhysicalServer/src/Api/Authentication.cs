/*
 * Exchanges credentials for a JSON web token and caches it for later calls, but only after
 * Access.Register has cached a client id and entity id. The POST carries no token headers. A 200
 * response body is read as a JSON string, and the token is cached only if it is not blank. The
 * cached client id is then replaced by the username when the two differ, ignoring case. Exceptions
 * are logged and mapped into a failed result, and AuthenticateAsync queues the same call as a
 * task.
 */
using System;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.AuthenticationApi;
using Newtonsoft.Json;

namespace WelleRix.Sdk.PhysicalServer.Api
{
    internal class Authentication : IAuthentication
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly RoeClient roeClient;
   
        internal Authentication(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        public CloudReturnResult Authenticate(CredentialsBrief credentialsBrief)
        {
            try
            {
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId()))
                    return RequestGuard.NotRegistered();


                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing Authenticate request");

                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    WelleRix.Contracts.Dto.Enums.Common.PhysicalServerApiCallIdentifier.Authenticate, credentialsBrief);

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The body must be a JSON string literal: a quoted body "abc" yields abc,
                    // while an unquoted token makes DeserializeObject throw, and the catch turns
                    // that into a failed result.
                    string jsonWebToken = JsonConvert.DeserializeObject<string>(httpResponse.ResponseData);

                    // A blank token leaves any previously cached token in place, yet the result is
                    // still mapped from the 200 response as a success.
                    if (!string.IsNullOrWhiteSpace(jsonWebToken))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP call was succesful - Caching JWT.");
                        cacheProvider.SaveJsonWebToken(jsonWebToken);
                    }

                    // Comparison ignores case, so a username of "Server-A" against a cached
                    // "server-a" writes nothing. A null Username throws here after the token was
                    // already saved, and the catch returns a failed result.
                    if (!credentialsBrief.Username.Equals(cacheProvider.GetClientId(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        cacheProvider.SaveClientId(credentialsBrief.Username);
                    }
                }

                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> AuthenticateAsync(CredentialsBrief credentialsBrief)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => Authenticate(credentialsBrief));
        }
    }
}
