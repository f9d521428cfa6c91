/*
 * Deletes blocks of one PPF in batches handed to a BatchProcessor, which calls DeleteBlocks for
 * each batch under the given degree of parallelism and the session's abort context. Callers queue
 * batches with AddBlocksToDelete, call CompleteAddingBlocksToDelete, then call WaitForDeletion.
 * Release releases the processor. Per-block outcomes go out through the optional OnBlockDeleted
 * and OnBlockNotDeleted callbacks. These are read as each batch finishes, so a callback assigned
 * later misses earlier results.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks
{
    public sealed class BatchedBlockDeleter : Releasable, IBlockDeleter
    {
        private readonly IBlockManager blockManager;
        private readonly BatchProcessor<BlockShared> batchProcessor;
        private readonly IMaintenanceOperationSummary operationSummary;

        private readonly int ppfId;
        private Action<BlockShared, int, int> _onBlockDeleted;
        private Action<BlockShared> _onBlockNotDeleted;

        public BatchedBlockDeleter(IBlockManager blockManager,
            int ppfId,
            IAbortableSessionContext abortableSessionContext,
            IMaintenanceOperationSummary operationSummary,
            int degreeOfParallelism)
        {
            // A null blockManager throws NullReferenceException here rather than at first use.
            this.blockManager = blockManager ?? throw new NullReferenceException(nameof(blockManager));
            this.operationSummary = operationSummary;

            this.ppfId = ppfId;

            batchProcessor =
                new BatchProcessor<BlockShared>(degreeOfParallelism, abortableSessionContext, DeleteBlocks,
                    "BlockDeleter");
        }

        public Action<BlockShared, int, int> OnBlockDeleted
        {
            set => this._onBlockDeleted = value;
        }

        public Action<BlockShared> OnBlockNotDeleted
        {
            set => this._onBlockNotDeleted = value;
        }

        public void AddBlocksToDelete(IEnumerable<BlockShared> blockBatch)
        {
            batchProcessor.AddItems(blockBatch);
        }

        public void CompleteAddingBlocksToDelete()
        {
            batchProcessor.CompleteAddingItems();
        }

        public void WaitForDeletion()
        {
            batchProcessor.WaitForItemsToBeProcessed();
        }

        /// <summary>
        /// Only the RemoveBlocks call is timed, under the PPF's PPFRemoveBlocks metric; the
        /// callbacks run after the recording scope closes. Each result goes to exactly one
        /// callback. A success passes the block, its generation and the bytes freed, and a failure
        /// passes just the block. An unset callback is skipped.
        /// </summary>
        private void DeleteBlocks(IEnumerable<BlockShared> blocks)
        {
            RemoveBlocksResult result;
            using (operationSummary.StartRecording(ppfId, MaintenanceMetricKey.PPFRemoveBlocks))
            {
                result = blockManager.RemoveBlocks(blocks);
            }

            foreach (var deleteResult in result.Results)
            {
                if (deleteResult.Success)
                    _onBlockDeleted?.Invoke(deleteResult.Block, deleteResult.BlockGen, deleteResult.SpaceFreedBytes);
                else _onBlockNotDeleted?.Invoke(deleteResult.Block);
            }
        }

        public override void Release()
        {
            batchProcessor.Release();
        }
    }
}
