/*
 * Specializes the per-realm progress tracker for PPFOptimizationProgressStatus entries and adds
 * only a parameterless constructor.
 */
using Lannoto.Constants;
using Lannoto.Store.Contracts.Operations;

namespace Lannoto.Providers.Controllers.Common.Progress {
    internal class BackupLocationOptimizationProgressStatus : MaintenanceOperationProgressStatus<PPFOptimizationProgressStatus> {
        public BackupLocationOptimizationProgressStatus() : base() { }
    }
}
