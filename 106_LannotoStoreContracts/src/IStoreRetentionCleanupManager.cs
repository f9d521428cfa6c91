/*
 * Retention cleanup contract that returns a result, with separate file cleanup and a maintenance
 * operation summary.
 */
using Lannoto.Store.Contracts.Operations.Maintenance;

namespace Lannoto.Store.Contracts
{
    public interface IStoreRetentionCleanupManager
    {
        RetentionCleanupOperationResult PerformRetentionCleanup();
        void CleanupFiles();
        IMaintenanceOperationSummary OperationSummary { get; }
    }
}
