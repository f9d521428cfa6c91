/*
 * Builds and keeps one rules-of-engagement client for physical-server API calls, and rebuilds its
 * rule set at most once a day. GetBaseRoeClient creates the client lazily under a lock with a
 * second check inside it. The rules are a dictionary keyed by region id, built from the platform's
 * region list and service map, and every region gets the same fixed table of endpoint templates.
 * Region id changes from the cache provider are passed on to the client, and the client's
 * unauthorized event is raised again to this class's subscribers.
 */
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Roe;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Base.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WelleRix.Sdk.PhysicalServer.Roe
{
    internal class RoeClient
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly IPlatformRegions platformRegions;
        private readonly ICmcSdkSettings cmcSdkSettings;
        private readonly ConsumerType consumerType;
        private readonly string protocolVersion;
        /// <summary>
        /// Static, so builds and refreshes are serialized across every RoeClient instance, even
        /// though each instance holds its own client.
        /// </summary>
        private static readonly Object BaseRoeClientSyncRoot = new Object();
        /// <summary>
        /// Volatile so the unlocked first check sees a reference written by another thread inside
        /// the lock.
        /// </summary>
        private volatile IBaseRoeClient<PhysicalServerApiCallIdentifier> baseRoeClient;
        /// <summary>
        /// Starts at MinValue so the first check always counts as stale. It is set after each build
        /// and also after a failed refresh.
        /// </summary>
        private DateTime lastRoeClientSync = DateTime.MinValue;

        internal RoeClient(ILogProvider logProvider, ICacheProvider cacheProvider, 
            IPlatformRegions platformRegions, ConsumerType consumerType, ICmcSdkSettings cmcSdkSettings,
            string protocolVersion)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.platformRegions = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.consumerType = consumerType;

            if (string.IsNullOrWhiteSpace(protocolVersion))
            {
                // Empty and whitespace-only versions are rejected as well as null.
                throw new ArgumentException(nameof(protocolVersion));
            }

            this.protocolVersion = protocolVersion;

            // Subscribing here means a region update can arrive before any explicit call, and the
            // handler will then create the client.
            this.cacheProvider.OnRegionIdUpdate += CacheProvider_OnRegionIdUpdate;
        }

        public IBaseRoeClient<PhysicalServerApiCallIdentifier> GetBaseRoeClient()
        {
            // A rebuild is due when the client is missing or the last sync is more than a day old.
            // For example, a sync at 10:00 UTC makes the next call after 10:00 UTC the following
            // day rebuild.
            if (baseRoeClient == null ||
                (lastRoeClientSync.AddDays(1) < DateTime.UtcNow))
            {
                lock (BaseRoeClientSyncRoot)
                {
                    // Checked again because another thread may have built or refreshed the client
                    // while this one waited for the lock.
                    if (baseRoeClient == null || (lastRoeClientSync.AddDays(1) < DateTime.UtcNow))
                    {
                        Dictionary<string, SdkRulesOfEngagement<PhysicalServerApiCallIdentifier>> roeClients;

                        // An existing client keeps its identity, region id and event subscription;
                        // only its rules are replaced.
                        if (baseRoeClient != null)
                        {
                            // If regenerating fails, the timestamp is still moved forward, so the
                            // next attempt waits a full day and the previous rules stay in use.
                            try
                            {
                                roeClients = GenerateDefaultRulesOfEngagement();
                            }
                            catch (Exception)
                            {
                                // Not critical to have it be updated.
                                lastRoeClientSync = DateTime.UtcNow;
                                return baseRoeClient;
                            }

                            baseRoeClient.RulesOfEngagement = roeClients;
                        }
                        else
                        {
                            // On first creation a failure is not caught: the exception reaches the
                            // caller, the field stays null, and the next call tries again.
                            roeClients = GenerateDefaultRulesOfEngagement();
                            // Takes the region id the cache holds right now; later changes come
                            // through CacheProvider_OnRegionIdUpdate.
                            baseRoeClient = new BaseRoeClient<PhysicalServerApiCallIdentifier>(logProvider, 
                                cacheProvider.GetRegionId(), roeClients, consumerType, null);
                            // Subscribed only here, so the handler is attached once per client
                            // object and refreshes do not add duplicates.
                            baseRoeClient.OnUnauthorized += BaseRoeClient_OnUnauthorized;
                        }

                        lastRoeClientSync = DateTime.UtcNow;
                    }
                }
            }

            return baseRoeClient;
        }

        public event Action OnUnauthorized;

        private void CacheProvider_OnRegionIdUpdate(string regionId)
        {
            // Goes through GetBaseRoeClient rather than the field so the client exists. This may
            // trigger creation or the daily refresh, and any exception from that propagates into
            // the cache provider's event call.
            GetBaseRoeClient().SetRegionId(regionId);
        }

        private void BaseRoeClient_OnUnauthorized()
        {
            OnUnauthorized?.Invoke();
        }

        /// <summary>
        /// Reads the regions and the region-service map from the platform and lets
        /// PlatformRegionMapper turn them into one rules object per region.
        /// </summary>
        private List<SdkRulesOfEngagement<T>> GetRegionServices<T>()
        {
            try
            {
                var regionsResult = platformRegions.GetRegions();
                var serviceResult = platformRegions.GetRegionServiceMap();

                return PlatformRegionMapper.FromPlatformServices<T>(serviceResult.Data, regionsResult.Data, consumerType, cmcSdkSettings);
            }
            catch (Exception e)
            {
                // Logs with a label made from the runtime type name and this method's name, then
                // rethrows with the original stack.
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod()?.Name));
                throw;
            }
        }

        private Dictionary<string, SdkRulesOfEngagement<PhysicalServerApiCallIdentifier>> GenerateDefaultRulesOfEngagement()
        {
            // Keyed by each group's RegionId. Dictionary.Add throws if two groups report the same
            // region id, and that failure is handled by the caller.
            Dictionary<string, SdkRulesOfEngagement<PhysicalServerApiCallIdentifier>> groupRoes = new Dictionary<string, SdkRulesOfEngagement<PhysicalServerApiCallIdentifier>>();
            // Maps each call identifier to a URL template with numbered placeholders that are
            // filled in where the rule is used. Some templates have a literal path segment where
            // others have {1}.
            Dictionary<PhysicalServerApiCallIdentifier, SdkRule> defaultMasterRuleMap = new Dictionary<PhysicalServerApiCallIdentifier, SdkRule>()
            {
                // Download rules
                {PhysicalServerApiCallIdentifier.RulesOfEngagement, new SdkRule("{0}/api/rule/v2/download/{1}/{2}/{3}/{4}", ApiType.Http, ApiIdentifier.Rules)},
                
                // Access
                {PhysicalServerApiCallIdentifier.GetInstructionPublicKey, new SdkRule("{0}/api/{1}/access/instruction-public-key", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.Respond, new SdkRule("{0}/api/{1}/comms/respond", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.AccountIsOnServer, new SdkRule("{0}/api/SID1/access/account-exists", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.GetMspDetails, new SdkRule("{0}/api/SID1/access/msp-details", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.Register, new SdkRule("{0}/api/SID1/access/register", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.Authenticate, new SdkRule("{0}/api/authentication/authenticate", ApiType.Http, ApiIdentifier.Authentication)},
                {PhysicalServerApiCallIdentifier.SetPublicKey, new SdkRule("{0}/api/{1}/access/public-key", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.SetTimeZone, new SdkRule("{0}/api/{1}/access/timezone", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.Unregister, new SdkRule("{0}/api/{1}/access/unregister", ApiType.Http, ApiIdentifier.PhysicalServer)},

                // Billing
                {PhysicalServerApiCallIdentifier.UpdateSubscriptionUsage, new SdkRule("{0}/api/{1}/billing/subscription-usage", ApiType.Http, ApiIdentifier.PhysicalServer)},

                // Infra
                {PhysicalServerApiCallIdentifier.SyncData, new SdkRule("{0}/api/{1}/infrastructure/sync-data/{2}", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.UpdateInstallationStatus, new SdkRule("{0}/api/{1}/infrastructure/installation-status/{2}", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.UpdateInstallationDetails, new SdkRule("{0}/api/{1}/infrastructure/installation-details", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.UpdateLastInfrastructureUpdate, new SdkRule("{0}/api/{1}/infrastructure/infrastructure-update/{2}", ApiType.Http, ApiIdentifier.PhysicalServer)},

                // Licensing
                {PhysicalServerApiCallIdentifier.GetLatestSubscriptionBasedLicenseKey, new SdkRule("{0}/api/{1}/licensing/license-key", ApiType.Http, ApiIdentifier.PhysicalServer)},

                // Reporting
                {PhysicalServerApiCallIdentifier.SendOperationHistory, new SdkRule("{0}/api/{1}/reporting/operation-history", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.UpdateStorageUsage, new SdkRule("{0}/api/{1}/reporting/storage-usage", ApiType.Http, ApiIdentifier.PhysicalServer)},
                {PhysicalServerApiCallIdentifier.SendFreeSpaceAlert, new SdkRule("{0}/api/{1}/reporting/alert/free-space", ApiType.Http, ApiIdentifier.PhysicalServer)},
            };

            foreach (var group in this.GetRegionServices<PhysicalServerApiCallIdentifier>())
            {
                // Every region is given the same dictionary instance, so changing the rules of one
                // region changes them for all.
                group.Rules = defaultMasterRuleMap;
                groupRoes.Add(group.RegionId, group);
            }

            // If the platform returns no regions, the result is an empty dictionary, and it is
            // still installed.
            return groupRoes;
        }
    }
}
