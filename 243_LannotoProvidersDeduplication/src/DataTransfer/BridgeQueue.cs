/*
 * First-in, first-out counterpart of the heap bridge. PutBlockImplementation enqueues with each
 * block's processing deadline, and a null block closes the queue. SetError clears and closes it
 * with the error. FetchBlock waits up to GetBlockTimeout and rethrows a stored error wrapped in
 * TubeException.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Providers.Deduplication.Errors;

namespace Lannoto.Providers.Deduplication.DataTransfer {
    internal class BridgeQueue : Bridge {
        /// <summary>
        /// Bounded by queueSize; BridgeReadAhead also closes it directly from its worker thread and
        /// CloseSelf.
        /// </summary>
        protected readonly BlockingQueueV2<BlockInfo> Queue;

        public BridgeQueue(Tube innerTube, int queueSize, TimeSpan? getBlockTimeout)
            : base(innerTube, getBlockTimeout) {
            this.Queue = new BlockingQueueV2<BlockInfo>(queueSize);
        }

        protected override void CloseSelf(Deadline deadline) {
            this.Queue.Close(null);
            base.CloseSelf(deadline);
        }

        public override void PutBlockImplementation(BlockInfo block) {
            if (block == null) {
                this.Queue.Close(null);
            }
            else {
                this.Queue.Enqueue(block, new Deadline(block.ProcessingDeadline.Value));
            }
        }

        protected override bool SetError(Exception exception) {
            return Queue.ClearAndClose(exception);
        }

        public override Exception Error {
            get { return Queue.Error; }
        }

        protected internal override BlockInfo FetchBlock() {
            BlockInfo block;
            if (!this.Queue.Dequeue(out block, this.GetBlockTimeout)) {
                Exception error = this.Queue.Error;
                if (error != null) {
                    throw TubeException.Wrap(error);
                }
            }
            return block;
        }

        public override bool AllowsConcurrency {
            // Declares this stage usable from several threads at once.
            get { return true; }
        }
    }
}
