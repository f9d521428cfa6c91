/*
 * Links an offsite server to the BaaS service and keeps that link up. MspDetail resolves the
 * region for an access key and caches the region id and the MSP entity id. Register reads that
 * entity id and caches a new client id. SavePublicKey, SetTimezone, Unregister and Heartbeat send
 * the cached JWT as an Authorization header along with the entity id. Every request goes through
 * RoeClient's base client, keyed by a BaasApiCallIdentifier. Failures come back as a
 * CloudReturnResult instead of an exception, and each Async variant runs its synchronous method
 * inside a task.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Baas.Roe;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.Api;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Contracts.Dto.Enums.Common;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Baas.Api
{
    internal class Access : IAccess
    {
        private readonly ILogProvider            logProvider;
        private readonly ICacheProvider          cacheProvider;
        private readonly IPlatformRegions        platformRegions;
        private readonly IBaasDeltaProvider      baasDeltaProvider;
        /// <summary>
        /// Called for a fresh base client on every request, because RoeClient may rebuild its rules
        /// between calls.
        /// </summary>
        private readonly RoeClient               roeClient;

        /// <summary>
        /// All five dependencies are required, and a null argument throws ArgumentNullException
        /// before any field is used.
        /// </summary>
        internal Access(ILogProvider logProvider, ICacheProvider cacheProvider, IPlatformRegions platformRegions, RoeClient roeClient, IBaasDeltaProvider baasDeltaProvider)
        {
            this.logProvider        = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider      = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.platformRegions    = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            this.roeClient          = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
            this.baasDeltaProvider = baasDeltaProvider ?? throw new ArgumentNullException(nameof(baasDeltaProvider));
        }

        /// <summary>
        /// Starts a new session, so it must run before Register, which reads the entity id this
        /// method caches.
        /// </summary>
        public CloudReturnResult<MspDetailsResponse> MspDetail(BaasAuthenticationDetails authenticationDetails)
        {
            try
            {
                this.logProvider.Info("Processing MspDetail request", nameof(MspDetail));

                // The cached authentication state and the delta provider are reset before the
                // region lookup. Even when a later step fails, no entity id from an earlier MSP is
                // left behind.
                this.cacheProvider.ClearAuthenticationCache();
                this.baasDeltaProvider.ResetDeltaProvider();

                // The access key alone picks the region. A non-OK lookup returns an error result
                // without sending the MSP request.
                CloudReturnResult<WelleRix.Contracts.Dto.PlatformApi.PlatformRegion> platformRegion = this.platformRegions.GetRegionByAccessKey(authenticationDetails.AccessKey);

                if (platformRegion.HttpStatusCode != HttpStatusCode.OK)
                {
                    var exception = new Exception("Failed to retrieve remote region for access key");
                    this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod()?.Name));
                    return CloudReturnResultMapper.ToCloudReturnResult<MspDetailsResponse>(exception);
                }
                
                // The region id is cached before the MSP details request is sent. RoeClient
                // listens to the cache provider's OnRegionIdUpdate event and passes region ids to
                // its base client.
                this.cacheProvider.SaveRegionId(platformRegion.Data.Id);

                // The authentication details travel as the POST body, with no Authorization header
                // and no entity id.
                var response = this.roeClient.GetBaseRoeClient().ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, BaasApiCallIdentifier.GetMspDetailUrl, authenticationDetails);

                // Stays null on any non-OK status, so the mapper receives the response status with
                // null data.
                MspDetailsResponse deserialisedResponse = null;

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    deserialisedResponse = JsonConvert.DeserializeObject<MspDetailsResponse>(response.ResponseData);

                    this.logProvider.Info("HTTP call was succesful - Caching EntityId.", nameof(MspDetail));

                    // The MSP id becomes the entity id that Register, SavePublicKey, SetTimezone,
                    // Unregister and Heartbeat read from the cache.
                    this.cacheProvider.SaveEntityId(deserialisedResponse.MspDetails.Id);
                }

                return CloudReturnResultMapper.ToCloudReturnResult(response, deserialisedResponse);
            }
            catch (Exception exception)
            {
                // Catches any exception, including JSON parsing errors and a null MspDetails, and
                // returns it as an error result to the caller.
                this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult<MspDetailsResponse>(exception);
            }
        }

        /// <summary>
        /// Wraps the synchronous call in a task started by StartNew, with no cancellation token.
        /// Errors still arrive as a result, not as a faulted task.
        /// </summary>
        public Task<CloudReturnResult<MspDetailsResponse>> MspDetailAsync(BaasAuthenticationDetails authenticationDetails)
        {
            return new TaskFactory<CloudReturnResult<MspDetailsResponse>>().StartNew(() =>
            {
                return MspDetail(authenticationDetails);
            });
        }

        /// <summary>
        /// Registration is refused while a client id is cached, so a second Register without
        /// Unregister returns the INTERR_SDK_API_ACCESS_001 error and sends nothing.
        /// </summary>
        public CloudReturnResult<string> Register(OffsiteServerInformation offsiteServerInfo)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(this.cacheProvider.GetClientId())) //Check if client Id exists to prevent jwt mismatch remapping
                {
                    return CloudReturnResultMapper.ToCloudReturnResult<string>(new Exception("INTERR_SDK_API_ACCESS_001"));
                }

                // Read without a check. If MspDetail has not stored an entity id, the cache's
                // empty value is passed on.
                string entityId = this.cacheProvider.GetEntityId();
                // Overwrites any Id the caller set on offsiteServerInfo. The caller's object is
                // changed, and a fresh GUID is generated on every attempt.
                offsiteServerInfo.Id = Guid.NewGuid()
                                                        .ToString();


                this.logProvider.Info("Processing Register request", "Register");
                // The request has no extra headers (null), and the entity id is passed as the last
                // argument.
                var response = this.roeClient.GetBaseRoeClient().ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, BaasApiCallIdentifier.RegisterUrl, offsiteServerInfo, null, entityId);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    this.logProvider.Info("HTTP call was successful - Caching ClientId.", "Register");
                    // Only a 200 response caches the new id. On any other status the generated
                    // GUID is dropped.
                    this.cacheProvider.SaveClientId(offsiteServerInfo.Id);
                }
                // Reads the id back from the cache. After a non-OK response this is the value the
                // guard above found null or whitespace.
                return CloudReturnResultMapper.ToCloudReturnResult<string>(response, this.cacheProvider.GetClientId());
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult<string>(exception);
            }
        }

        public Task<CloudReturnResult<string>> RegisterAsync(OffsiteServerInformation offsiteServerInfo)
        {
            return new TaskFactory<CloudReturnResult<string>>().StartNew(() =>
            {
                return Register(offsiteServerInfo);
            });
        }

        public CloudReturnResult SavePublicKey(string publicKey)
        {
            try
            {
                // Neither the JWT nor the entity id is checked here. Whatever the cache holds is
                // mapped into the header.
                string jwt = this.cacheProvider.GetJsonWebToken();
                string entityId = this.cacheProvider.GetEntityId();
                this.logProvider.Info("Processing SavePublicKey request", "SavePublicKey");
                var response = this.roeClient.GetBaseRoeClient().ProcessRequest(Contracts.Data.Http.HttpMethodType.Post,
                                                                                BaasApiCallIdentifier.SavePublicKeyUrl,
                                                                                publicKey,
                                                                                new System.Collections.Generic.Dictionary<string, string>
                                                                                {
                                                                                    { "Authorization", JsonWebTokenMapper.Map(jwt) }
                                                                                },
                                                                                entityId
                                                                               );

                // Returns only the status outcome, with no payload.
                return CloudReturnResultMapper.ToCloudReturnResult(response);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exception);
            }
        }

        public Task<CloudReturnResult> SavePublicKeyAsync(string publicKey)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return SavePublicKey(publicKey);
            });
        }
        
        /// <summary>
        /// Ends the session on the server and, through the finally block, locally.
        /// </summary>
        public CloudReturnResult Unregister()
        {
            try
            {
                string jwt = this.cacheProvider.GetJsonWebToken();
                string entityId = this.cacheProvider.GetEntityId();
                this.logProvider.Info("Processing Unregister request", "Unregister");
                var response = this.roeClient.GetBaseRoeClient().ProcessRequest(Contracts.Data.Http.HttpMethodType.Post,
                                                                                BaasApiCallIdentifier.UnregisterUrl,
                                                                                null,
                                                                                new System.Collections.Generic.Dictionary<string, string>
                                                                                {
                                                                                    { "Authorization", JsonWebTokenMapper.Map(jwt) }
                                                                                },
                                                                                entityId
                                                                               );
                // The response body is not read. Only its status is mapped.
                return CloudReturnResultMapper.ToCloudReturnResult(response);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exception);
            }
            finally
            {
                // Runs after success, a non-OK status or an exception alike. The local session is
                // dropped even when the server never confirmed it, so MspDetail and Register must
                // run again afterwards.
                this.cacheProvider.ClearAuthenticationCache();
                this.baasDeltaProvider.ResetDeltaProvider();
            }
        }

        public Task<CloudReturnResult> UnregisterAsync()
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return Unregister();
            });
        }

        /// <summary>
        /// Same request pattern as SavePublicKey: JWT header, entity id, and the timezone object as
        /// the body.
        /// </summary>
        public CloudReturnResult SetTimezone(OffsiteServerTimezone timezone)
        {
            try
            {
                string jwt = this.cacheProvider.GetJsonWebToken();
                string entityId = this.cacheProvider.GetEntityId();
                this.logProvider.Info("Processing SetTimezone request", "SetTimezone");
                var response = this.roeClient.GetBaseRoeClient().ProcessRequest(Contracts.Data.Http.HttpMethodType.Post,
                                                                                BaasApiCallIdentifier.SetTimezone,
                                                                                timezone,
                                                                                new System.Collections.Generic.Dictionary<string, string>
                                                                                {
                                                                                    { "Authorization", JsonWebTokenMapper.Map(jwt) }
                                                                                },
                                                                                entityId
                                                                               );
                return CloudReturnResultMapper.ToCloudReturnResult(response);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exception);
            }
        }

        public Task<CloudReturnResult> SetTimezoneAsync(OffsiteServerTimezone timezone)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return SetTimezone(timezone);
            });
        }

        /// <summary>
        /// Reports liveness and returns nothing, so callers cannot tell whether the call succeeded.
        /// </summary>
        public void Heartbeat()
        {
            try
            {
                string jwt = this.cacheProvider.GetJsonWebToken();
                string entityId = this.cacheProvider.GetEntityId();

                // Before MspDetail and authentication have filled the cache, a heartbeat is a
                // silent no-op rather than an error.
                if (String.IsNullOrEmpty(jwt) || String.IsNullOrEmpty(entityId)) 
                    return; // Nothing to do if no jwt or entity id

                // The response is ignored, so a rejected heartbeat is not logged.
                this.roeClient.GetBaseRoeClient().ProcessRequest(Contracts.Data.Http.HttpMethodType.Post,
                    BaasApiCallIdentifier.ApiUpdateInfrastructureLastUpdateTime,
                    null,
                    new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "Authorization", JsonWebTokenMapper.Map(jwt) }
                    },
                    entityId
                );
            }
            catch (Exception exception)
            {
                // The exception is only traced, never rethrown to the caller.
                this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                // do not throw because we do not want to halt the core backup process
            }
        }
    }
}
