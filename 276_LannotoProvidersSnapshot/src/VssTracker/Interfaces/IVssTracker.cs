namespace Lannoto.Providers.Snapshot.VssTracker.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Providers.Snapshot.VssTracker.Data;

    /// <summary>
    /// Interface to Vss tracker driver which return all ranges or a sorted difference for a particular file.
    /// </summary>
    public interface IVssTracker : IDisposable
    {
        /// <summary>
        /// Based on 16k granularity for all snapshots as per vss spec
        /// </summary>
        IEnumerable<VssTrackerRange> FileChanges(string file);

        /// <summary>
        /// Legacy method, avoid, see VssTrackerBlockSize
        /// </summary>
        ulong[] FileChangesBitmap(string file, int granularity = 0);

        /// <summary>
        /// Uses the block size from GetSizeAndBitBlockSize, returns byte array where bit for
        /// offset n the array represents the status of volume bytes
        /// [n*GetSizeAndBitblocksize, ..., (n+1)*GetSizeAndBitblocksize]
        ///
        /// Note: This takes a reasonable amount time for a large volume (500GB, 2TB) - don't use this as interactive operation
        /// </summary>
        byte[] VolumeChangesBitmap();

        /// <summary>
        /// Compares two sets of mapping blocks from the snapshots vssFrom and vssTo for one file,
        /// and yields a range paired with a long value.
        /// </summary>
        IEnumerable<LannotoTuple<VssTrackerRange, long>> FindMismatches(
            long maxSize,
            IEnumerable<VssTrackerMappingBlock> db1,
            Guid vssFrom,
            IEnumerable<VssTrackerMappingBlock> db2,
            Guid vssTo,
            string fileSubPath);
    }
}
