/*
 * Manages the lifecycle of a physical server's registration with the remote service: reading MSP
 * details, registering, setting the public key and time zone, and unregistering. Each synchronous
 * method checks the cached client and entity ids with RequestGuard, sends one HTTP request through
 * roeClient's base client, and maps the response or any caught exception into a CloudReturnResult,
 * so exceptions do not leave these methods. GetMspDetails and Register run only while
 * unregistered, and SetPublicKey and SetTimeZone run only once Register has cached the ids.
 * Unregister has no guard and always clears the authentication cache and resets the delta
 * provider. Each Async variant queues its synchronous counterpart as a task.
 */
using System;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using Newtonsoft.Json;

namespace WelleRix.Sdk.PhysicalServer.Api
{
    internal class Access : IAccess
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly IPlatformRegions platformRegions;
        private readonly IPhysicalServerDeltaProvider physicalServerDeltaProvider;
        private readonly IPhysicalServerSocketClient socketClient;
        /// <summary>
        /// Every request in this class goes through roeClient.GetBaseRoeClient().ProcessRequest,
        /// which returns an HttpResponse whose StatusCode and ResponseData are read below.
        /// </summary>
        private readonly RoeClient roeClient;

        /// <summary>
        /// A null dependency throws ArgumentNullException here, so the methods use the fields
        /// without null checks.
        /// </summary>
        internal Access(ILogProvider logProvider, ICacheProvider cacheProvider, IPlatformRegions platformRegions, IPhysicalServerDeltaProvider physicalServerDeltaProvider, IPhysicalServerSocketClient socketClient, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.platformRegions = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            this.physicalServerDeltaProvider = physicalServerDeltaProvider ??
                                               throw new ArgumentNullException(nameof(physicalServerDeltaProvider));
            this.socketClient = socketClient ?? throw new ArgumentNullException(nameof(socketClient));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        /// Refuses when a client is already registered, then clears the authentication cache and
        /// resets the delta provider, looks up the region for the access key, caches its id and
        /// posts the details. If the region lookup fails, the method returns early and never sends
        /// the POST.
        /// </summary>
        public CloudReturnResult<PhysicalServerMspDetails> GetMspDetails(PhysicalServerAuthenticationDetails physicalServerAuthenticationDetails)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing GetMspDetails Request");

                if (RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId()))
                    return RequestGuard.AlreadyRegistered<PhysicalServerMspDetails>();

                // This runs before the region lookup, so a failed lookup or request still leaves
                // the authentication cache cleared and the delta provider reset.
                cacheProvider.ClearAuthenticationCache();
                physicalServerDeltaProvider.ResetDeltaProvider();

                var regionResponse = platformRegions.GetRegionByAccessKey(physicalServerAuthenticationDetails.AccessKey);

                // Only an exact 200 counts as success, so any other status, including other 2xx
                // codes, takes the failure path.
                if (regionResponse.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    // The exception is built but not thrown; it is logged and mapped into a failed
                    // result like a caught one.
                    var exception = new Exception("Failed to retrieve remote region for access key");
                    logProvider.Trace(exception, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod()?.Name));

