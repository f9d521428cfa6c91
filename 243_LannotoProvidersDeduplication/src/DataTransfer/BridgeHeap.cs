/*
 * Buffers blocks in a bounded blocking heap ordered by BlockInfoComparer rather than by arrival.
 * Each block is added with a deadline taken from its ProcessingDeadline. A null block or closing
 * the stage closes the heap. SetError clears the heap and stores the error, which FetchBlock then
 * throws.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.Errors;

namespace Lannoto.Providers.Deduplication.DataTransfer {
    internal class BridgeHeap : Bridge {
        protected readonly BlockingHeap<BlockInfo> PriorityQueue;

        public BridgeHeap(
            Tube innerTube,
            int capacity,
            System.TimeSpan? getBlockTimeout = null)
            : base(innerTube, getBlockTimeout) {
            // Capacity bounds how many blocks the heap holds; the backup channel sets it to the
            // buffer degree of parallelism.
            this.PriorityQueue = new BlockingHeap<BlockInfo>(capacity, BlockInfoComparer.Instance);
        }

        public int Capacity {
            get { return this.PriorityQueue.Capacity; }
        }

        protected override void CloseSelf(Deadline deadline) {
            this.PriorityQueue.Close(null);
            base.CloseSelf(deadline);
        }

        public override void PutBlockImplementation(BlockInfo block) {
            if (block == null) {
                this.PriorityQueue.Close(null);
            }
            else {
                this.PriorityQueue.AddWithPriority(block, new Deadline(block.ProcessingDeadline.Value));
            }
        }

        protected override bool SetError(Exception exception) {
            return this.PriorityQueue.ClearAndClose(exception);
        }

        public override Exception Error {
            get { return this.PriorityQueue.Error; }
        }

        protected internal override BlockInfo FetchBlock() {
            BlockInfo block;
            // When Remove fails and the heap holds an error, that error is thrown wrapped. A
            // failure with no stored error returns block as Remove left it.
            if (!this.PriorityQueue.Remove(out block, this.GetBlockTimeout)) {
                Exception error = this.PriorityQueue.Error;
                if (error != null) {
                    throw TubeException.Wrap(error);
                }
            }
            return block;
        }
    }
}
