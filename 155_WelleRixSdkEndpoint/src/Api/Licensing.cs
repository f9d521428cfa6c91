/*
 * Fetches the newest subscription license from the endpoint API and turns the HTTP outcome into a
 * CloudReturnResult. The synchronous method first reads the entity and client ids from the cache
 * provider and checks them with RequestGuard. It then sends an authenticated GET built from the
 * cached JSON web token and deserializes the body only on a 200 response. Failures at any step are
 * logged and mapped into a result instead of being thrown. The async variant runs the same
 * synchronous method inside a task.
 */
using System;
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
using Newtonsoft.Json;

namespace WelleRix.Sdk.Endpoint.Api
{
    /// <summary>
    ///     Class to facilitate interactions related to licensing
    /// </summary>
    internal class Licensing : ILicensing
    {
        private readonly ICacheProvider cacheProvider;
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;


        /// <summary>
        /// All three dependencies are required, so the methods below can use them without null
        /// checks.
        /// </summary>
        internal Licensing(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        ///     Retrieves the latest subscription based license key
        /// </summary>
        /// <returns></returns>
        public CloudReturnResult<EndpointManagerLicense> RetrieveLatestSubscriptionBasedLicenseKey()
        {
            try
            {
                // The entity id is read once and used both for the registration check and as the
                // request argument, so both see the same value.
                var entityId = cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                    return RequestGuard.NotRegistered<EndpointManagerLicense>();
                // The token is read only after the guard passes. An unregistered client returns
                // early without touching it.
                var jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Processing RetrieveLatestSubscriptionBasedLicenseKey Request");
                var response = roeClient.GetBaseRoeClient().ProcessRequest
                (HttpMethodType.Get, EndpointApiCallIdentifier.GetLatestSubscriptionBasedLicenseKey, null,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId);

                // This stays null for any status other than 200, so the mapper then gets only the
                // response with a null license.
                EndpointManagerLicense licenseKey = null;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Malformed or unexpected JSON throws here and is handled by the catch below,
                    // not returned as a partial result.
                    licenseKey = JsonConvert.DeserializeObject<EndpointManagerLicense>(response.ResponseData);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"HTTP Call Succesful");
                }

                return CloudReturnResultMapper.ToCloudReturnResult(response, licenseKey);
            }
            catch (Exception ex)
            {   
                // Exceptions from the cache, guard, request or deserialization all end up here.
                // They are logged and converted into a result, so callers get a result object
                // rather than an exception.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult<EndpointManagerLicense>(ex);
            }
        }

        /// <summary>
        ///     Retrieves the latest subscription based license key asynchronously
        /// </summary>
        /// <returns></returns>
        public Task<CloudReturnResult<EndpointManagerLicense>> RetrieveLatestSubscriptionBasedLicenseKeyAsync()
        {
            // Only wraps the synchronous call in a task. No cancellation token is passed.
            var task = new System.Threading.Tasks.TaskFactory<CloudReturnResult<EndpointManagerLicense>>();
            return task.StartNew(() => RetrieveLatestSubscriptionBasedLicenseKey());
        }
    }
}
