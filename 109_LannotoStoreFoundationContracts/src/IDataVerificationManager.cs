/*
 * Contract over blacklisted blocks (BlockBlack), the entities they touch and PPF scans; most
 * members accept a CancellationToken, so long uploads can be stopped.
 */
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Keeps a realm's blacklist of bad blocks: records them, heals them from good copies and
    /// tracks the entities they affect.
    /// </summary>
    public interface IDataVerificationManager
    {
        void UploadDiscoveredAffectedEntitiesAndCleanup(int ppfId, FileSite linkMasterFileSite, CancellationToken cancellationToken);

        string FetchOrCreateBlacklistDatabase(CancellationToken cancellationToken);

        /// <summary>
        /// Takes the bad blocks grouped per entity, whereas UploadNewUnlinkedBlocks takes a flat
        /// list with no entity.
        /// </summary>
        void UploadNewLinkedBlocks(IDictionary<EntityIdentifier, IList<BlockBlack>> entitiesBadBlocks, CancellationToken cancellationToken);

        void UploadNewUnlinkedBlocks(IList<BlockBlack> blackBlocks, CancellationToken cancellationToken);

        void LogBlackBlocks();

        bool TryHealBlockForRestore(BlockInfo block);

        void ProcessBlockAgainstBlacklist(BlockInfo block);

        /// <summary>
        /// The list of bad blocks that match the checksum is optional and defaults to null.
        /// </summary>
        bool HealBlacklistBlocks(BlockInfo block, IEnumerable<BlockBlack> badBlocksThatMatchChecksum = null);

        void UploadHealedBlocks(CancellationToken cancellationToken);

        IEnumerable<byte[]> GetBadBlockChecksumsThatCanBeHealed();

        void UploadRemovedAffectedEntity(EntityIdentifier entity, CancellationToken cancellationToken);

        IList<AffectedEntity> GetAffectedEntities(CancellationToken cancellationToken);

        void UploadUnlinkedBlackBlocks(EntityIdentifier entity, IEnumerable<BlockInfo> blocksToUnlink, CancellationToken cancellationToken);

        /// <summary>
        /// Takes both the lifespan path and the mapping path of the entity as strings.
        /// </summary>
        void UploadHealedAndDiscoveredAffectedBadBlocks(EntityIdentifier entity, string lifespanPath, string mappingPath, CancellationToken cancellationToken);

        void TriggerPPFFullScan(int ppfId);

        void StartUntracking();

        void StopUntracking();

        /// <summary>
        /// Takes one batch of corrupted blocks together with the backup descriptor and entity they
        /// belong to.
        /// </summary>
        void UntrackCorruptedBlockBatch(IList<BlockBlack> corruptedBlocks, BackupOperationDescriptor backupDescriptor, EntityIdentifier entity, CancellationToken cancellationToken);

        void Reset();
    }
}
