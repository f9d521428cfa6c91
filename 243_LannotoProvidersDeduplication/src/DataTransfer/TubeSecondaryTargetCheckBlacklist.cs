/*
 * Acts as a pipeline stage that asks the secondary session context whether each block is bad,
 * tries to heal it, and on a failed heal sets the shared block's lookup state to unwanted. The
 * only state it touches is that context and the block's shared data.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Stores.Contexts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    /// <summary>
    /// Checks the Blacklist for Secondary Target blocks and attempts to heal them to prevent corruption
    /// </summary>
    internal class TubeSecondaryTargetCheckBlacklist : TubeConnector
    {
        /// <summary>
        /// Provides both the bad-block test and the healing for every block this connector sees.
        /// </summary>
        private readonly SessionSecondaryContext sessionSecondaryContext;

        public TubeSecondaryTargetCheckBlacklist(Tube innerTube, SessionSecondaryContext sessionSecondaryContext)
            : base(innerTube)
        {
            this.sessionSecondaryContext = sessionSecondaryContext;
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            // Null, blank, already-encountered and already-unwanted blocks are skipped; by
            // short-circuiting, the context is consulted only for blocks passing the cheaper
            // tests.
            if
            (
                block != null
                && block.IsBlank == false
                && block.AlreadyEncountered == false
                && block.SharedBlock.DedupLookupState != Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.BlockUnwanted
                && sessionSecondaryContext.IsBadBlock(block)
            )
            {
                Tracer.Info("Healing source block", this);
                if (sessionSecondaryContext.HealBlock(block) == false)
                {
                    // Healing failed, we need to get the block from source
                    Tracer.Info("Requesting block from source", this);
                    block.SharedBlock.DedupLookupState = Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.BlockUnwanted;
                }
            }
        }
    }
}
