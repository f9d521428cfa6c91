/*
 * Builds one rules-of-engagement entry per platform region from a flat list of region services.
 * For each region, the services are filtered by region id and turned into a base URL map keyed by
 * API identifier, and services whose type has no identifier are dropped. The consumer type decides
 * which product API gets a key pair alongside authentication. Both entries use the same product
 * API key from the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PlatformApi;
using WelleRix.Contracts.Dto.RulesOfEngagement;

namespace WelleRix.Sdk.Mappers
{
    public static class PlatformRegionMapper
    {
        /// <summary>
        /// Returns null for service types that have no matching API, and ToBaseUrl relies on that
        /// to skip such a service instead of failing.
        /// </summary>
        private static ApiIdentifier? ToApiIdentifier(this PlatformServiceType platformServiceType)
        {
            switch (platformServiceType)
            {
                case PlatformServiceType.Authentication:
                    return ApiIdentifier.Authentication;
                case PlatformServiceType.VmBackup:
                    return ApiIdentifier.Agent;
                case PlatformServiceType.OffsiteBackupServer:
                    return ApiIdentifier.BaaS;
                case PlatformServiceType.PhysicalServerBackup:
                    return ApiIdentifier.PhysicalServer;
                case PlatformServiceType.EndpointBackup:
                    return ApiIdentifier.Endpoint;
                case PlatformServiceType.TotalBackup:
                    return ApiIdentifier.Office;
                case PlatformServiceType.PermissionManager:
                    return ApiIdentifier.Mpm;
                case PlatformServiceType.SignalerTcp:
                    return ApiIdentifier.Signaler;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Unlike the service-type mapping, an unmapped consumer type throws NotSupportedException.
        /// This identifier is never Authentication, so the two ApiKeys entries built from it cannot
        /// collide.
        /// </summary>
        private static ApiIdentifier ToApiIdentifier(this ConsumerType consumerType)
        {
            switch (consumerType)
            {
                case ConsumerType.LannotoVmBackup:
                    return ApiIdentifier.Agent;
                case ConsumerType.LannotoOffsiteServer:
                    return ApiIdentifier.BaaS;
                case ConsumerType.LannotoPhysicalServerBackup:
                    return ApiIdentifier.PhysicalServer;
                case ConsumerType.LannotoEndpointBackup:
                    return ApiIdentifier.Endpoint;
                case ConsumerType.Office365:
                    return ApiIdentifier.Office;
                case ConsumerType.Mpm:
                    return ApiIdentifier.Mpm;
                default:
                    throw new NotSupportedException();
            }
        }

        private static Dictionary<ApiIdentifier, string> ToBaseUrl(this List<PlatformRegionService> platformRegionServices, string regionId)
        {
            Dictionary<ApiIdentifier, string> returnValue = new Dictionary<ApiIdentifier, string>();

            // Services belonging to other regions are skipped, and a region with no services of
            // its own gets an empty map.
            foreach (PlatformRegionService platformRegionService in platformRegionServices.Where(x => x.PlatformRegionId == regionId))
            {
                ApiIdentifier? apiIdentifier = platformRegionService.PlatformServiceType.ToApiIdentifier();

                // The first service seen for an identifier wins. Later services with the same
                // identifier are ignored, because Add would throw on the duplicate key.
                if (apiIdentifier != null && !returnValue.ContainsKey(apiIdentifier.Value))
                {
                    returnValue.Add(apiIdentifier.Value, platformRegionService.PlatformServiceBaseUrl);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// T is only passed through to SdkRulesOfEngagement. An unsupported consumer type throws as
        /// soon as the first region is processed, but an empty region list returns an empty result
        /// without checking it.
        /// </summary>
        public static List<SdkRulesOfEngagement<T>> FromPlatformServices<T>(this List<PlatformRegionService> platformRegionServices, List<PlatformRegion> platformRegions, ConsumerType consumerType, ICmcSdkSettings cmcSdkSettings)
        {
            List<SdkRulesOfEngagement<T>> collection = new List<SdkRulesOfEngagement<T>>();

            foreach (PlatformRegion platformRegion in platformRegions)
            {
                // Each region gets its own BaseUrl map. Every other field is the same for all
                // regions, except SleepUntil, which is read from the clock on each iteration.
                collection.Add(new SdkRulesOfEngagement<T>
                {
                    Version = "",
                    SignalerPort = 443,
                    SleepUntil = DateTime.UtcNow,
                    RegionId = platformRegion.Id,
                    BaseUrl = platformRegionServices.ToBaseUrl(platformRegion.Id),
                    ApiKeys = new Dictionary<ApiIdentifier, ApiKeyPair>
                    {
                        {
                            ApiIdentifier.Authentication,
                            new ApiKeyPair
                            {
                                HeaderKey = "X-Api-Key",
                                HeaderValue = cmcSdkSettings.CmcApiKeys.ProductApiKey
                            }
                        },

                        {
                            consumerType.ToApiIdentifier(),
                            new ApiKeyPair
                            {
                                HeaderKey = "X-Api-Key",
                                HeaderValue = cmcSdkSettings.CmcApiKeys.ProductApiKey
                            }
                        }
                    }
                });
            }

            // Entries come out in the same order as platformRegions.
            return collection;
        }
    }
}
