/*
 * Sends storage usage statistics and operation history from the local stores to the CMC service.
 * SyncOperationHistory and SendPendingStorageHistoryEntries read pending data from the singleton
 * result store and storage history provider. When there is nothing to send they return true
 * without a service call; otherwise they report whether the SDK call came back with Success.
 * Operation history is marked synced after success, while the storage path returns the outcome of
 * UpdateStorageUsage.
 */
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Api;
using Lannoto.EndPointBackup.Providers.CmcClient.Common;
using Lannoto.EndPointBackup.Providers.CmcClient.Mappers;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.EndPointBackup.Providers.StorageHistory;
using WelleRix.Contracts.Dto.EndpointApi;
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Enums.Results;
using Lannoto.EndPointBackup.Contracts.Mappers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using WelleRix.Sdk.Contracts.Data.Results;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Api
{
    public class Reporting : BaseApi, IReporting
    {
        internal Reporting(ITraceSource logProvider, IEndpointSdkProvider endpointSdkProvider) : base(logProvider, endpointSdkProvider)
        {

        }

        public bool UpdateStorageUsage(List<EndpointStorageStatisticBrief> physicalServerStorageStatistics)
        {
            // The briefs are converted to the SDK's DTO list before sending, and the result is
            // logged before being reduced to a bool.
            List<EndpointManagerStorageStatistic> storageStatsList = PhysicalServerStorageStatisticMapper.ToEndpointManagerStorageStatisticList(physicalServerStorageStatistics);

            CloudReturnResult result = InvokeSDKCall(() =>
            {
                return endpointSdkProvider.Reporting.UpdateStorageUsage(storageStatsList);
            });

            LogCMCResult(result);

            return result.Outcome == Outcome.Success;
        }

        public bool SyncOperationHistory()
        {
            // The client id is fetched on every call, even when there is nothing to sync, and is
            // passed to the mapper.
            string clientId = endpointSdkProvider.Helpers.RetrieveClientId();

            ResultStoreProvider resultStoreProvider = ResultStoreProvider.GetInstance();
            List<Contracts.Data.OperationHistory> unsyncedResults = resultStoreProvider.GetUnsyncedOperationHistory();
            // An empty store counts as success.
            if (unsyncedResults.Count == 0)
            {
                return true;
            }

            List<WelleRix.Contracts.Dto.EndpointApi.EndpointManagerOperationHistory> operationHistoryList =
                CmcMapper.ToEndpointManagerOperationHistoryList(unsyncedResults, clientId);

            WelleRix.Sdk.Contracts.Data.Results.CloudReturnResult result = InvokeSDKCall(() =>
            {
                return endpointSdkProvider.Reporting.SendOperationHistory(operationHistoryList);
            });

            bool success = result.Outcome == Outcome.Success;
            if (success)
            {
                // Results are marked only after Success, so on failure the same entries stay
                // unmarked for a later call.
                resultStoreProvider.UpdateSyncedResults(unsyncedResults);
            }

            LogCMCResult(result);

            return success;
        }

        public bool SendPendingStorageHistoryEntries()
        {
            logger.Info("Checking for pending storage usage updates...");

            StorageHistoryProvider storageHistoryProvider = StorageHistoryProvider.GetInstance();
            List<EndpointStorageStatisticBrief> storageStatisticsList = storageHistoryProvider.GetLatestStorageEntries();

            // No entries means nothing to report, which counts as success.
            if (storageStatisticsList.Count == 0)
            {
                logger.Info("No pending storage usage updates found.");
                return true;
            }

            logger.Info($"Sending {storageStatisticsList.Count} storage usage updates...");

            // All entries are sent in a single call.
            bool success = UpdateStorageUsage(storageStatisticsList);

            if (success)
            {
                logger.Info("Storage usage updates call succeeded.");
            }
            else
            {
                logger.Warn("Storage usage updates call failed.");
            }

            return success;
        }
    }
}
