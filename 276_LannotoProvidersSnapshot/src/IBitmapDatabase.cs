namespace Lannoto.Providers.Snapshot
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
    using Lannoto.Contracts.Data.VSS;

    /// <summary>
    /// Each AddOrIgnore method returns false when the entry already exists, so inserts can be
    /// repeated.
    /// </summary>
    public interface IBitmapDatabase : IDedupDatabase
    {
        #region Blocks

        /// <summary>
        /// Store snapshot set (creationtime and snapshot set guid)
        /// </summary>
        /// <returns>true if added, false if already existed</returns>
        bool AddOrIgnoreSetSnapshot(SetSnapshotDetail snapshotDetail);

        /// <summary>
        /// Store volume details
        /// </summary>
        bool AddOrIgnoreVolume(VolumeDetail volumeDetail);

        /// <summary>
        /// Store volume snapshot details (the snapshot guid that is tied to a snapshot of a particular volume)
        /// </summary>
        bool AddOrIgnoreVolumeSnapshot(VolumeSnapshotDetail volumeSnapshotDetail);
        
        VolumeSnapshotDetail GetVolumeSnapshot(string systemId);
        
        /// <summary>
        /// Returns the primary key and system id of each volume snapshot older than the given time.
        /// </summary>
        IEnumerable<KeyValuePair<long, string>> GetVolumeSnapshots(DateTime olderThan);

        /// <summary>
        /// Set snapshots left unreferenced after this can be removed with DeleteOrphanSetSnapshots.
        /// </summary>
        void DeleteVolumeSnapshotDetails(long volumeSnapshotPkId);

        /// <summary>
        /// Removes entries from SetSnapshot table that are not referenced by any VolumeSnapshot entries
        /// </summary>
        int DeleteOrphanSetSnapshots();

        #endregion
    }
}
