/*
 * Loads blocks on the caller's thread. Each added block is populated by the block manager right
 * away, then the optional callback runs, so WaitForLoading has nothing left to wait for. Blocks
 * can no longer be added after CompleteAddingBlocksToLoad.
 */
using System;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks
{
    public sealed class SimpleBlockLoader : IBlockLoader
    {
        private readonly IBlockManager blockManager;
        private readonly CancellationToken cancellation;
        private bool completedAdding;
        
        public SimpleBlockLoader(IBlockManager blockManager, CancellationToken cancellation)
        {
            this.blockManager = blockManager ?? throw new NullReferenceException("blockManager");
            this.cancellation = cancellation;
        }

        private Action<BlockInfo, CancellationToken> _onBlockLoaded;
        public Action<BlockInfo, CancellationToken> OnBlockLoaded { set => _onBlockLoaded = value; }

        /// <summary>
        /// Throws after CompleteAddingBlocksToLoad. Otherwise the block is populated before the
        /// callback sees it, and the same cancellation token goes to both.
        /// </summary>
        public void AddBlockToLoad(BlockInfo block)
        {
            if (completedAdding)
                throw new InvalidOperationException("Adding to the collection is completed");

            blockManager.PopulateBlock(block, cancellation);
            _onBlockLoaded?.Invoke(block, cancellation);
        }

        public void CompleteAddingBlocksToLoad()
        {
            completedAdding = true;
        }

        public void WaitForLoading() // do nothing
        {
        }
    }
}
