/*
 * Registers, configures and unregisters an endpoint manager with the remote endpoint API. Each
 * HTTP outcome comes back as a CloudReturnResult instead of an exception. Every operation gets its
 * request client from the shared RoeClient, which picks URLs by call identifier. The cache
 * provider serves as the store for client id, entity id, region id and the JSON web token.
 * GetMspDetails and Register run only while no client is registered, and both first reset
 * authentication and delta state; SetPublicKey and SetTimeZone need an existing registration and
 * send the cached token as headers. Unregister resets that state whatever its outcome, and each
 * Async method runs its synchronous counterpart as a task.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PlatformApi;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Endpoint.Api
{
    /// <summary>
    /// Access management class.
    /// </summary>
    internal class Access : IAccess
    {
        #region Properties

        /// <summary>
        /// The log provider.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// The cache provider.
        /// </summary>
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// Platform region interface.
        /// </summary>
        private readonly IPlatformRegions platformRegions;

        /// <summary>
        /// SDK delta provide.
        /// </summary>
        private readonly IEndpointDeltaProvider endpointDeltaProvider;

        /// <summary>
        /// The base roe client.
        /// </summary>
        private readonly RoeClient roeClient;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Access"/> class.
        /// </summary>
        /// <param name="logProvider">
        /// The log provider.
        /// </param>
        /// <param name="cacheProvider">
        /// The cache provider.
        /// </param>
        /// <param name="platformRegions">
        /// The platform regions.
        /// </param>
        /// <param name="endpointDeltaProvider">
        /// SDK delta provide.
        /// </param>
        /// <param name="roeClient">
        /// The base roe client.
        /// </param>
        /// <exception cref="ArgumentNullException"></exception>
        internal Access(ILogProvider logProvider, ICacheProvider cacheProvider, IPlatformRegions platformRegions, IEndpointDeltaProvider endpointDeltaProvider, RoeClient roeClient)
        {
            // All five collaborators are required and checked at construction, so no method body
            // has to null-check them later.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.platformRegions = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            this.endpointDeltaProvider = endpointDeltaProvider ?? throw new ArgumentNullException(nameof(endpointDeltaProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The get MSP details.
        /// </summary>
        /// <param name="endpointManagerAuthenticationDetails">
        /// The endpoint manager authentication details.
        /// </param>
        /// <returns>
        /// </returns>
        public CloudReturnResult<EndpointManagerMspDetails> GetMspDetails(EndpointManagerAuthenticationDetails endpointManagerAuthenticationDetails)
        {
            // Any exception is turned into an error result by the catch below rather than reaching
            // the caller, including one from a null argument or a response body that fails to
            // deserialize.
            try
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing GetMspDetails Request");

                // Fetching MSP details belongs to the pre-registration flow. It is refused while
                // the guard sees a cached client id and entity id, so the caller must unregister
                // first.
                if (RequestGuard.IsClientRegistered(this.cacheProvider.GetClientId(), this.cacheProvider.GetEntityId()))
                {
                    return RequestGuard.AlreadyRegistered<EndpointManagerMspDetails>(null);
                }

                // Clear cache
                this.cacheProvider.ClearAuthenticationCache();
                // Authentication cache and delta state are reset before any network call. They
                // stay reset even if the region lookup or the HTTP request then fails.
                this.endpointDeltaProvider.ResetDeltaProvider();

                // Retrieve remote region data
                var regionResult = this.platformRegions.GetRegionByAccessKey(endpointManagerAuthenticationDetails.AccessKey);
                // The access key decides which region the later request targets. Without an OK
                // lookup there is no region id to cache, so the method stops here.
                if (regionResult.HttpStatusCode != HttpStatusCode.OK)
                {
                    // The exception is created only to reuse the same logging and result
                    // conversion as thrown errors; it is never thrown.
                    var retrieveRegionException = new Exception("Failed to retrieve remote region for access key");
                    this.logProvider.Trace(retrieveRegionException, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod()?.Name));
                    return retrieveRegionException.ToCloudReturnResult<EndpointManagerMspDetails>();
                }

                // Cache region id
                this.cacheProvider.SaveRegionId(regionResult.Data.Id);

                // Process request
                var httpResponse = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, EndpointApiCallIdentifier.GetMspDetails, endpointManagerAuthenticationDetails);

                // Save result object
                EndpointManagerMspDetails returnResult = null;
                // Only an OK body is deserialized. For any other status returnResult stays null,
                // and the status still reaches the caller through ToCloudReturnResult.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    // Save result if status code was OK
                    returnResult = JsonConvert.DeserializeObject<EndpointManagerMspDetails>(httpResponse.ResponseData);
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Succesful");
                }

                // Return result
                return httpResponse.ToCloudReturnResult(returnResult);
            }
            catch (Exception ex)
            {
                // Failures are logged under the same type and method label as the progress
                // messages, then converted into a typed error result.
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult<EndpointManagerMspDetails>();
            }
        }

        /// <summary>
        /// The get MSP details async.
        /// </summary>
        /// <param name="endpointManagerAuthenticationDetails">
        /// The endpoint manager authentication details.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task<CloudReturnResult<EndpointManagerMspDetails>> GetMspDetailsAsync(EndpointManagerAuthenticationDetails endpointManagerAuthenticationDetails)
        {
            // Runs GetMspDetails as a new task. That method catches its own exceptions, so the
            // task normally completes with an error result instead of faulting.
            return new TaskFactory<CloudReturnResult<EndpointManagerMspDetails>>().StartNew(() => { return this.GetMspDetails(endpointManagerAuthenticationDetails); });
        }

        /// <summary>
        /// The register.
        /// </summary>
        /// <param name="endpointManagerInformation">
        /// The endpoint manager information.
        /// </param>
        /// <returns>
        /// </returns>
        public CloudReturnResult<string> Register(EndpointManagerInformation endpointManagerInformation)
        {
            try
            {
                // Registration is refused when the guard sees a cached client and entity id, so a
                // second Register call cannot replace an existing identity.
                if (RequestGuard.IsClientRegistered(this.cacheProvider.GetClientId(), this.cacheProvider.GetEntityId()))
                {
                    return RequestGuard.AlreadyRegistered<string>(null);
                }

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing Register Request");

                // Set our client id for the first time
                endpointManagerInformation.Id = Guid.NewGuid().ToString();

                // Clear cache
                this.cacheProvider.ClearAuthenticationCache();
                // The new Guid has already been written into the caller's object at this point.
                // The caches are cleared before the request, so a failed registration leaves no
                // authenticated state behind.
                this.endpointDeltaProvider.ResetDeltaProvider();

                // No token headers are sent, because the client is not yet authenticated. The
                // consumer entity id is passed as the last argument along with the body.
                var httpResponse = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, EndpointApiCallIdentifier.Register, endpointManagerInformation, null, endpointManagerInformation.ConsumerEntityId);
                // The generated id and the entity id are cached only on an OK response. These two
                // values are what the registration guard checks in every other method.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful - Caching EntityId and ClientId");

                    // Cache client id
                    this.cacheProvider.SaveClientId(endpointManagerInformation.Id);
                    this.cacheProvider.SaveEntityId(endpointManagerInformation.ConsumerEntityId);
                }

                // The returned string is read back from the cache rather than taken from the new
                // Guid. On a non-OK response it is whatever the cache provider returns at that
                // point, not the id that was sent.
                return httpResponse.ToCloudReturnResult<string>(this.cacheProvider.GetClientId());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult<string>();
            }
        }

        /// <summary>
        /// The register async.
        /// </summary>
        /// <param name="endpointManagerInformation">
        /// The endpoint manager information.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task<CloudReturnResult<string>> RegisterAsync(EndpointManagerInformation endpointManagerInformation)
        {
            // Wraps Register in a task, the same way GetMspDetailsAsync wraps GetMspDetails.
            return new TaskFactory<CloudReturnResult<string>>().StartNew(() => { return this.Register(endpointManagerInformation); });
        }

        /// <summary>
        /// The set public key.
        /// </summary>
        /// <param name="publicKey">
        /// The public key.
        /// </param>
        /// <returns>
        /// </returns>
        public CloudReturnResult SetPublicKey(string publicKey)
        {
            try
            {
                // The entity id is read once and used both for the guard and as the request's
                // entity argument, so both see the same value.
                var entityId = this.cacheProvider.GetEntityId();
                // Unlike the two pre-registration methods, this one needs an existing registration
                // and otherwise returns the guard's not-registered result.
                if (!RequestGuard.IsClientRegistered(this.cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                // The cached token is only mapped to request headers here; this call neither
                // fetches nor renews it.
                var jwt = this.cacheProvider.GetJsonWebToken();

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing SetPublicKey Request");

                // PUT with the key string as given as the body. Nothing here checks it, so a null
                // or empty key is passed on unchanged.
                var httpResponse = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put, EndpointApiCallIdentifier.SetPublicKey, publicKey, JsonWebTokenMapper.MapAsHeaders(jwt), entityId);
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");
                }

                // Non-OK statuses are only left unlogged here; they reach the caller through the
                // result conversion.
                return httpResponse.ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// The set public key async.
        /// </summary>
        /// <param name="publicKey">
        /// The public key.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task<CloudReturnResult> SetPublicKeyAsync(string publicKey)
        {
            // Wraps SetPublicKey in a task, like the other Async methods.
            return new TaskFactory<CloudReturnResult>().StartNew(() => { return this.SetPublicKey(publicKey); });
        }

        /// <summary>
        /// The set time zone.
        /// </summary>
        /// <param name="endpointManagerTimeZone">
        /// The endpoint manager time zone.
        /// </param>
        /// <returns>
        /// </returns>
        public CloudReturnResult SetTimeZone(EndpointManagerTimeZone endpointManagerTimeZone)
        {
            try
            {
                // Follows the same guard, token and PUT sequence as SetPublicKey; only the call
                // identifier and body differ.
                var entityId = this.cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(this.cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                var jwt = this.cacheProvider.GetJsonWebToken();

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing SetTimeZone Request");

                var httpResponse = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put, EndpointApiCallIdentifier.SetTimeZone, endpointManagerTimeZone, JsonWebTokenMapper.MapAsHeaders(jwt), entityId);
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");
                }

                return httpResponse.ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// The set time zone async.
        /// </summary>
        /// <param name="endpointManagerTimeZone">
        /// The endpoint manager time zone.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task<CloudReturnResult> SetTimeZoneAsync(EndpointManagerTimeZone endpointManagerTimeZone)
        {
            // Wraps SetTimeZone in a task, like the other Async methods.
            return new TaskFactory<CloudReturnResult>().StartNew(() => { return this.SetTimeZone(endpointManagerTimeZone); });
        }

        /// <summary>
        /// The unregister.
        /// </summary>
        /// <returns>
        /// </returns>
        public CloudReturnResult Unregister()
        {
            // There is no registration guard here, so the request is sent even when nothing is
            // cached; the finally block still resets state.
            try
            {
                // Both values must be read before the finally block clears the authentication
                // cache.
                var jwt = this.cacheProvider.GetJsonWebToken();
                var entityId = this.cacheProvider.GetEntityId();

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing Unregister Request");

                // DELETE with no body; authentication comes only from the token headers.
                var httpResponse = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Delete, EndpointApiCallIdentifier.Unregister, null, JsonWebTokenMapper.MapAsHeaders(jwt), entityId);
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");
                }

                return httpResponse.ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
            finally
            {
                // Runs after the try or catch has produced its result. Local authentication and
                // delta state are therefore reset whether the server accepted the request,
                // returned an error status or the call threw.
                this.cacheProvider.ClearAuthenticationCache();
                this.endpointDeltaProvider.ResetDeltaProvider();
            }
        }

        /// <summary>
        /// The unregister async.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task<CloudReturnResult> UnregisterAsync()
        {
            // Wraps Unregister in a task, like the other Async methods.
            return new TaskFactory<CloudReturnResult>().StartNew(() => { return this.Unregister(); });
        }

        #endregion
    }
}
