/*
 * Base for components that walk the blocks of one source file and request each one, leaving the
 * block source and the request itself to subclasses. RequestBlocks drives the loop, feeds the
 * shared transit control once per block, traces progress about once a minute and stops by
 * exception when cancellation is requested.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Tubes;

namespace Lannoto.Store.Operation.Providers.Restore {
    abstract class BaseBlockRequester : IBlockRequester {
        readonly BoundedSimpleSemaphore _transitControl;
        protected readonly BlocksForTransferDatabase Db;
        protected readonly CancellationToken Cancellation;
        readonly TimeSpan _progressTraceInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Only subclasses change this count, in RequestBlockCore; RequestBlocks just returns it.
        /// </summary>
        protected long blocksRequestedCount = 0;

        public BaseBlockRequester(BoundedSimpleSemaphore transitControl, BlocksForTransferDatabase db, CancellationToken cancellation) {
            _transitControl = transitControl;
            Db = db;
            Cancellation = cancellation;
        }

        public long RequestBlocks(long fileId) {
            var nextProgressTrace = DateTime.UtcNow + _progressTraceInterval;

            foreach (var block in GetBlocks(fileId)) {
                RequestBlockCore(block);

                _transitControl.Increment(Cancellation);

                if (DateTime.UtcNow >= nextProgressTrace) {
                    Tracer.Info($"Requested {blocksRequestedCount} thus far");
                    nextProgressTrace = DateTime.UtcNow + _progressTraceInterval;
                }

                // Checked after the block is requested and counted, so a cancelled run still
                // finishes the block in hand before throwing OperationCanceledException.
                Cancellation.ThrowIfCancellationRequested();
            }

            return blocksRequestedCount;
        }

        protected abstract IEnumerable<BlockInfo> GetBlocks(long fileId);
        protected abstract void RequestBlockCore(BlockInfo block);
        public abstract void SendTermination();
    }
}
