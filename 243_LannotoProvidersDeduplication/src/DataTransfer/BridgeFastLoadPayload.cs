/*
 * Queue bridge for restores. Each incoming block is remapped through the backup version mapping
 * file. Blank blocks go straight to the queue; the rest go to a leased block loader, whose
 * OnBlockLoaded callback enqueues them once loaded. A null block marks the end: the loader is told
 * no more blocks are coming, it is waited on, and only then is the queue closed, so no loaded
 * block lands after the close. Any session cancellation, and any error set here, cancels the
 * session's abort source and closes the queue with an error.
 */
using System;
using System.Linq;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer {
    internal class BridgeFastLoadPayload : BridgeQueue {
        private readonly IAbortableSessionContext abortableSession;
        private readonly IStoreRestoreSession storeRestoreSession;
        private readonly int blockLoaderCapacity;
        private ILease<IBlockLoader> blockLoaderLease;
        private IBlockLoader blockLoader;
        private CancellationTokenRegistration cancelledCallbackRegistration;

        public BridgeFastLoadPayload(
            Tube innerTube,
            IAbortableSessionContext abortableSession,
            IStoreRestoreSession storeRestoreSession,
            int blockLoaderCapacity,
            int fetchQueueSize,
            TimeSpan? getBlockTimeout)
            : base(innerTube, fetchQueueSize, getBlockTimeout) {
            this.abortableSession = abortableSession;
            this.storeRestoreSession = storeRestoreSession;
            this.blockLoaderCapacity = blockLoaderCapacity;
        }

        public override void Open() {
            base.Open();
            // The lease is kept so DisposeBlockLoader can release it. The loader and its callback
            // must be set before any PutBlockImplementation call.
            this.blockLoaderLease = this.storeRestoreSession.GetBlockLoader(this.blockLoaderCapacity);
            this.blockLoader = this.blockLoaderLease.Instance;
            // Calls BridgeQueue's PutBlockImplementation directly, not this override, so a loaded
            // block is enqueued instead of being sent to the loader again.
            this.blockLoader.OnBlockLoaded = (block, cancellation) => base.PutBlockImplementation(block);
            this.cancelledCallbackRegistration =
                this.abortableSession.AnyCancellation.Register(this.PropagateError);
        }

        protected override void CloseSelf(Deadline deadline) {
            try {
                this.blockLoader?.WaitForLoading();
            }
            catch (Exception e) {
                // Logs each exception yielded by e.All() under its index and full type name, with
                // its message as the value; index 3 gives a key starting "[03] ". The close then
                // goes on.
                Common.Tracing.Tracer.Warn("Failed WaitForLoading", e.All().Select((exc, n) => new { exc, n }).ToDictionary(t => $"[{t.n:D2}] {t.exc.GetType().FullName}", t => t.exc.Message), this);
            }
            finally {
                // Runs even when WaitForLoading failed, so the cancellation callback is detached
                // and the lease released before the queue is closed.
                this.cancelledCallbackRegistration.Dispose();
                this.DisposeBlockLoader();
            }
            base.CloseSelf(deadline);
        }

        public override void PutBlockImplementation(BlockInfo block) {
            try {
                if (block == null) {
                    this.blockLoader.CompleteAddingBlocksToLoad();
                    this.blockLoader.WaitForLoading();
                    base.PutBlockImplementation(null);
                }
                else {
                    int sourceFileId = block.SourceFileId;
                    long offsetInSource = block.OffsetInSource;
                    // The block's offset and shared block are replaced by what the mapping file
                    // holds for its source file id and original offset.
                    var backupVersionMappingFileBlock = this.storeRestoreSession.GetBackupVersionMappingFile().ReadBlock(sourceFileId, offsetInSource, true);
                    block.OffsetInSource = backupVersionMappingFileBlock.OffsetInSource;
                    block.SharedBlock = backupVersionMappingFileBlock.SharedBlock;
                    if (block.IsBlank) {
                        base.PutBlockImplementation(block);
                    }
                    else {
                        this.blockLoader.AddBlockToLoad(block);
                    }
                }
            }
            catch (Exception e) {
                // Cancels the session abort source and closes the queue with the error before
                // rethrowing it to the caller.
                this.SetError(e);
                throw;
            }
        }

        protected override bool SetError(Exception exception) {
            this.abortableSession.SessionAbortCancellationSource.Cancel();
            return base.SetError(exception);
        }

        private void DisposeBlockLoader() {
            // The field is cleared before the lease is released, so a second close finds no loader
            // to wait on.
            this.blockLoader = null;
            this.blockLoaderLease?.Dispose();
            this.blockLoaderLease = null;
        }

        private void PropagateError() {
            Common.Tracing.Tracer.Error("Setting BridgeFastLoadPayload queue state to closed with error", this);
            this.SetError(new OperationCanceledException());
        }
    }
}
