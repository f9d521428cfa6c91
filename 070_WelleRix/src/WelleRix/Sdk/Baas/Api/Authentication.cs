using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Baas.Roe;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.AuthenticationApi;
using Newtonsoft.Json;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Baas.Api
{
    /// <summary>
    ///     API request entry point for Authentication functionality.
    /// </summary>
    internal class Authentication : IAuthentication
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly RoeClient roeClient;


        /// <summary>Class constructor</summary>
        /// <param name="logProvider">A LogProvider instance</param>
        /// <param name="cacheProvider">A CacheProvider instance</param>
        /// <param name="roeClient">A RoeClient instance</param>
        internal Authentication(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        ///     Authenticate the user in Lannoto Cloud and cache the JsonWebToken + the client ID
        /// </summary>
        /// <param name="credentialsBrief">The credentials brief</param>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public CloudReturnResult Authenticate(CredentialsBrief credentialsBrief)
        {
            try
            {
                logProvider.Info("Processing Authenticate request");

                // The credentials go in the request body with no Authorization header, since no
                // token exists yet.
                var httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, BaasApiCallIdentifier.AuthenticateUrl, credentialsBrief);

                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    // The body is read as a JSON string, so a response with the token in quotes
                    // yields the bare token; a blank token is not cached and the old one stays.
                    var jsonWebToken = JsonConvert.DeserializeObject<string>(httpResponse.ResponseData);

                    if (!string.IsNullOrWhiteSpace(jsonWebToken))
                    {
                        logProvider.Info("HTTP call was succesful - Caching JWT.");

                        cacheProvider.SaveJsonWebToken(jsonWebToken);
                    }

                    // The client id is rewritten only when the username differs, ignoring case, so
                    // the cache is not written on every sign-in with the same account.
                    if (!credentialsBrief.Username.Equals(cacheProvider.GetClientId(), StringComparison.InvariantCultureIgnoreCase))
                    {

                        cacheProvider.SaveClientId(credentialsBrief.Username);
                    }
                }

                // Non-OK statuses are not thrown; they reach the caller through the mapped result,
                // and nothing is cached for them.
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception ex)
            {
                // Any failure, including a null credentials brief or a malformed body, is logged
                // and returned as a result rather than thrown.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        ///     Asynchronously authenticate the user in Lannoto Cloud and cache the JsonWebToken + the client ID
        /// </summary>
        /// <param name="credentialsBrief">The credentials</param>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public Task<CloudReturnResult> AuthenticateAsync(CredentialsBrief credentialsBrief)
        {
            // Runs the synchronous call on a pool thread; errors still arrive as a failed result,
            // not a faulted task.
            return new TaskFactory<CloudReturnResult>().StartNew(() => Authenticate(credentialsBrief));
        }
    }
}
