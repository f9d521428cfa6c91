/*
 * Reports billable backup usage to the physical-server billing service.
 * SendPendingSubscriptionUsageEntries reads the last sync time from the local system settings and
 * fetches result-store entries by that timestamp. It turns qualifying entries into month/year
 * usage records and sends them all in one SDK call through UpdateSubscriptionUsage. The stored
 * sync time moves forward and the config is saved only when that call succeeds, so after a failure
 * the same entries are looked up again on the next run.
 */
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using WelleRix.Sdk.Provider.Security;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api;
using Lannoto.PhysicalBackup.Providers.CmcClient.Common;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Api
{
    internal class Billing : BaseApi, IBilling
    {
        #region Constuctor
        internal Billing(ITraceSource logProvider, IPhysicalServerSdkProvider physicalServerSdkProvider)
            : base(logProvider, physicalServerSdkProvider)
        {
        }
        #endregion Constuctor

        #region IBillingContract

        /// <summary>
        /// Runs the SDK call through InvokeSDKCall and reduces its result to a bool, so any outcome
        /// other than Success counts as a failure.
        /// </summary>
        private bool UpdateSubscriptionUsage(List<PhysicalServerSubscriptionUsageStatistic> physicalServerSubscriptionUsageStatistics)
        {
            return InvokeSDKCall(() => physicalServerSdkProvider.Billing.UpdateSubscriptionUsage(physicalServerSubscriptionUsageStatistics)).Outcome == Outcome.Success;
        }

        #endregion IBillingContract

        public void SendPendingSubscriptionUsageEntries()
        {
            logger.Info("Checking for pending subscription usage updates...", this, nameof(SendPendingSubscriptionUsageEntries));

            var config = ConfigProvider.GetInstance();
            var localConfig = config.GetCurrentConfig();
            var systemSettings = localConfig.GetSystemSettings();

            var resultEntries = ResultStoreProvider.GetInstance().GetResultEntriesByDate(systemSettings.LastSubscriptionUsageSync);

            var physicalServerSubscriptionUsageStatistics = new List<PhysicalServerSubscriptionUsageStatistic>();

            foreach (var resultEntry in resultEntries)
            {
                // Results other than Success or Cancelled add no record. Each qualifying entry
                // adds its own record, so two backups in the same month send two identical
                // Month/Year records.
                if (resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Cancelled)
                {
                    var physicalServerSubscriptionUsageStatistic = new PhysicalServerSubscriptionUsageStatistic { Month = resultEntry.OperationTimeStamp.Month, Year = resultEntry.OperationTimeStamp.Year };
                    physicalServerSubscriptionUsageStatistics.Add(physicalServerSubscriptionUsageStatistic);
                }
            }

            // With nothing to report, the service is not called and the sync time stays as it was.
            if (physicalServerSubscriptionUsageStatistics.Count == 0)
            {
                logger.Info($"No pending subscription usage updates found.", this, nameof(SendPendingSubscriptionUsageEntries));
                return;
            }

            logger.Info($"Sending {physicalServerSubscriptionUsageStatistics.Count} subscription usage updates...", this, nameof(SendPendingSubscriptionUsageEntries));

            if (UpdateSubscriptionUsage(physicalServerSubscriptionUsageStatistics))
            {
                // The new sync time is the current UTC time, not the timestamp of the newest entry
                // sent, and it is saved by writing back the localConfig that owns these settings.
                systemSettings.LastSubscriptionUsageSync = DateTime.UtcNow;
                config.UpdateSettings(localConfig, true);
                logger.Info($"Subscription usage update call succeeded.", this, nameof(SendPendingSubscriptionUsageEntries));
            }
            else
            {
                logger.Warn($"Subscription usage update call failed.", this, nameof(SendPendingSubscriptionUsageEntries));
            }
        }
    }
}
