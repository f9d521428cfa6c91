/*
 * Builds and keeps one base RoE client per instance, mapping each EndpointApiCallIdentifier to a
 * URL template for every platform region. GetBaseRoeClient creates that client on first use and
 * rebuilds its rules once more than a day has passed since the last sync. It uses double-checked
 * locking on a lock object shared by all instances. Rules come from
 * GenerateDefaultRulesOfEngagement, which attaches one fixed call table to each region entry from
 * the platform regions service. Region id updates from the cache provider are forwarded to the
 * base client, and its unauthorized event is re-raised as OnUnauthorized.
 */
namespace WelleRix.Sdk.Endpoint.Roe
{
    using System;
    using System.Collections.Generic;

    using WelleRix.Contracts.Dto.Enums.Common;
    using WelleRix.Contracts.Dto.RulesOfEngagement;

    using Base.Roe;

    using Contracts.Interfaces.Cache;
    using Contracts.Interfaces.Logging;
    using Contracts.Interfaces.Platform;
    using Contracts.Interfaces.Roe;
    using Contracts.Interfaces.Settings;

    using Mappers;

    /// <summary>
    /// RoE client.
    /// </summary>
    internal class RoeClient
    {
        #region Locks

        /// <summary>
        /// The base roe client sync root.
        /// </summary>
        private static readonly object BaseRoeClientSyncRoot = new object();

        #endregion

        #region Variables

        /// <summary>
        /// The log provider.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// The cache provider.
        /// </summary>
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// The platform regions.
        /// </summary>
        private readonly IPlatformRegions platformRegions;

        /// <summary>
        /// The CMC SDK settings.
        /// </summary>
        private readonly ICmcSdkSettings cmcSdkSettings;

        /// <summary>
        /// The consumer.
        /// </summary>
        private readonly ConsumerType consumerType;

        /// <summary>
        /// The protocol algorithm version to use.
        /// </summary>
        private readonly string protocolVersion;

        /// <summary>
        /// The base roe client.
        /// </summary>
        private volatile IBaseRoeClient<EndpointApiCallIdentifier> baseRoeClient;

        /// <summary>
        /// Records when the last roe client sync occured.
        /// </summary>
        private DateTime lastRoeClientSync = DateTime.MinValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RoeClient"/> class.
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
        /// <param name="consumerType">
        /// The consumer.
        /// </param>
        /// <param name="cmcSdkSettings">
        /// The CMC SDK settings.
        /// </param>
        /// <param name="protocolVersion">
        /// The protocol algorithm version to use.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        internal RoeClient(ILogProvider logProvider, ICacheProvider cacheProvider, IPlatformRegions platformRegions, ConsumerType consumerType, ICmcSdkSettings cmcSdkSettings, string protocolVersion)
        {
            // The reference dependencies are required; consumerType is a value type and needs no
            // null check.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.platformRegions = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.consumerType = consumerType;

            // A protocol version that is null, empty or only whitespace is rejected.
            if (string.IsNullOrWhiteSpace(protocolVersion))
            {
                throw new ArgumentException(nameof(protocolVersion));
            }

            this.protocolVersion = protocolVersion;

            // Every later region id update from the cache provider goes through GetBaseRoeClient,
            // so such an update can also be the call that first creates the base client.
            this.cacheProvider.OnRegionIdUpdate += this.CacheProvider_OnRegionIdUpdate;
        }

        #endregion

        #region Events and Triggers

        /// <summary>
        /// The on unauthorized.
        /// </summary>
        public event Action OnUnauthorized;

        #endregion

        #region Public Methods

        /// <summary>
        /// The get roe client.
        /// </summary>
        /// <returns>
        /// Returns the roe client.
        /// </returns>
        public IBaseRoeClient<EndpointApiCallIdentifier> GetBaseRoeClient()
        {
            // A rebuild is needed when there is no client yet or the last sync is more than a day
            // old. For example, with a sync at 10:00 UTC Monday, a call at 09:59 Tuesday compares
            // 10:00 < 09:59, which is false, so the client is reused. At 10:01 Tuesday the
            // comparison is true and the rules are refreshed.
            if (this.baseRoeClient == null || this.lastRoeClientSync.AddDays(1) < DateTime.UtcNow)
            {
                // The lock is static, so only one thread across all instances rebuilds at a time.
                // The condition is repeated inside because another thread may have finished the
                // rebuild while this one waited.
                lock (BaseRoeClientSyncRoot)
                {
                    if (this.baseRoeClient == null || this.lastRoeClientSync.AddDays(1) < DateTime.UtcNow)
                    {
                        Dictionary<string, SdkRulesOfEngagement<EndpointApiCallIdentifier>> roeServices;

                        // An existing client is kept and only its rules are replaced, so its
                        // unauthorized subscription and region id stay in place.
                        if (this.baseRoeClient != null)
                        {
                            // If the regions cannot be fetched, the old client and rules are
                            // returned. The sync time is still advanced, so the next attempt comes
                            // a day later rather than on every call.
                            try
                            {
                                roeServices = this.GenerateDefaultRulesOfEngagement();
                            }
                            catch (Exception)
                            {
                                this.lastRoeClientSync = DateTime.UtcNow;
                                return this.baseRoeClient;
                            }

                            // Assigned only after the whole dictionary is built, so callers never
                            // see a partly filled rule set.
                            this.baseRoeClient.RulesOfEngagement = roeServices;
                        }
                        else
                        {
                            // First creation has no fallback. An exception here leaves
                            // GetBaseRoeClient with baseRoeClient still null, so the next call
                            // tries again.
                            roeServices = this.GenerateDefaultRulesOfEngagement();
                            // The region id is read from the cache once, at creation; later
                            // changes arrive through CacheProvider_OnRegionIdUpdate.
                            this.baseRoeClient = new BaseRoeClient<EndpointApiCallIdentifier>(this.logProvider, this.cacheProvider.GetRegionId(), roeServices, this.consumerType, null);
                            // Subscribed only when the client is created, because the refresh path
                            // reuses the same object and must not subscribe twice.
                            this.baseRoeClient.OnUnauthorized += this.BaseRoeClient_OnUnauthorized;
                        }

                        // Recorded in UTC, matching the comparison with DateTime.UtcNow above.
                        this.lastRoeClientSync = DateTime.UtcNow;
                    }
                }
            }

            // The field is volatile, so threads that skip the lock still see a client published by
            // another thread.
            return this.baseRoeClient;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The cache provider on region id update.
        /// </summary>
        /// <param name="regionId">
        /// The region id.
        /// </param>
        private void CacheProvider_OnRegionIdUpdate(string regionId)
        {
            // Goes through GetBaseRoeClient rather than the field, so a client exists, being
            // created if needed, before the region is set.
            this.GetBaseRoeClient().SetRegionId(regionId);
        }

        /// <summary>
        /// The base roe client on unauthorized.
        /// </summary>
        private void BaseRoeClient_OnUnauthorized()
        {
            // Re-raises the base client's event to this class's subscribers; with none attached,
            // nothing happens.
            this.OnUnauthorized?.Invoke();
        }

        /// <summary>
        /// The get region services.
        /// </summary>
        /// <typeparam name="T">
        /// The generic type.
        /// </typeparam>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        private List<SdkRulesOfEngagement<T>> GetRegionServices<T>()
        {
            // Logs and rethrows, leaving recovery to the caller; GetBaseRoeClient relies on this
            // exception to keep the old client during a refresh.
            try
            {
                // Region list and region-to-service map come from two separate calls. Their Data,
                // with the consumer type and settings, is handed to the mapper that builds the
                // region entries.
                var regionResult = this.platformRegions.GetRegions();
                var services = this.platformRegions.GetRegionServiceMap().Data;
                return PlatformRegionMapper.FromPlatformServices<T>(services, regionResult.Data, this.consumerType, this.cmcSdkSettings);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod()?.Name));
                throw;
            }
        }

