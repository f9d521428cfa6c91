/*
 * Deletes blocks through an IBlockManager as soon as each batch is passed in, reports every
 * outcome to optional callbacks, and times only the removal calls. The recorder is paused right
 * after the constructor creates it. It is started around each RemoveBlock call and paused again,
 * so time spent in callbacks or by the caller is not counted. CompleteAddingBlocksToDelete only
 * blocks further batches. WaitForDeletion has nothing left to wait for and just disposes the
 * recorder.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks
{
    public sealed class SimpleBlockDeleter : IBlockDeleter
    {
        private readonly IBlockManager blockManager;
        private readonly TimeRecorder ppfRemoveBlocksRecorder;
        /// <summary>
        /// Once this is set, AddBlocksToDelete throws, and no code in this class clears it.
        /// </summary>
        private bool completedAdding;

        public SimpleBlockDeleter(IBlockManager blockManager, int ppfId, IMaintenanceOperationSummary operationSummary)
        {
            this.blockManager = blockManager ?? throw new System.NullReferenceException(nameof(blockManager));
            this.ppfRemoveBlocksRecorder = operationSummary.StartRecording(ppfId,
                MaintenanceMetricKey.PPFRemoveBlocks);
            this.ppfRemoveBlocksRecorder.Pause();
        }

        private System.Action<BlockShared, int, int> _onBlockDeleted;
        public System.Action<BlockShared, int, int> OnBlockDeleted { set { this._onBlockDeleted = value; } }

        private System.Action<BlockShared> _onBlockNotDeleted;
        public System.Action<BlockShared> OnBlockNotDeleted { set { this._onBlockNotDeleted = value; } }

        public void AddBlocksToDelete(System.Collections.Generic.IEnumerable<BlockShared> blockBatch)
        {
            if (this.completedAdding)
            {
                throw new System.InvalidOperationException("Adding to the collection is completed");
            }

            foreach (var block in blockBatch)
            {
                this.ppfRemoveBlocksRecorder.Start();
                var result = this.blockManager.RemoveBlock(block);
                this.ppfRemoveBlocksRecorder.Pause();
                this.ppfRemoveBlocksRecorder.RecordPeriodically();

                // A failed removal goes to the not-deleted callback. Either callback may be unset,
                // and then that outcome is dropped without notice.
                if (result.Success) this._onBlockDeleted?.Invoke(block, result.BlockGen, result.SpaceFreedBytes);
                else this._onBlockNotDeleted?.Invoke(block);
            }
        }

        public void CompleteAddingBlocksToDelete()
        {
            this.completedAdding = true;
        }

        public void WaitForDeletion()
        {
            this.ppfRemoveBlocksRecorder.Dispose();
        }
    }
}
