/*
 * Runs a maintenance pass over a realm's PPFs. Each PPF not listed as frozen in the options is
 * restricted through the operation service, then opened, optimized and truncated by the block
 * manager, then released. Timings and per-PPF space figures go into a maintenance summary. The
 * summary's overall operation timer starts in the constructor and is disposed when the pass ends
 * or the object is disposed.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Ground.Providers.Retention.Statistics;
using Lannoto.Store.Services.Contracts;
using System;
using System.Linq;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Ground.Providers
{
    /// <summary>
    /// This class is used by the maintenance process to optimize the fragmentation of PPFs.
    /// </summary>
    internal class RealmPPFOptimizer : IRealmPPFOptimizer, IDisposable
    {
        private readonly IBlockManager _blockManager;
        private readonly IRealmInfoProvider _realmInfoProvider;
        private readonly IOperationService _operationService;
        private readonly SessionContext _sessionContext;
        private readonly RealmSessionOperationDescriptor _sessionDescriptor;
        private readonly IMaintenanceOperationSummary _operationSummary;
        private readonly TimeRecorder _operationTimeRecorder;
        private readonly IPPFOptions _PPFOptions;

        /// <summary>
        /// Every read calls Record on the overall operation timer before returning the summary, so
        /// reading this property acts on the timer.
        /// </summary>
        public IMaintenanceOperationSummary OperationSummary
        {
            get
            {
                _operationTimeRecorder.Record();
                return _operationSummary;
            }
        }

        public RealmPPFOptimizer(IBlockManager blockManager, IRealmInfoProvider realmInfoProvider, IOperationService operationService, SessionContext sessionContext, RealmSessionOperationDescriptor sessionDescriptor, IPPFOptions ppfOptions)
        {
            _blockManager = blockManager;
            _realmInfoProvider = realmInfoProvider;
            _operationService = operationService;
            _sessionContext = sessionContext;
            _sessionDescriptor = sessionDescriptor;
            _operationSummary = new MaintenanceOperationSummary(_sessionDescriptor.RealmId);
            // The Operation metric therefore counts from construction, not from the start of
            // OptimizePPFs.
            _operationTimeRecorder = _operationSummary.StartRecording(MaintenanceMetricKey.Operation);
            _PPFOptions = ppfOptions;
        }

        public void OptimizePPFs()
        {
            Tracer.Info("Optimizing PPFs", this, "OptimizePPFs");
            var frozenPPFs = _PPFOptions.GetFrozenPPFs(_sessionDescriptor.RealmId);
            Tracer.Info($"{frozenPPFs.Count()} Frozen PPFs found", frozenPPFs, this, "OptimizePPFs");
            // Except removes the frozen IDs and also collapses any duplicate PPF IDs in the
            // listing.
            foreach (var ppf in _realmInfoProvider.ListPPFs().Except(frozenPPFs))
            {
                // Cancellation is checked once per PPF before it is restricted, so a PPF already
                // being optimized is finished first.
                var cancellation = _sessionContext.UserAbortCancellation;
                cancellation.ThrowIfCancellationRequested();

                try
                {
                    // Retries with no delay or limit until the restriction succeeds; only an
                    // exception from the call ends the loop otherwise.
                    while (!_operationService.TryToRestrictPPF(ppf))
                    {
                        Tracer.Info($"Will retry restricting the PPF {ppf} again", this, "OptimizePPFs");
                    }

                    using (_operationSummary.StartRecording(ppf, MaintenanceMetricKey.PPFOptimization))
                    {
                        OptimizePPF(ppf);
                    }
                }
                finally
                {
                    // Runs for each PPF whether or not an exception escapes the try, so the
                    // restriction is always released before moving on or failing.
                    _operationService.UnrestrictPPF();
                }
            }
            // Stops the overall timer on normal completion; Dispose also disposes it, so it can be
            // disposed twice.
            _operationTimeRecorder.Dispose();
            Tracer.Info("Finished optimizing PPFs", this, "OptimizePPFs");
        }

        /// <summary>
        /// Any failure is logged as a warning and swallowed, so one bad PPF does not stop the pass;
        /// after a failure its metrics are not updated and close-and-truncate is skipped.
        /// </summary>
        private void OptimizePPF(int ppfId)
        {
            IDisposable optimizationContextHandle = null;
            try
            {
                _blockManager.OpenPPF(ppfId);
                // The handle is held in a local so the finally block can dispose it even when a
                // later step throws; it stays null if OpenPPF fails.
                optimizationContextHandle = _blockManager.CreateOptimizationContext();
                _blockManager.OptimizePPF(ppfId, false);
                var ppfInfo = _blockManager.GetPPFInfo(ppfId);
                _operationSummary.UpdatePPFMetrics(ppfId, stats =>
                {
                    // Quantities this pass does not compute (internal freeing and block deletions)
                    // are set to -1 rather than to a measured value.
                    stats[LongQuantityKey.SpaceFreedInternally] = -1;
                    // For example, SizeOnDisk 500 with EffectiveSize 320 records 180 freed on
                    // disk.
                    stats[LongQuantityKey.SpaceFreedOnDisk] = ppfInfo.SizeOnDisk - ppfInfo.EffectiveSize;
                    stats[LongQuantityKey.TotalSpaceOnDisk] = ppfInfo.EffectiveSize;
                    stats[LongQuantityKey.TotalFreeSpace] = ppfInfo.FreeSpace;
                    stats[LongQuantityKey.Gen1BlocksDeleted] = -1;
                    stats[LongQuantityKey.Gen2BlocksDeleted] = -1;
                    stats[LongQuantityKey.TotalNumBlocks] = ppfInfo.NumBlocks;
                });
                // The PPF info and metrics are read before this close-and-truncate step.
                _blockManager.CloseAndTruncatePPF(ppfId);
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Error while optimizing PPF {ppfId}", ex, this, "OptimizePPF");
            }
            finally
            {
                optimizationContextHandle?.Dispose();
                optimizationContextHandle = null;
            }
        }

        public void Dispose()
        {
            _operationTimeRecorder.Dispose();
        }
    }
}
