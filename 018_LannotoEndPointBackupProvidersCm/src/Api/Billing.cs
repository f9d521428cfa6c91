/*
 * Reports monthly subscription usage to the CMC service by draining operation history entries that
 * the result store holds as pending usage sync. SendPendingSubscriptionUsageEntries fetches a
 * page, keeps only successful or stopped results whose endpoint still exists in the configuration,
 * turns each into a month/year usage record and sends the batch through UpdateSubscriptionUsage. A
 * page is marked as usage-synced either after a successful send or straight away when none of its
 * entries qualify. A failed send stops the pass and leaves the page pending.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Api;
using Lannoto.EndPointBackup.Contracts.Mappers;
using Lannoto.EndPointBackup.Providers.CmcClient.Common;
using Lannoto.EndPointBackup.Providers.CmcClient.Mappers;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.EndPointBackup.Providers.StorageHistory;
using WelleRix.Contracts.Dto.EndpointApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Api
{
    internal class Billing : BaseApi, IBilling
    {
        internal Billing(ITraceSource logProvider, IEndpointSdkProvider endpointSdkProvider) : base(logProvider, endpointSdkProvider)
        {

        }

        /// <summary>
        /// Calling CMC UpdateSubscriptionUsage and whether it returned success or not
        /// </summary>
        /// <param name="endpointManagerSubscriptionUsageStatistics">The list of endpoint subscription usage statistics to update</param>
        private bool UpdateSubscriptionUsage(List<EndpointManagerSubscriptionUsageStatistic> endpointManagerSubscriptionUsageStatistics)
        {
            // InvokeSDKCall comes from BaseApi, and only an Outcome of Success counts, so the
            // caller reads every other outcome as failure.
            return InvokeSDKCall(() =>
            {
                return endpointSdkProvider.Billing.UpdateSubscriptionUsage(endpointManagerSubscriptionUsageStatistics);
            }).Outcome == WelleRix.Sdk.Contracts.Enums.Results.Outcome.Success;
        }

        public void SendPendingSubscriptionUsageEntries()
        {
            logger.Info("Checking for pending subscription usage updates...");

            ResultStoreProvider resultStoreProvider = ResultStoreProvider.GetInstance();
            // A null list switches endpoint filtering off rather than aborting, so usage is still
            // reported when the configuration can't be read.
            List<Contracts.Data.EndpointInfo> existingEndpoints =
                Manager.Config.ConfigProvider.GetInstance().ListEndpoints();

            if (existingEndpoints == null)
            {
                logger.Warn("Failed to list endpoints. Subscription usage will not be filtered by existing endpoints only.");
            }

            OperationHistoryPaged resultList = null;

            // The loop repeats while a page held fewer entries than TotalEntries: a page of 50
            // with TotalEntries 120 leads to another pass, while 120 of 120 ends it.
            do
            {
                List<EndpointManagerSubscriptionUsageStatistic> usageStatsPendingList = new List<EndpointManagerSubscriptionUsageStatistic>();

                // The call takes no offset, so each pass asks again for whatever is still pending,
                // and progress depends on the previous page having been marked synced.
                resultList = resultStoreProvider.GetOperationHistoryPendingUsageSync();

                foreach (OperationHistory resultEntry in resultList.OperationHistoryList)
                {
                    // Only use fully successful (1) or stopped (5) results, everything else is ignored.
                    if (resultEntry.ResultType == WindowsAgent.Providers.Common.Contracts.Data.ResultType.Success ||
                        resultEntry.ResultType == WindowsAgent.Providers.Common.Contracts.Data.ResultType.Stopped)
                    {
                        // Each entry does a linear lookup in the endpoint list, and when that list
                        // is null every qualifying entry is kept.
                        if (existingEndpoints == null || existingEndpoints.FirstOrDefault(x => x.Id == resultEntry.EndpointId) != null)
                        {
                            // One record is built per result with no merging, so two results of
                            // the same endpoint in the same month produce two records with equal
                            // Month and Year.
                            var subscriptionUsage = new EndpointManagerSubscriptionUsageStatistic()
                            {
                                Month = resultEntry.OperationTimeStamp.Month,
                                Year = resultEntry.OperationTimeStamp.Year,
                                EndpointName = resultEntry.MachineName,
                                EndpointId = resultEntry.EndpointId
                            };

                            usageStatsPendingList.Add(subscriptionUsage);
                        }
                    }
                }

                if (usageStatsPendingList.Count == 0)
                {
                    if (resultList.OperationHistoryList.Count > 0)
                    {
                        logger.Info("Updating usage sync operation history full of deleted endpoints...");
                        // The whole page is marked, including the skipped entries, so results of
                        // other types and of removed endpoints count as handled too.
                        resultStoreProvider.UpdateUsageSyncedResults(resultList.OperationHistoryList);
                    }
                    else
                    {
                        logger.Info("No pending subscription usage updates found.");
                        // An empty page ends the loop.
                        break;
                    }
                }
                else
                {
                    logger.Info(
                        $"Sending {usageStatsPendingList.Count}/{resultList.TotalEntries} subscription usage updates...");

                    if (UpdateSubscriptionUsage(usageStatsPendingList))
                    {
                        // This marks every entry on the page, not just the ones that were sent.
                        resultStoreProvider.UpdateUsageSyncedResults(resultList.OperationHistoryList);

                        logger.Info("Subscription usage update call succeeded.");
                    }
                    else
                    {
                        logger.Warn("Subscription usage update call failed.");
                        // The page stays pending for a later call instead of being retried now.
                        break;
                    }
                }
            } while (resultList != null && resultList.OperationHistoryList.Count < resultList.TotalEntries);
        }
    }
}
