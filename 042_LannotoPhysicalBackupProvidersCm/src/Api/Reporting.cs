/*
 * Sends reporting data to the cloud service through the physical server SDK: free space alerts,
 * operation history and storage usage. The two SendPending methods pull local records from the
 * result store and storage history singletons. They forward them through SendOperationHistory and
 * UpdateStorageUsage, which map the brief types to SDK contracts, log the result and count only
 * Outcome.Success as success.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api;
using Lannoto.PhysicalBackup.Providers.CmcClient.Common;
using Lannoto.PhysicalBackup.Providers.CmcClient.Mappers;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.StorageHistory;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Api
{
    public class Reporting : BaseApi, IReporting
    {
        internal Reporting(ITraceSource logProvider, IPhysicalServerSdkProvider physicalServerSdkProvider) :
            base(logProvider, physicalServerSdkProvider)
        {
        }

        /// <summary>
        /// The SDK call takes a list, so the single alert is wrapped in a one-element list. The
        /// result is only logged, so the caller never learns of a failure.
        /// </summary>
        public void SendFreeSpaceAlert(PhysicalServerFreeSpaceAlertBrief physicalServerFreeSpaceAlertBrief)
        {
            logger.Info("Sending free space alert if needed...", this);

            CloudReturnResult result = InvokeSDKCall(() =>
                physicalServerSdkProvider.Reporting.SendFreeSpaceAlert(new List<PhysicalServerFreeSpaceAlert>()
                    {PhysicalServerFreeSpaceAlertBriefMapper.ToPhysicalServerFreeSpaceAlert(physicalServerFreeSpaceAlertBrief)}));
            LogCMCResult(result);
        }

        public bool SendOperationHistory(List<OperationHistory> operationHistoryList)
        {
            logger.Info("Sending operation history...", this);

            // The next scheduled times are read at send time and passed to the mapper together
            // with the history list.
            System.DateTime? nextBackupTime = CmcClientProvider.UIFunctions.GetNextBackupTime();
            System.DateTime? nextOffsiteCopyTime = CmcClientProvider.UIFunctions.GetNextOffsiteCopyTime();

            CloudReturnResult result = InvokeSDKCall(() =>
                physicalServerSdkProvider.Reporting.SendOperationHistory(
                    OperationHistoryMapper.ToAgentOperationHistoryList(operationHistoryList, nextBackupTime, nextOffsiteCopyTime)));
            LogCMCResult(result);

            return (result.Outcome == Outcome.Success);
        }

        public void SendPendingOperationHistoryEntries()
        {
            logger.Info("Checking for pending operation history entries...", this);

            ResultStoreProvider resultStoreProvider = ResultStoreProvider.GetInstance();
            List<OperationHistory> operationHistoryList = resultStoreProvider.GetOperationHistory(JobOperationTypes.All, null, null, null, null, 1, 0).OperationHistoryList;

            // Only the first entry's SyncedWithCmc is checked. If that entry is already synced,
            // the whole list is treated as sent and nothing goes out.
            if (operationHistoryList.Count == 0 || operationHistoryList[0].SyncedWithCmc)
            {
                logger.Info("No pending operation history entries found.", this);
                return;
            }

            logger.Info($"Sending {operationHistoryList.Count} operation history entries...", this);
            // Entries are marked synced only after the SDK reports success; on failure they stay
            // unmarked for a later attempt.
            if (SendOperationHistory(operationHistoryList))
            {
                resultStoreProvider.UpdateResultsSyncedWithCmc(operationHistoryList);
            }
        }

        /// <summary>
        /// Maps every brief to an SDK statistic before the call, then returns true only for
        /// Outcome.Success.
        /// </summary>
        public bool UpdateStorageUsage(List<PhysicalServerStorageStatisticBrief> physicalServerStorageStatistics)
        {
            List<PhysicalServerStorageStatistic> storageStatsList = PhysicalServerStorageStatisticMapper.ToPhysicalServerStorageStatisticList(physicalServerStorageStatistics);
            CloudReturnResult result = InvokeSDKCall(() =>
                physicalServerSdkProvider.Reporting.UpdateStorageUsage(storageStatsList));
            LogCMCResult(result);

            return (result.Outcome == Outcome.Success);
        }

        /// <summary>
        /// An empty history counts as success and returns true; otherwise it returns whether
        /// UpdateStorageUsage succeeded. Nothing is marked as sent here, so the storage history is
        /// left unchanged either way.
        /// </summary>
        public bool SendPendingStorageHistoryEntries()
        {
            logger.Info("Checking for pending storage usage updates...", this);

            StorageHistoryProvider storageHistory = StorageHistoryProvider.GetInstance();
            var storageEntries = storageHistory.GetLatestStorageEntries();

            if (storageEntries.Count == 0)
            {
                logger.Info("No pending storage usage updates found.", this);
                return true;
            }

            logger.Info($"Sending {storageEntries.Count} storage usage updates...", this);
            bool result = UpdateStorageUsage(storageEntries);

            if (result)
            {
                logger.Info("Storage usage updates call succeeded.", this);
                return result;
            }

            logger.Warn($"Storage usage updates call failed.", this);
            return result;
        }
    }
}
