using System;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Deletes blocks in the background: add batches, then complete adding, then wait.
    /// </summary>
    public interface IBlockDeleter
    {
        /// <summary>
        ///     Event triggered after a block is successfully deleted.
        ///     Blocks that are not successfully deleded will never trigger the event, even if DeletionFailureAction is Report
        /// </summary>
        Action<BlockShared,int,int> OnBlockDeleted { set; }

        /// <summary>
        ///     Event triggered when the deleter comes across a failure deleting a blockInfo
        ///     Run it after WaitForDeletion has ended to assure all pending blocks have been deleted or marked as failed
        /// </summary>
        Action<BlockShared> OnBlockNotDeleted { set; }

        /// <summary>
        ///     Adds a batch of blocks to be deleted.
        ///     Can be called multiple times before deletion until CompleteAddingBlocksToDelete
        ///     is called
        /// </summary>
        /// <param name="blockBatch">The blocks to be deleted.</param>
        void AddBlocksToDelete(IEnumerable<BlockShared> blockBatch);

        /// <summary>
        ///     Allow the deleter to assume no more blocks will be added.
        /// </summary>
        void CompleteAddingBlocksToDelete();

        /// <summary>
        ///     Waits until all blocks have been deleted.
        /// </summary>
        void WaitForDeletion();
    }
}
