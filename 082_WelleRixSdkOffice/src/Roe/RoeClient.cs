/*
 * Owns the lazily created base client that routes Office API calls, along with the table that maps
 * each OfficeApiCallIdentifier to its URL template. On the first GetBaseRoeClient call it asks the
 * platform regions service for the region list and service map and turns them into per-region
 * rules-of-engagement objects. It attaches the shared route table to each of those objects and
 * builds one BaseRoeClient for the configured region id. Later calls return that cached instance
 * without locking, and an unauthorized signal from the base client is forwarded to whatever action
 * is assigned to OnUnauthorized.
 */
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
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace WelleRix.Sdk.Office.Roe
{
    /// <summary>
    /// RoeClient
    /// </summary>
    internal class RoeClient
    {
        /// <summary>
        /// Log Provider.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Consumer Type
        /// </summary>
        private readonly ConsumerType consumerType;

        /// <summary>
        /// Cache Provider.
        /// </summary>
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// CMc SDK Settings
        /// </summary>
        private readonly ICmcSdkSettings cmcSdkSettings;

        /// <summary>
        /// Object to lock the base client initialization.
        /// </summary>
        private readonly SemaphoreSlim instanceLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Platform Regions service interface
        /// </summary>
        private readonly IPlatformRegions platformRegions;

        /// <summary>
        /// Protocol Version
        /// </summary>
        private readonly string protocolVersion;

        /// <summary>
        /// This is a public field, not an event, so assigning it replaces any earlier handler; it
        /// is read only when the base client reports unauthorized, so it can be set before or after
        /// the base client is built.
        /// </summary>
        public Action OnUnauthorized;

        /// <summary>
        /// Region Id
        /// </summary>
        private readonly string regionId;

        /// <summary>
        /// Base Roe Client
        /// </summary>
        private volatile IBaseRoeClient<OfficeApiCallIdentifier> baseRoeClient;

        /// <summary>
        /// RoeClient
        /// </summary>
        /// <param name="logProvider">Logging Provider.</param>
        /// <param name="platformRegions">Platform Regions.</param>
        /// <param name="consumerType">Consumer Type.</param>
        /// <param name="cacheProvider">Cache Provider.</param>
        /// <param name="cmcSdkSettings">Cmc SDK Settings.</param>
        /// <param name="regionId">Specific region identifier for the region we are consuming within the cmc.</param>
        /// <param name="protocolVersion">Protocol Version to use with communications - default null which uses the client default</param>
        internal RoeClient(ILogProvider logProvider, IPlatformRegions platformRegions, ConsumerType consumerType, ICacheProvider cacheProvider, ICmcSdkSettings cmcSdkSettings, string regionId, string protocolVersion)
        {
            // The log, cache, settings and region providers and the region id must be non-null;
            // protocolVersion may be null, and consumerType is an enum value, so neither of those
            // is checked.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.platformRegions = platformRegions ?? throw new ArgumentNullException(nameof(platformRegions));
            this.regionId = regionId ?? throw new ArgumentNullException(nameof(regionId));
            this.protocolVersion = protocolVersion;
            this.consumerType = consumerType;
        }

        /// <summary>
        /// Gets the base roe client.
        /// </summary>
        /// <returns>Base Client</returns>
        public IBaseRoeClient<OfficeApiCallIdentifier> GetBaseRoeClient()
        {
            // do a quick control if the client is already set - no lock is required
            if (this.baseRoeClient != null)
            {
                // Because the field is volatile, this unlocked read sees a client that another
                // thread fully published, so after the first build callers never touch the
                // semaphore.
                return this.baseRoeClient;
            }

            // Waits up to 1000*60*5 = 300000 ms, or five minutes, for another thread that may be
            // building the client, a build that includes remote region lookups.
            if (!this.instanceLock.Wait(TimeSpan.FromMilliseconds(1000 * 60 * 5)))
            {
                // On timeout nothing is built and the caller gets a generic Exception; the field
                // stays null, so a later call tries again.
                throw new Exception($"Could not acquire lock");
            }

            try
            {
                // This second check runs under the lock, so a thread that waited while another
                // finished the build finds the field set and does not create a second client.
                if (this.baseRoeClient == null)
                {
                    // Region lookups run here, under the lock; if they throw, the finally block
                    // still releases the semaphore and the field stays null, so the next call
                    // retries the whole build.
                    Dictionary<string, SdkRulesOfEngagement<OfficeApiCallIdentifier>> regionServices =
                        GenerateDefaultRulesOfEngagement();
                    var baseRoeClient = new BaseRoeClient<OfficeApiCallIdentifier>(
                        this.logProvider,
                        this.regionId,
                        regionServices,
                        this.consumerType);
                    // The subscription is made once, on the single instance this branch creates,
                    // so the forwarder is attached only once.
                    baseRoeClient.OnUnauthorized += BaseRoeClient_OnUnauthorized;
                    // The field is assigned only after the client is constructed and subscribed,
                    // so the unlocked fast path never returns a client without its unauthorized
                    // forwarding.
                    this.baseRoeClient = baseRoeClient;
                }
            }
            finally
            {
                // Released in finally so that an exception from region lookup or construction
                // cannot leave the semaphore held and block every later caller until its
                // five-minute timeout.
                this.instanceLock.Release();
            }

            return this.baseRoeClient;
        }

        /// <summary>
        /// Gets the region services
        /// </summary>
        /// <typeparam name="T">any api call enum name</typeparam>
        /// <returns>List of SdkRulesOfEngagement</returns>
        private List<SdkRulesOfEngagement<T>> GetRegionServices<T>()
        {
            try
            {
                // Only the Data of the regions result and of the region service map result is
                // handed to the mapper, together with the consumer type and SDK settings, and the
                // mapper returns the per-region rules objects.
                CloudReturnResult<List<WelleRix.Contracts.Dto.PlatformApi.PlatformRegion>> regionsResult = this.platformRegions.GetRegions();
                return
                    PlatformRegionMapper.FromPlatformServices<T>(
                        this.platformRegions.GetRegionServiceMap().Data,
                        regionsResult.Data,
                        this.consumerType,
                        this.cmcSdkSettings);
            }catch(Exception ex)
            {
                // The failure is logged with this type and method label and then rethrown with a
                // bare throw, which keeps the original stack trace for GetBaseRoeClient's caller.
                this.logProvider.Trace(ex, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod()?.Name));
                throw;
            }
        }

        /// <summary>
        /// Generates the default rules of engagement.
        /// </summary>
        /// <returns>Default RoE.</returns>
        private Dictionary<string, SdkRulesOfEngagement<OfficeApiCallIdentifier>>
            GenerateDefaultRulesOfEngagement()
        {
            // Keyed by region id; this is the map the base client receives.
            var returnResult =
                new Dictionary<string, SdkRulesOfEngagement<OfficeApiCallIdentifier>>();
            // Each rule holds a composite format template with numbered placeholders, and
            // templates differ in how many they hold; for example, SetEntityMigrationStatus has
            // {0} through {3}, while most report calls have only {0}. Keys must be unique, or the
            // collection initializer throws ArgumentException.
            var apiCallRules = new Dictionary<OfficeApiCallIdentifier, SdkRule>
            {{
                    OfficeApiCallIdentifier.FlagForActivity,
                    new SdkRule("{0}/api/sid1/mail/flag/activity/{1}/{2}")},
                {
                    OfficeApiCallIdentifier.UpdateBillingDatabaseWithEveryBackup,
                    new SdkRule("{0}/api/sid1/billing/usage/{1}")
                }, {
                    OfficeApiCallIdentifier.ReportMailboxRestoreResult,
                    new SdkRule("{0}/api/sid1/mail/restore/result")
                },
                {
                    OfficeApiCallIdentifier.RaiseMailboxAlert,
                    new SdkRule("{0}/api/sid1/mail/raise/alert")
                },
                {
                    OfficeApiCallIdentifier.RaiseTeamworkAlert,
                    new SdkRule("{0}/api/sid1/teamwork/raise/alert")
                },
                {
                    OfficeApiCallIdentifier.ReportMailboxRestoreToZipResult,
                    new SdkRule("{0}/api/sid1/mail/restoreToZip/result")
                }, {
                    OfficeApiCallIdentifier.GetInactiveTenants,
                    new SdkRule("{0}/api/sid1/mail/tenants/inactive")
                },
                {
                    OfficeApiCallIdentifier.PurgeTenants,
                    new SdkRule("{0}/api/sid1/mail/tenants/purge")
                }, {
                    OfficeApiCallIdentifier.MailboxDiscovered,
                    new SdkRule("{0}/api/sid1/mail/mailbox/discovered")
                },
                {
                    OfficeApiCallIdentifier.SubscriptionLimitExceeded,
                    new SdkRule("{0}/api/sid1/mail/subscription/exceeded")
                },
                {
                    OfficeApiCallIdentifier.ReloadActiveUserInterface,
                    new SdkRule("{0}/api/sid1/mail/reload-active/user-interface")
                },
                {
                    OfficeApiCallIdentifier.OneDriveAccountDiscovered,
                    new SdkRule("{0}/api/sid1/share/point/accounts/discovered")
                },
                {
                    OfficeApiCallIdentifier.SharePointSiteDiscovered,
                    new SdkRule("{0}/api/sid1/share/point/site/discovered")
                },
                {
                    OfficeApiCallIdentifier.SharePointSiteRaiseAlert,
                    new SdkRule("{0}/api/sid1/share/point/raise/sites/alert")
                },
                {
                    OfficeApiCallIdentifier.OneDriveAccountRaiseAlert,
                    new SdkRule("{0}/api/sid1/share/point/raise/accounts/alert")
                },
                {
                    OfficeApiCallIdentifier.ReportSharePointSiteRestoreResult,
                    new SdkRule("{0}/api/sid1/share/point/restore/site/result")
                },
                {
                    OfficeApiCallIdentifier.ReportOneDriveAccountRestoreResult,
                    new SdkRule("{0}/api/sid1/share/point/restore/account/result")
                },
                {
                    OfficeApiCallIdentifier.DiscoveryResult,
                    new SdkRule("{0}/api/sid1/mail/report/discovery/result/{1}")
                },
                {
                    OfficeApiCallIdentifier.ViewSkippedItemsResult,
                    new SdkRule("{0}/api/sid1/mail/skipped/report/{1}")
                },
                {
                    OfficeApiCallIdentifier.ReportTeamworkRestoreToZipResult,
                    new SdkRule("{0}/api/sid1/teamwork/restoreToZip/result")
                },
                {
                    OfficeApiCallIdentifier.ReportTeamworkRestoreToTeamResult,
                    new SdkRule("{0}/api/sid1/teamwork/restoreToTeam/result")
                }, {
                    OfficeApiCallIdentifier.ReportUserLicenseAbuse,
                    new SdkRule("{0}/api/sid1/billing/license/abuse")
                }, {
                    OfficeApiCallIdentifier.SetEntityMigrationStatus,
                    new SdkRule("{0}/api/sid1/migration/entity/{1}/{2}/{3}")
                }, {
                    OfficeApiCallIdentifier.GetTenantAndCmcEntityToMigrate,
                    new SdkRule("{0}/api/sid1/migration/tenants/to-migrate/entity/{1}")
                }, {
                    OfficeApiCallIdentifier.SetTenantAsMigrated,
                    new SdkRule("{0}/api/sid1/migration/set/tenant/migrated/{1}")
                }, {
                    OfficeApiCallIdentifier.ReportAutoDisabledBackups,
                    new SdkRule("{0}/api/sid1/mail/report/auto/disable/backups")
                },
                {
                    OfficeApiCallIdentifier.PurgeAzureTenants,
                    new SdkRule("{0}/api/sid1/retention-policy/purge-azure-tenants")
                },
                {
                    OfficeApiCallIdentifier.ReportPlannerRestoreToZipResult,
                    new SdkRule("{0}/api/sid1/planner/restoreToZip/result")
                },
                {
                    OfficeApiCallIdentifier.ReportPlannerRestoreToGroupResult,
                    new SdkRule("{0}/api/sid1/planner/restore/result")
                },
                {
                    OfficeApiCallIdentifier.RaisePlannerAlert,
                    new SdkRule("{0}/api/sid1/planner/raise/alert")
                },
                {
                    OfficeApiCallIdentifier.ReportOneNoteResult,
                    new SdkRule("{0}/api/sid1/onenote/restore/onenote/result")
                },
                {
                    OfficeApiCallIdentifier.ReportInPlaceArchiveMailboxRestoreResult,
                    new SdkRule("{0}/api/sid1/in-place-archive-mailbox/restore/result")
                },
                {
                    OfficeApiCallIdentifier.ReportInPlaceArchiveMailboxRestoreToZipResult,
                    new SdkRule("{0}/api/sid1/in-place-archive-mailbox/restoreToZip/result")
                },
                {
                    OfficeApiCallIdentifier.Office365Discovered,
                    new SdkRule("{0}/api/sid1/mail/office/discovery")
                },
            };
            // This runs only while the base client is being built, so regions are resolved once
            // per RoeClient instance unless a failed build is retried.
            List<SdkRulesOfEngagement<OfficeApiCallIdentifier>> regionServices = this.GetRegionServices<OfficeApiCallIdentifier>();
            foreach (SdkRulesOfEngagement<OfficeApiCallIdentifier> regionService in regionServices)
            {
                // Every region gets the same dictionary instance, not a copy, so a change made to
                // the rules through one region's object is visible through all of them.
                regionService.Rules = apiCallRules;
                // Add throws ArgumentException if the mapper yields two entries with the same
                // RegionId, which aborts the build; for example, regions A, B, A fail on the third
                // entry.
                returnResult.Add(regionService.RegionId, regionService);
            }
            // The map can be empty if the mapper produced no region services, and the base client
            // is still constructed with it.
            return returnResult;
        }

        /// <summary>
        /// Relays the base client's unauthorized signal to the public action; the null-conditional
        /// call does nothing when no action is assigned.
        /// </summary>
        private void BaseRoeClient_OnUnauthorized()
        {
            this.OnUnauthorized?.Invoke();
        }
    }
}
