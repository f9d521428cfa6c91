/*
 * Supplies the base ROE client used for every BaaS call. Its rules map each BaasApiCallIdentifier
 * to a URL template and are copied for every region that platform regions reports.
 * GetBaseRoeClient builds the client on first use, then rebuilds the rules once a day under a
 * lock; if a rebuild fails it keeps the old rules and waits another day. Region id changes from
 * the cache provider are forwarded to the base client, and its unauthorized signal is passed on
 * through OnUnauthorized.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using WelleRix.Sdk.Base.Roe;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Roe;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.RulesOfEngagement;

namespace WelleRix.Sdk.Baas.Roe
{
    internal class RoeClient
    {
        private readonly ILogProvider                                       logProvider;
        private readonly IPlatformRegions                                   platformRegions;
        private readonly ICmcSdkSettings                                    cmcSdkSettings;
        private readonly ConsumerType                                       consumerType;
        private readonly ICacheProvider                                     cacheProvider;
        private readonly string                                             protocolVersion;
        /// <summary>
        /// A public field, not an event. Whoever assigns it last replaces earlier handlers, and it
        /// is invoked only when the base client raises OnUnauthorized. A null value is tolerated.
        /// </summary>
        public           Action                                             OnUnauthorized;
        /// <summary>
        /// Marked volatile because the fast path in GetBaseRoeClient reads it outside the lock.
        /// </summary>
        private volatile IBaseRoeClient<BaasApiCallIdentifier>              baseRoeClient;
        private          DateTime                                           lastRoeClientSync = DateTime.MinValue;
        /// <summary>
        /// Static, so every RoeClient instance waits on this one lock while a client is built or
        /// its rules are refreshed.
        /// </summary>
        private static readonly object                                      BaseRoeClientSyncRoot = new object();

        /// <summary>
        /// protocolVersion and consumerType are stored without a null check, and the other
        /// dependencies throw on null.
        /// </summary>
        internal RoeClient(ILogProvider logProvider, IPlatformRegions platformRegions, ConsumerType consumerType, ICacheProvider cacheProvider, ICmcSdkSettings cmcSdkSettings, string protocolVersion)
        {
            this.logProvider      = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider    = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.cmcSdkSettings   = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.platformRegions  = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            this.protocolVersion  = protocolVersion;
            this.consumerType     = consumerType;
            // The subscription is made at construction, so a region id update raised by the cache
            // provider reaches this instance from then on.
            this.cacheProvider.OnRegionIdUpdate += CacheProvider_OnRegionIdUpdate;
        }

        /// <summary>
        /// GetBaseRoeClient is called here too. If no client exists yet, an update triggers a full
        /// build, region fetch included, before the id is set.
        /// </summary>
        private void CacheProvider_OnRegionIdUpdate(string regionId)
        {
            this.GetBaseRoeClient().SetRegionId(regionId);
        }
        
        private void BaseRoeClient_OnUnauthorized()
        {
            OnUnauthorized?.Invoke();
        }

        public IBaseRoeClient<BaasApiCallIdentifier> GetBaseRoeClient()
        {
            // Double-checked locking. Example: a last sync at 08:00 UTC on one day lets calls pass
            // straight through until 08:00 UTC the next day, when the first caller takes the lock
            // and the rest wait.
            if (this.baseRoeClient == null || this.lastRoeClientSync.AddDays(1) < DateTime.UtcNow)
            {
                lock (BaseRoeClientSyncRoot)
                {
                    // Checked again inside the lock, because another thread may have finished the
                    // build or refresh while this one waited.
                    if (this.baseRoeClient == null || this.lastRoeClientSync.AddDays(1) < DateTime.UtcNow)
                    {
                        Dictionary<string, SdkRulesOfEngagement<BaasApiCallIdentifier>> rulesOfEngagement;
                        // Refresh path: an existing client only gets new rules, so its region id
                        // and its OnUnauthorized subscription stay in place.
                        if (this.baseRoeClient != null)
                        {
                            try
                            {
                                rulesOfEngagement = GenerateDefaultRulesOfEngagement();
                            }
                            catch (Exception)
                            {
                                // Stamping the time on failure delays the next attempt by a full
                                // day. Meanwhile the client keeps serving with the rules it
                                // already had.
                                this.lastRoeClientSync = DateTime.UtcNow;
                                return this.baseRoeClient;
                            }
                            this.baseRoeClient.RulesOfEngagement = rulesOfEngagement;
                            this.lastRoeClientSync = DateTime.UtcNow;
                        }
                        else
                        {
                            // First build has no fallback. An exception from fetching regions
                            // leaves baseRoeClient null and reaches the caller, which for Access
                            // becomes an error result.
                            rulesOfEngagement = GenerateDefaultRulesOfEngagement();
                            // Uses the region id cached at this moment, which is empty before
                            // MspDetail saves one. Later ids arrive through the OnRegionIdUpdate
                            // handler.
                            this.baseRoeClient = new BaseRoeClient<BaasApiCallIdentifier>(this.logProvider, this.cacheProvider.GetRegionId(), rulesOfEngagement, this.consumerType);

                            this.baseRoeClient.OnUnauthorized += BaseRoeClient_OnUnauthorized;

                            this.lastRoeClientSync = DateTime.UtcNow;
                        }
                    }
                }
            }

            return this.baseRoeClient;
        }

        /// <summary>
        /// Combines the region list with the region service map through PlatformRegionMapper, one
        /// SdkRulesOfEngagement per region. Any exception is traced and rethrown, so the two
        /// callers in GetBaseRoeClient decide how to handle it.
        /// </summary>
        private List<SdkRulesOfEngagement<T>> GetRegionServices<T>()
        {
            try
            {
                CloudReturnResult<List<WelleRix.Contracts.Dto.PlatformApi.PlatformRegion>> platformRegionsReturnResult = this.platformRegions.GetRegions();
                return PlatformRegionMapper.FromPlatformServices<T>(this.platformRegions.GetRegionServiceMap().Data, platformRegionsReturnResult.Data, this.consumerType, this.cmcSdkSettings);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(exception, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod()?.Name));
                throw;
            }
        }

        /// <summary>
        /// Builds one fixed rule table and attaches it to every region. The result is keyed by
        /// region id.
        /// </summary>
        private Dictionary<string, SdkRulesOfEngagement<BaasApiCallIdentifier>> GenerateDefaultRulesOfEngagement()
        {
            Dictionary<string, SdkRulesOfEngagement<BaasApiCallIdentifier>> supportedAzureRegions = new Dictionary<string, SdkRulesOfEngagement<BaasApiCallIdentifier>>();

            // Each rule pairs a URL template with ApiType.Http and an ApiIdentifier:
            // Authentication for the authenticate call, Rules for the ROE download, and BaaS for
            // the rest. The msp/details and email/exists templates have a fixed SID1 segment where
            // the others have {1}.
            Dictionary<BaasApiCallIdentifier, SdkRule> baseApiRoes = new
                Dictionary<BaasApiCallIdentifier, SdkRule>
                {
                    { BaasApiCallIdentifier.AuthenticateUrl, new SdkRule("{0}/api/authentication/authenticate", ApiType.Http, ApiIdentifier.Authentication) },
                    { BaasApiCallIdentifier.GetMspDetailUrl, new SdkRule("{0}/api/SID1/access/msp/details", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.RegisterUrl, new SdkRule("{0}/api/{1}/access/register", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.SavePublicKeyUrl, new SdkRule("{0}/api/{1}/access/publickey/save", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.UnregisterUrl, new SdkRule("{0}/api/{1}/access/unregister", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.AccountIsOnServer, new SdkRule("{0}/api/SID1/access/email/exists", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.SendStorageUsageReportUrl, new SdkRule("{0}/api/{1}/report/usage", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.SendStorageUsageReportPerVm, new SdkRule("{0}/api/{1}/report/usage/vm", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.SyncData, new SdkRule("{0}/api/{1}/settings/data/sync/{2}", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.AddFreeSpaceAlert, new SdkRule("{0}/api/{1}/report/add/freespace/alert", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.UpdateOffsiteServerDetails, new SdkRule("{0}/api/{1}/settings/offsiteserver/details/update", ApiType.Http, ApiIdentifier.BaaS) },
                    
                    { BaasApiCallIdentifier.AddAccounts, new SdkRule("{0}/api/{1}/settings/accounts/add", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.ReplyToAddAccounts, new SdkRule("{0}/api/{1}/settings/accounts/add/reply", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.DeleteAccounts, new SdkRule("{0}/api/{1}/settings/accounts/delete", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.ReplyToDeleteAccounts, new SdkRule("{0}/api/{1}/settings/accounts/delete/reply", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.UpdateAccounts, new SdkRule("{0}/api/{1}/settings/accounts/update", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.ReplyToUpdateAccounts, new SdkRule("{0}/api/{1}/settings/accounts/update/reply", ApiType.Http, ApiIdentifier.BaaS) },

                    { BaasApiCallIdentifier.RespondUrl, new SdkRule("{0}/api/{1}/comms/respond", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.RoeUrl, new SdkRule("{0}/api/rule/v2/download/{1}/{2}/{3}/{4}", ApiType.Http, ApiIdentifier.Rules) },
                    { BaasApiCallIdentifier.SetTimezone, new SdkRule("{0}/api/{1}/access/timezone", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.ReplyToSetAccountAccess, new SdkRule("{0}/api/{1}/settings/accounts/access/reply", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.ApiUpdateInfrastructureLastUpdateTime, new SdkRule("{0}/api/{1}/access/lastupdate", ApiType.Http, ApiIdentifier.BaaS) },
                    { BaasApiCallIdentifier.GetInstructionPublicKey, new SdkRule("{0}/api/{1}/access/instruction-public-key", ApiType.Http, ApiIdentifier.BaaS) },
                };

            // Each region receives the same dictionary instance, not a copy, so changing one
            // region's rules changes them all.
            foreach (SdkRulesOfEngagement<BaasApiCallIdentifier> regionRoe in GetRegionServices<BaasApiCallIdentifier>())
            {
                regionRoe.Rules = baseApiRoes;
                // Dictionary.Add throws if two regions share a RegionId. On a refresh that keeps
                // the old rules, and on the first build it reaches the caller.
                supportedAzureRegions.Add(regionRoe.RegionId, regionRoe);
            }

            return supportedAzureRegions;
        }
    }
}
