using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Store.Foundation.Contracts
{
    public static class LinkSoloManagerExtensions
    {
        /// <summary>
        /// Unlinks the blocks one after another; the parallelism values size the caller's batches
        /// and are not used to unlink in parallel, since a link solo manager is not thread safe.
        /// </summary>
        public static void UnlinkBlocks(this ILinkSoloManager linkSoloManager, IEnumerable<BlockInfo> blocks,
            int bufferDegreeOfParallelism, int degreeOfParallelism, CancellationToken cancellationToken)
        {
            foreach (var block in blocks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                linkSoloManager.UnlinkBlock(block, cancellationToken);
            }
        }
    }
}