        /// <summary>
        /// The generate default roe.
        /// </summary>
        /// <returns>
        /// The default roe services.
        /// </returns>
        private Dictionary<string, SdkRulesOfEngagement<EndpointApiCallIdentifier>> GenerateDefaultRulesOfEngagement()
        {
            // Keyed by RegionId. Add throws on a duplicate key, so two entries with the same
            // region id make the whole generation fail, and a refresh then falls back to the old
            // client.
            var roeServices = new Dictionary<string, SdkRulesOfEngagement<EndpointApiCallIdentifier>>();

            // One fixed call table for all regions. AccountIsOnServer, GetMspDetails, Register and
            // Authenticate have no {1} slot in their templates, while every other rule has one.
            var rules = new Dictionary<EndpointApiCallIdentifier, SdkRule>()
            {
                { EndpointApiCallIdentifier.RulesOfEngagement, new SdkRule("{0}/api/rule/v2/download/{1}/{2}/{3}/{4}", ApiType.Http, ApiIdentifier.Rules) },
                { EndpointApiCallIdentifier.AccountIsOnServer, new SdkRule("{0}/api/SID1/access/account-exists/", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.GetMspDetails, new SdkRule("{0}/api/SID1/access/msp-details", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.Register, new SdkRule("{0}/api/SID1/access/register", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.Authenticate, new SdkRule("{0}/api/authentication/authenticate", ApiType.Http, ApiIdentifier.Authentication) },
                { EndpointApiCallIdentifier.SetPublicKey, new SdkRule("{0}/api/{1}/access/public-key", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.SetTimeZone, new SdkRule("{0}/api/{1}/access/timezone", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.GetInstructionPublicKey, new SdkRule("{0}/api/{1}/access/instruction-public-key", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.Respond, new SdkRule("{0}/api/{1}/comms/respond", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.GetLatestSubscriptionBasedLicenseKey, new SdkRule("{0}/api/{1}/licensing/license-key", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.UpdateInstallationDetails, new SdkRule("{0}/api/{1}/infrastructure/installation-details", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.UpdateInstallationStatus, new SdkRule("{0}/api/{1}/infrastructure/installation-status/{2}", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.UpdateConfigBackupStatus, new SdkRule("{0}/api/{1}/infrastructure/config-backup-status", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.SyncData, new SdkRule("{0}/api/{1}/infrastructure/sync-data/{2}", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.UpdateSubscriptionUsage, new SdkRule("{0}/api/{1}/billing/subscription-usage", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.UpdateStorageUsage, new SdkRule("{0}/api/{1}/reporting/storage-usage", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.SendOperationHistory, new SdkRule("{0}/api/{1}/reporting/operation-history", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.Unregister, new SdkRule("{0}/api/{1}/access/unregister", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.UpdateLastInfrastructureUpdate, new SdkRule("{0}/api/{1}/infrastructure/infrastructure-update", ApiType.Http, ApiIdentifier.Endpoint) },
                { EndpointApiCallIdentifier.RegisterEndpointAgent, new SdkRule("{0}/api/{1}/infrastructure/endpoint-agent/register", ApiType.Http, ApiIdentifier.Endpoint) }
            };

            // The same rules dictionary instance is assigned to every regional entry, so all
            // regions share one table.
            var regionalServices = this.GetRegionServices<EndpointApiCallIdentifier>();
            foreach (var service in regionalServices)
            {
                service.Rules = rules;
                roeServices.Add(service.RegionId, service);
            }

            // An empty region list gives an empty dictionary here rather than an error.
            return roeServices;
        }

        #endregion
    }
}
