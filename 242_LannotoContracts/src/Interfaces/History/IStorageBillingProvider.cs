/*
 * Declares updates of backup-folder and protected-VM sizes from operation results, plus reading
 * the resulting billing statistics; each update takes a lastUpdatedTicks value.
 */
using Lannoto.Contracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.History
{
    public interface IStorageBillingProvider
    {
        void UpdateBackupFolderSize(JobOperationType operationType, BaseOperationResult operationResult,
            BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, long lastUpdatedTicks);

        void UpdateProtectedVmDataSize(JobOperationType operationType, BaseOperationResult operationResult,
            BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId,
           long lastUpdatedTicks);

        /// <summary>
        /// Unlike the other size updates, this one takes no retrospective, date, cluster or VM id,
        /// only the operation type, result and ticks.
        /// </summary>
        void UpdateProtectedVmDataSizeAfterRetention(JobOperationType operationType, BaseOperationResult operationResult,
            long lastUpdatedTicks);

        IEnumerable<StorageBillingStatistic> GetStorageBillingStatistics();
    }
}
