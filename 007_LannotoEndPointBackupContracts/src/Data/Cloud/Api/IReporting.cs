/*
 * Reporting calls that sync operation history, send pending storage history and update storage
 * usage, each returning a bool.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud.Api
{
    public interface IReporting
    {
        bool SyncOperationHistory();
        bool SendPendingStorageHistoryEntries();
        bool UpdateStorageUsage(List<EndpointStorageStatisticBrief> endpointStorageStatistics);
    }
}
