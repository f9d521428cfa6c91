/*
 * Sends reporting data: queued operation and storage history, a given operation history list, free
 * space alerts and storage usage; three members return a bool and two return nothing.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api
{
    public interface IReporting
    {
        void SendPendingOperationHistoryEntries();
        bool SendPendingStorageHistoryEntries();
        bool SendOperationHistory(List<OperationHistory> operationHistoryList);
        void SendFreeSpaceAlert(PhysicalServerFreeSpaceAlertBrief physicalServerFreeSpaceAlertBrief);
        bool UpdateStorageUsage(List<PhysicalServerStorageStatisticBrief> physicalServerStorageStatistics);
    }
}
