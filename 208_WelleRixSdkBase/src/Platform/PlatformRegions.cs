/*
 * Reads region data from the platform API. Each method sends a GET to a path under PlatformApiUrl,
 * with the X-Api-Key header taken from the settings. The JSON body is deserialized with Newtonsoft
 * only on a 200 reply. The response and the data, null on any other status, then go to
 * CloudReturnResultMapper. The consumer type fixed at construction is appended as a number to the
 * access-key and tenant lookups.
 */
using System.Collections.Generic;
using System.Net;
using WelleRix.Sdk.Base.Http;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PlatformApi;
using Newtonsoft.Json;


namespace WelleRix.Sdk.Base.Platform
{
    public class PlatformRegions : IPlatformRegions
    {
        private readonly ILogProvider _logProvider;
        private readonly ICmcSdkSettings _cmcSdkSettings;
        /// <summary>
        /// Sent in URLs as its integer value, not its name.
        /// </summary>
        private readonly ConsumerType _consumerType;

        /// <summary>
        /// Stores references only; the URL and API key are read from the settings on each call
        /// rather than captured here.
        /// </summary>
        public PlatformRegions(ILogProvider logProvider, ICmcSdkSettings cmcSdkSettings, ConsumerType consumerType)
        {
            _logProvider = logProvider;
            _cmcSdkSettings = cmcSdkSettings;
            _consumerType = consumerType;
        }

        public CloudReturnResult<List<PlatformRegion>> GetRegions()
        {
            List<PlatformRegion> data = null;

            // The request goes to {PlatformApiUrl}/api/region with no body, no proxy and no user
            // agent.
            var response = HttpClient.InvokeHttpCall(HttpMethodType.Get, $"{_cmcSdkSettings.PlatformApiUrl}/api/region", null, new Dictionary<string, string>()
            {
                { "X-Api-Key", _cmcSdkSettings.CmcApiKeys.PlatformApiKey }
            }, null, _logProvider);
            
            // Only 200 fills data; any other status, including 204 or the BadGateway reported when
            // there is no reply, leaves it null.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Invalid JSON makes DeserializeObject throw, and nothing in this method catches
                // it.
                data = JsonConvert.DeserializeObject<List<PlatformRegion>>(response.ResponseData);
                // If the X-Debug-id header is absent, Get returns null and the message ends with
                // an empty id.
                _logProvider.Info($"HTTP Call Successful - Req Id: {response.Headers.Get("X-Debug-id")}", nameof(GetRegions));
            }

            // The mapper gets the raw response even on failure, so status details are carried into
            // the result.
            return CloudReturnResultMapper.ToCloudReturnResult(response, data);
        }

        public CloudReturnResult<List<PlatformRegionService>> GetRegionServiceMap()
        {
            List<PlatformRegionService> data = null;

            var response = HttpClient.InvokeHttpCall(HttpMethodType.Get, $"{_cmcSdkSettings.PlatformApiUrl}/api/region/service", null, new Dictionary<string, string>()
            {
                { "X-Api-Key", _cmcSdkSettings.CmcApiKeys.PlatformApiKey }
            }, null, _logProvider);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                data = JsonConvert.DeserializeObject<List<PlatformRegionService>>(response.ResponseData);
                _logProvider.Info($"HTTP Call Successful", nameof(GetRegionServiceMap));
            }

            return CloudReturnResultMapper.ToCloudReturnResult(response, data);
        }

        public CloudReturnResult<PlatformRegion> GetRegionByEntityId(string entityId)
        {
            PlatformRegion data = null;

            // entityId is placed in the path without encoding; a null value yields a path ending
            // in "/entity/".
            var response = HttpClient.InvokeHttpCall(HttpMethodType.Get, $"{_cmcSdkSettings.PlatformApiUrl}/api/region/entity/{entityId}", null, new Dictionary<string, string>()
            {
                { "X-Api-Key", _cmcSdkSettings.CmcApiKeys.PlatformApiKey }
            }, null, _logProvider);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                data = JsonConvert.DeserializeObject<PlatformRegion>(response.ResponseData);
                _logProvider.Info($"HTTP Call Successful", nameof(GetRegionByEntityId));
            }

            return CloudReturnResultMapper.ToCloudReturnResult(response, data);
        }

        public CloudReturnResult<PlatformRegion> GetRegionByAccessKey(string accessKey)
        {
            PlatformRegion data = null;

            // The enum is cast to int, so a consumer type with value 2 produces
            // ".../access-key/{accessKey}/2".
            var response = HttpClient.InvokeHttpCall(HttpMethodType.Get, $"{_cmcSdkSettings.PlatformApiUrl}/api/region/access-key/{accessKey}/{(int)_consumerType}", null, new Dictionary<string, string>()
            {
                { "X-Api-Key", _cmcSdkSettings.CmcApiKeys.PlatformApiKey }
            }, null, _logProvider);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                data = JsonConvert.DeserializeObject<PlatformRegion>(response.ResponseData);
                _logProvider.Info($"HTTP Call Successful", nameof(GetRegionByAccessKey));
            }

            return CloudReturnResultMapper.ToCloudReturnResult(response, data);
        }

        public CloudReturnResult<PlatformRegion> GetRegionByTenantId(string tenantId)
        {
            PlatformRegion data = null;

            // Built the same way as the access-key lookup: the tenant id is inserted unencoded,
            // followed by the consumer type number.
            var response = HttpClient.InvokeHttpCall(HttpMethodType.Get, $"{_cmcSdkSettings.PlatformApiUrl}/api/region/tenant/{tenantId}/{(int)_consumerType}", null, new Dictionary<string, string>()
            {
                { "X-Api-Key", _cmcSdkSettings.CmcApiKeys.PlatformApiKey }
            }, null, _logProvider);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                data = JsonConvert.DeserializeObject<PlatformRegion>(response.ResponseData);
                _logProvider.Info($"HTTP Call Successful", nameof(GetRegionByTenantId));
            }

            // The result has null data whenever the status was not 200.
            return CloudReturnResultMapper.ToCloudReturnResult(response, data);
        }
    }
}
