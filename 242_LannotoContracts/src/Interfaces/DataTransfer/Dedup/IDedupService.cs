/*
 * Extends the basic service with block lookup and tracking, realm rebuild control and hash
 * database memory limits. TrackBlock's rebuildMode flag, RebuildCompleted and WaitForRebuild make
 * up the rebuild path.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    public interface IDedupService : IDedupServiceBasic
    {
        void LookupBlock(BlockDedup block);

        void TrackBlock(BlockDedup block, bool rebuildMode = false);

        void RebuildCompleted();

        RebuildState CheckRealmRebuildStatus(bool canPerformRebuild = true);

        void WaitForRebuild(TimeSpan? timeout = null);

        void UnloadHashDb();
        void SetMaximumMemory(long maximumMemory);

        /// <summary>
        /// Checksums, raw ids and offsets are passed as three separate lists.
        /// </summary>
        void UntrackBlocksExact(List<byte[]> checksum, List<ushort> rawId, List<long> rawOffset);
    }
}
