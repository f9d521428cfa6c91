/*
 * Owns the lazily created base client that sends every call from the API objects, along with the
 * route table it uses. GetBaseRoeClient builds that client once per RoeClient under a semaphore.
 * To do so it fetches the regions and their service map and produces one rules-of-engagement entry
 * per region. Each entry is given the same fixed route table, keyed by MpmApiCallIdentifier. The
 * base client's unauthorised signal is forwarded through the OnUnauthorized field to whoever set
 * it, here MpmSdkProvider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Sdk.Base.Roe;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Roe;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Mappers;
using System.Threading;

namespace WelleRix.Sdk.Mpm.Roe
{
    internal class RoeClient
    {
        private readonly ILogProvider logProvider;
        private readonly ConsumerType consumerType;
        private readonly ICacheProvider cacheProvider;
        private readonly ICmcSdkSettings cmcSdkSettings;
        private readonly IPlatformRegions platformRegions;
        private readonly string regionId;
        private readonly string protocolVersion;

        /// <summary>
        /// One permit, so it acts as a mutex for the one-time creation in GetBaseRoeClient.
        /// </summary>
        private readonly SemaphoreSlim instanceLock = new SemaphoreSlim(1,1);

        /// <summary>
        /// Volatile so the unlocked fast path reads either null or a client whose setup is
        /// complete.
        /// </summary>
        private volatile IBaseRoeClient<MpmApiCallIdentifier> baseRoeClient = null;
        /// <summary>
        /// A public delegate field rather than an event; MpmSdkProvider attaches its handler with
        /// +=.
        /// </summary>
        public Action OnUnauthorized;

        internal RoeClient(ILogProvider logProvider, ConsumerType consumerType, IPlatformRegions platformRegions, ICacheProvider cacheProvider, ICmcSdkSettings cmcSdkSettings, string regionId, string protocolVersion)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.platformRegions = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            // The region id is required, while protocolVersion may be null and is stored as given.
            this.regionId = regionId ?? throw new ArgumentNullException(nameof(regionId));
            this.protocolVersion = protocolVersion;
            this.consumerType = consumerType;
        }

        public IBaseRoeClient<MpmApiCallIdentifier> GetBaseRoeClient()
        {
            // Fast path: once the client is built, it is returned without touching the semaphore.
            if (baseRoeClient != null)
            {
                return baseRoeClient;
            }
            // Waits at most five minutes for another thread's creation to finish, then gives up
            // with a plain Exception.
            if (!instanceLock.Wait(TimeSpan.FromMinutes(5)))
            {
                throw new Exception("Could not acquire lock");
            }
            try {
                // Rechecked under the lock because a thread that waited may find the client
                // already built.
                if (baseRoeClient == null)
                {
                    // Fetches regions remotely. If that throws, baseRoeClient stays null and the
                    // next call tries again.
                    var defaultRulesOfEngagement = GenerateDefaultRulesOfEngagement();
                    var brc = new BaseRoeClient<MpmApiCallIdentifier>(logProvider, this.regionId, defaultRulesOfEngagement, this.consumerType);
                    // The handler is attached before the client is published, so no caller can use
                    // a client without it.
                    brc.OnUnauthorized += BaseRoeClient_OnUnauthorized;

                    baseRoeClient = brc;
                }
            }
            finally
            {
                // Released in finally, so a failed build does not leave later callers waiting out
                // the timeout.
                instanceLock.Release();
            }

            return baseRoeClient;
        }

        private List<WelleRix.Contracts.Dto.RulesOfEngagement.SdkRulesOfEngagement<T>> GetRegionServices<T>()
        {
            try
            {
                // The region list and the service map are both read from the region service and
                // combined by the mapper into per-region entries.
                var regions = platformRegions.GetRegions();
                return PlatformRegionMapper.FromPlatformServices<T>(
                                                 platformRegions.GetRegionServiceMap().Data, regions.Data,
                                                 consumerType,
                                                 cmcSdkSettings);
            }
            catch (Exception ex)
            {
                // Logged here, then rethrown unchanged to GetBaseRoeClient.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod()?.Name));
                throw;
            }
        }

        private Dictionary<string, WelleRix.Contracts.Dto.RulesOfEngagement.SdkRulesOfEngagement<MpmApiCallIdentifier>> GenerateDefaultRulesOfEngagement()
        {
            // Keyed by region id, so each region's entry can be found by its id.
            var rulesOfEngagement = new Dictionary<string, WelleRix.Contracts.Dto.RulesOfEngagement.SdkRulesOfEngagement<MpmApiCallIdentifier>>();

            // Each route template begins with {0}, and the usage route also has {1}; how they are
            // filled is up to the base client.
            var rules = new Dictionary<MpmApiCallIdentifier, WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule>
            {
                {MpmApiCallIdentifier.DiscoveryComplete, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/notification/discoveryComplete", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.JobNotification, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/notification/jobNotification", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.ReportComplete, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/individual", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.DailySummaryReportComplete, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/daily", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.GetInactiveTenants, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/mpm/tenants/inactive", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.PurgeInactiveTenants, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/mpm/tenants/purge", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.FullAuditRequired, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/full-audit", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.SiteOwnerStateChangedToNonCompliantReport, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/site-owner-non-compliant-sites", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.AdminStateChangedToNonCompliantReport, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/admin-non-compliant-sites", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.UserAddedDetection, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/user-added", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.DetectNoDefaultPolicySites, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/no-default-policy-sites", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.UpdateSubscriptionUsage, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/billing/usage/{1}", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.NewViolationsDetectedReport, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/new-violations-detected", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.SharingActivityDetectedReport, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/sharing-activity-detected", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.AutomaticFixReport, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/report/automatic-fix", ApiType.Http, ApiIdentifier.Mpm)},
                {MpmApiCallIdentifier.PerformedActionsUpdate, new WelleRix.Contracts.Dto.RulesOfEngagement.SdkRule("{0}/api/sid1/notification/performedActionsUpdate", ApiType.Http, ApiIdentifier.Mpm)}
            };

            foreach (var item in GetRegionServices<MpmApiCallIdentifier>())
            {
                // Every region entry gets the same dictionary instance, so a change made through
                // one entry shows in all of them.
                item.Rules = rules;
                // Dictionary.Add throws ArgumentException if two entries share a RegionId, and
                // that failure propagates out of GetBaseRoeClient.
                rulesOfEngagement.Add(item.RegionId, item);
            }

            return rulesOfEngagement;
        }

        private void BaseRoeClient_OnUnauthorized()
        {
            // Null-conditional, so an unauthorised signal with no handler set is ignored.
            OnUnauthorized?.Invoke();
        }
    }
}
