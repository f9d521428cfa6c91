namespace Lannoto.Providers.Snapshot.VssTracker.Interfaces
{
    using System.Collections.Generic;
    using Lannoto.Providers.Snapshot.VssTracker.Data;

    public interface IVssFileCbtProvider
    {
        /// <summary>
        /// Based on 16k granularity
        /// </summary>
        IEnumerable<VssTrackerRange> FileChanges(string fileRelativePath, SystemFileIdentifier prevIdentifier);
        /// <summary>
        /// Legacy method - DO NOT USE
        /// 
        /// Note: This does not work for files if mapping blocks overflow 1 uint64 so starting from 16384 * 64, which is a 1MB file to the rest
        /// of the file falls outside the range you get back.
        ///
        /// Use FileChanges method above instead, which gives you the changed Ranges
        /// even if they don't fit into a single uint64.
        /// </summary>
        ulong[] FileChangesBitmap(string fileRelativePath, SystemFileIdentifier prevIdentifier, int granularity = 0);
    }
}
