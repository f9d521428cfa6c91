/*
 * Specializes the per-realm progress tracker for RetentionCleanupProgressStatus entries, which
 * must derive from PPFOptimizationProgressStatus.
 */
using Lannoto.Constants;
using Lannoto.Store.Contracts.Operations;

namespace Lannoto.Providers.Controllers.Common.Progress {
    internal class RetentionCleanupOperationProgressStatus : MaintenanceOperationProgressStatus<RetentionCleanupProgressStatus> {
        public RetentionCleanupOperationProgressStatus() : base() { }
    }
}
