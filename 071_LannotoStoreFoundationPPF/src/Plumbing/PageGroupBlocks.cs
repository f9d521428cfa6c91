/*
 * Binds a page group to a stored block so that reading starts where the block points. The
 * shared-block group checks that the block's location belongs to this store's PPF and starts at
 * the address's page. The info-block variant builds on the info block's shared part, later
 * deserializes the loaded payload into the info block, and renders it instead.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Foundation.Providers.Common.Blocks;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal sealed class PageGroupBlockInfo : PageGroupBlockShared
    {
        public readonly BlockInfo InfoBlock;

        public PageGroupBlockInfo(IReloadablePageIO pageIO, BlockInfo infoBlock, IMemAllocator<byte> memAllocator)
            : base(pageIO, infoBlock?.SharedBlock, memAllocator)
        {
            InfoBlock = infoBlock ?? throw new ArgumentNullException(nameof(infoBlock));
            blockToRender = infoBlock;
        }

        public void PopulateBlockFromLoadedPages()
        {
            BlockSerializer.Deserialize(LoadedPayload(), InfoBlock);
        }
    }

    internal class PageGroupBlockShared : PageGroup
    {
        public readonly BlockShared SharedBlock;

        protected object blockToRender;

        public PageGroupBlockShared(IReloadablePageIO pageIO, BlockShared sharedBlock, IMemAllocator<byte> memAllocator)
            : base(pageIO, memAllocator)
        {
            SharedBlock = sharedBlock ?? throw new ArgumentNullException(nameof(sharedBlock));
            blockToRender = sharedBlock;

            if (BlockLocation.PPFId != PpfId)
            {
                throw new InvalidOperationException($"Block has PPF {BlockLocation.PPFId} instead of {PpfId}");
            }

            // The setter also sets NextPageNumber, so the next load reads the block's first page.
            FirstPageNumber = BlockAddress.PPFPage;
        }

        public PPFBlockLocation BlockLocation => (PPFBlockLocation)SharedBlock.Location;

        public PageBlockAddress BlockAddress => (PageBlockAddress)BlockLocation.Address;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // The props key is the runtime type name of the block.
            props[blockToRender.GetType().Name] = blockToRender;
        }
    }
}
