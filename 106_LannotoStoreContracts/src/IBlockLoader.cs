/*
 * Batch block loading: queue blocks, close the queue, then wait; the set-only OnBlockLoaded
 * callback receives loaded blocks.
 */
using System;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Store.Contracts
{
    public interface IBlockLoader
    {
        Action<BlockInfo, CancellationToken> OnBlockLoaded
        {
            set;
        }
        void AddBlockToLoad(BlockInfo block);
        void CompleteAddingBlocksToLoad();
        void WaitForLoading();
    }
}
