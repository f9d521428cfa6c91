/*
 * Holds one row of the BackupFolderSize statistics table for a backup location;
 * Map.MapBackupFolderSizeRecord fills every property, and Map.MapBackupFolderSizeValues takes the
 * same seven values.
 */
using System;

namespace Lannoto.Providers.History.Charts.Helpers.DataRowClasses
{
    public class BackupFolderSizeRecord
    {
        #region public instance properties (7)

        public string BackupLocationDbId { get; set; }

        public long BackupFolderSizeLatest { get; set; }

        public long BackupFolderSizeOldVersions { get; set; }

        public long BackupFolderSizeObsolete { get; set; }

        public long DiskSize { get; set; }

        public long FreeSpace { get; set; }

        public DateTime RecordDateUtc { get; set; }

        #endregion public instance properties
    }
}
