using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Utils;
using Lannoto.Store.Databases;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Tracks when each block was first and last used across backup versions.
    /// </summary>
    public interface ILifespanManager : IReleasable
    {
        bool Initialized { get; }

        /// <summary>
        /// Time of the last failed backup version, or null when none was recorded.
        /// </summary>
        DateTime? LastFailedBackupVersionUtc { get; set; }

        /// <summary>
        /// Prepares the lifespan depending on the backup type. If the backup type is not CDP, the extra lifespan functions are not initialized
        /// </summary>
        /// <param name="previousBackupVersion">Timestamp value of the previous backup version</param>
        /// <param name="cdpBackupType">CDP intended backup type</param>
        /// <param name="cancellationToken">For aborting the operation</param>
        void SetupLifespan(DateTime? previousBackupVersion, Lannoto.Store.Contracts.CdpBackupType cdpBackupType, CancellationToken cancellationToken);

        DateTime? GetLastBackupVersionUtc(CancellationToken cancellationToken);

        /// <summary>
        /// Returns a first-used value for the block if the lifespan holds it.
        /// </summary>
        long GetFirstUsedIfExists(BlockInfo block, CancellationToken cancellationToken);

        /// <summary>
        /// Removes the blocks listed in the mapping database, optionally dropping temporary indexes
        /// after.
        /// </summary>
        void RemoveBlocksFromLifespan(MappingDatabase mappingDb, bool removeTempIndexesAfterwards, CancellationToken cancellationToken);

        void EmptyLifespan(CancellationToken cancellationToken);

        void AddBlocksToLifespan(IEnumerable<BlockInfo> blocks, CancellationToken cancellationToken);

        long GetBlockLastUsed(Lannoto.Store.Contracts.BlockBlack blackBlock, CancellationToken cancellationToken);
        void ForEachBlock(Action<BlockInfo> action);

        string GetKvpValue(string key);

        /// <summary>
        /// Records the last backup version before the lifespan is uploaded.
        /// </summary>
        void CloseLifespan(DateTime lastBackupVersion);

        void UploadLifespan(CancellationToken cancellationToken);

        string GetLifespanPath();
    }
}
