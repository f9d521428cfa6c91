using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    ///  Interface that handles a final consolidation of entity blocks for stale entities
    /// </summary>
    public interface IStoreStaleEntityInlineRetention
    {
        /// <summary>
        /// Perform setup needed for the stale entity inline retention.
        /// </summary>
        void SetupStaleEntityInlineRetentionSession();

        /// <summary>
        /// Clear stale entity's backup history and perform backup consolidation
        /// </summary>
        /// <param name="keepVersionList">List of backup versions we want to keep</param>
        /// <param name="lastSuccessfulBackupVersion">Last successful backup version for the entity</param>
        void PerformInlineRetentionOnEntity(IList<DateTime> keepVersionList, DateTime lastSuccessfulBackupVersion);

        /// <summary>
        /// Perform session teardown
        /// </summary>
        /// <param name="operationStatus">Status of the opration done</param>
        void StopStaleEntityInlineRetentionSession(GroundLayerOperationStatus operationStatus);
    }
}
