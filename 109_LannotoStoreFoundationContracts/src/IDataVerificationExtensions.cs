/*
 * Wraps one newly linked block into the per-entity dictionary of lists that
 * IDataVerificationManager.UploadNewLinkedBlocks takes, so a single block can be uploaded in one
 * call.
 */
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;

namespace Lannoto.Store.Foundation.Contracts
{
    public static class IDataVerificationExtensions
    {
        public static void UploadNewLinkedBlocks(
            this IDataVerificationManager dataVerificationManager, 
            EntityIdentifier entity,
            BlockInfo block, 
            CancellationToken cancellationToken)
        {
            // The cast throws InvalidCastException if the shared block's location is not a
            // PPFBlockLocation.
            var location = (PPFBlockLocation)block.SharedBlock.Location;
            // The single BlockBlack takes the PPF id and address from the location and the
            // checksum from the shared block.
            List<BlockBlack> newBlacks = new List<BlockBlack>()
            {
                new BlockBlack(location.PPFId, location.Address, block.SharedBlock.PlaintextChecksum)
            };

            var failedNewLinkedBlocksByEntity = new
                Dictionary<EntityIdentifier, IList<BlockBlack>>
                {
                    {entity, newBlacks}
                };
            // Binds to the interface method that takes the dictionary rather than to this
            // extension, because instance methods take precedence.
            dataVerificationManager.UploadNewLinkedBlocks(failedNewLinkedBlocksByEntity, cancellationToken);
        }
    }
}
