using System;
using System.Threading;

namespace Lannoto.Store.Contracts
{
    public interface IStoreStartFromScratchProvider
    {
        /// <summary>
        /// Checks that the supplied entity is not part of a Full marked as start-from-scratch,
        /// unless it is indeed a new Full.
        /// Returns nothing if this is not the case, and throws <see cref="NeedsStartFromScratchException"/>
        /// if it is.
        /// </summary>
        void CheckStartFromScratch(Guid realmId, EntityIdentifier entity);

        /// <summary>
        /// Repairs the stored data described by details and returns a count as a long. tempFolder
        /// provides scratch space for the repair.
        /// </summary>
        long Repair(
            Guid jobId,
            ResetCorruptionDetail details,
            string tempFolder,
            CancellationToken cancellationToken
        );
    }
}