                    return CloudReturnResultMapper.ToCloudReturnResult<PhysicalServerMspDetails>(exception);
                }

                // The region id is cached before the POST, so it is already stored when the
                // request is processed.
                cacheProvider.SaveRegionId(regionResponse.Data.Id);

                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    WelleRix.Contracts.Dto.Enums.Common.PhysicalServerApiCallIdentifier.GetMspDetails, physicalServerAuthenticationDetails);

                // Stays null for any non-OK response, and the mapper then receives the response
                // together with a null payload.
                PhysicalServerMspDetails result = null;

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    result = JsonConvert.DeserializeObject<PhysicalServerMspDetails>(httpResponse.ResponseData);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Succesful");
                }

                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse, result);
            }
            catch (Exception e)
            {
                // Any exception ends here, including a NullReferenceException from a null
                // physicalServerAuthenticationDetails at the AccessKey read, and comes back as a
                // failed result instead of propagating.
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult<PhysicalServerMspDetails>(e);
            }
        }

        public Task<CloudReturnResult<PhysicalServerMspDetails>> GetMspDetailsAsync(PhysicalServerAuthenticationDetails physicalServerAuthenticationDetails)
        {
            // Exceptions are caught inside GetMspDetails, so the task carries a failed result
            // instead of faulting for them.
            return new TaskFactory<CloudReturnResult<PhysicalServerMspDetails>>().StartNew(() => GetMspDetails(physicalServerAuthenticationDetails));
        }

        /// <summary>
        /// Refuses when already registered, gives the server a fresh id, clears the cache and
        /// resets the delta provider, then posts the information. Only a 200 response caches the
        /// new client id and entity id.
        /// </summary>
        public CloudReturnResult<string> Register(PhysicalServerInformation physicalServerInformation)
        {
            try
            {
                if (RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId()))
                    return RequestGuard.AlreadyRegistered<string>();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing Register Request");
                // The caller's object is changed in place, and a new id is set on every call that
                // passes the guard, even if the POST later fails.
                physicalServerInformation.Id = Guid.NewGuid().ToString();

                cacheProvider.ClearAuthenticationCache();
                physicalServerDeltaProvider.ResetDeltaProvider();

                // No token headers are sent (null), and the customer entity id is passed as the
                // entity argument because none is cached yet.
                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    WelleRix.Contracts.Dto.Enums.Common.PhysicalServerApiCallIdentifier.Register, physicalServerInformation,
                    null,
                    physicalServerInformation.CustomerEntityId);

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful - Caching EntityId and ClientId");
                    // RequestGuard.IsClientRegistered reads these two values, so after a
                    // successful call GetMspDetails and Register refuse, while SetPublicKey,
                    // SetTimeZone and the Authentication and Billing calls go ahead.
                    cacheProvider.SaveClientId(physicalServerInformation.Id);
                    cacheProvider.SaveEntityId(physicalServerInformation.CustomerEntityId);
                }

                // The returned value is read back from the cache, so on success it equals
                // physicalServerInformation.Id. On failure it is whatever the cache holds after
                // the clear above.
                return CloudReturnResultMapper.ToCloudReturnResult<string>(httpResponse, cacheProvider.GetClientId());
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult<string>(e);
            }
        }

        public Task<CloudReturnResult<string>> RegisterAsync(PhysicalServerInformation physicalServerInformation)
        {
            return new TaskFactory<CloudReturnResult<string>>().StartNew(() => Register(physicalServerInformation));
        }

        /// <summary>
        /// Requires a registered client, then sends the key string as the body of a PUT, with the
        /// cached token as headers and the cached entity id.
        /// </summary>
        public CloudReturnResult SetPublicKey(string publicKey)
        {
            try
            {
                // The entity id is read once and used for both the guard and the request, so both
                // see the same value.
                string entityId = cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                // The token is not checked here, so a call made before Authenticate sends whatever
                // token the cache holds.
                string jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing SetPublicKey Request");

                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put,
                    WelleRix.Contracts.Dto.Enums.Common.PhysicalServerApiCallIdentifier.SetPublicKey, publicKey,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken),
                    entityId);

                
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");
                }

                // The result is mapped from the response for every status; the OK branch above
                // only adds a log line.
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> SetPublicKeyAsync(string publicKey)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => SetPublicKey(publicKey));
        }

        /// <summary>
        /// Follows the same steps as SetPublicKey: guard on the cached ids, cached token as
        /// headers, cached entity id, and a PUT whose body is the time zone object.
        /// </summary>
        public CloudReturnResult SetTimeZone(PhysicalServerTimeZone physicalServerTimeZone)
        {
            try
            {
                string entityId = cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                string jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing SetTimeZone Request");

                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put,
                    WelleRix.Contracts.Dto.Enums.Common.PhysicalServerApiCallIdentifier.SetTimeZone, physicalServerTimeZone,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken),
                    entityId);

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");
                }

                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> SetTimeZoneAsync(PhysicalServerTimeZone physicalServerTimeZone)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => SetTimeZone(physicalServerTimeZone));
        }

        /// <summary>
        /// Sends a DELETE with the cached token and entity id without any registration guard, so it
        /// also runs when nothing is cached.
        /// </summary>
        public CloudReturnResult Unregister()
        {
            try
            {
                string jsonWebToken = cacheProvider.GetJsonWebToken();
                string entityId = cacheProvider.GetEntityId();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing Unregister Request");

                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Delete,
                    WelleRix.Contracts.Dto.Enums.Common.PhysicalServerApiCallIdentifier.Unregister, null,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken),
                    entityId);

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");
                }

                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
            finally
            {
                // Runs after success, a non-OK status or an exception alike, so local
                // authentication and delta state are dropped even when the server rejected the
                // DELETE.
                cacheProvider.ClearAuthenticationCache();
                physicalServerDeltaProvider.ResetDeltaProvider();
            }
        }

        public Task<CloudReturnResult> UnregisterAsync()
        {
            // Passes the method group directly, because Unregister takes no arguments.
            return new TaskFactory<CloudReturnResult>().StartNew(Unregister);
        }
    }
}
