/*
 * Query-only view of a backup version's mapping data: the version timestamp in several string
 * forms, the source files, and per-file lookups that resolve byte offsets to BlockInfo entries.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Store.Contracts
{
    public interface IMappingDatabase
    {
        long GetFileSize(long fileId);
        DateTime GetBackupVersion();
        string GetUtcBackupVersionKvp();
        string GetLocalTimeBackupVersionKvp();
        string GetBackupVersionTimeZoneKvp();
        IEnumerable<BlockInfo> ReadAllWithLength(long fileId, long fileSize);
        BlockInfo FindBlockCoveringOffset(long fileId, long offsetInSource);
        /// <summary>
        /// Same lookup as above, with the caller supplying the file size.
        /// </summary>
        BlockInfo FindBlockCoveringOffset(long fileId, long offsetInSource, long fileSize);
        BlockInfo ReadBlockFromOffset(long fileId, long offsetInSource);
        /// <summary>
        /// throwIfNotFound defaults to true, so callers must pass false to opt out of throwing.
        /// </summary>
        BlockInfo ReadBlock(long fileId, long offsetInSource, bool throwIfNotFound = true);
        IEnumerable<SourceFile> GetSourceFiles();
        IEnumerable<BlockInfo> GetBlocksStartingFromCoveredOffsetWithLength(long fileId, long fileSize, long offsetInSource);
    }
}
