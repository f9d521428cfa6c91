/*
 * Describes one disk's backup inputs and estimates the free space the backup needs. A first backup
 * needs the full size of its volumes, a later one needs the estimated size of its changed ranges,
 * and both add a leeway.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class DiskBackupInfo
    {
        public bool FullBackupNoIncremental;
        public long DiskSize;
        public long BackupVolumesSize;
        public string DiskMetadata;
        public DateTime PreviousVersionTimestamp;

        private long estimatedChangesSize;
        private SortedDictionary<long, long> changes;

        public SortedDictionary<long, long> Changes
        {
            get { return changes; }
            // Each assignment adds to estimatedChangesSize across assignments and counts every
            // change as at least MinRabinBlockSize. For example, changes of 100 and 3,000,000
            // bytes add 1,572,864 + 3,000,000. A null value throws.
            set
            {
                changes = value;
                foreach (var change in changes.Values)
                {
                    estimatedChangesSize += Math.Max(Constants.MinRabinBlockSize, change);
                }
            }
        }

        public SortedDictionary<long, long> IncludedRanges { get; set; }

        public bool FirstBackup => FullBackupNoIncremental;

        /// <summary>
        /// Example: a later backup with a 4 GB estimate and the default 2 GB leeway returns 6 GB.
        /// </summary>
        public long GetFreeSpaceRequired(long freeSpaceLeeway = Constants.FreeSpaceLeeway)
        {
            var spaceRequired = 0L;
            if (FirstBackup)
            {
                spaceRequired = BackupVolumesSize;
            }
            else
            {
                spaceRequired = estimatedChangesSize;
            }

            spaceRequired += freeSpaceLeeway;
            return spaceRequired;
        }
    }
}
