using System;

namespace Lannoto.Providers.History.ChartsV7.Helpers.DataRowClasses
{
    /// <summary>
    /// Maps a record from the tmp_lasthourly table.
    /// <para>IMPORTANT: This mapping function only works for the tmp_lasthourly table and not the 
    /// BackupFolderSize historical table anymore. The historical tables lacks the DiskSize and FreeSpace properties.</para>
    /// </summary>
    public class BackupFolderSizeRecord
    {
        /// <summary>
        /// Gets or sets the record date UTC.
        /// </summary>
        /// <value>
        /// The record date UTC.
        /// </value>
        public DateTime RecordDateUtc { get; set; }

        /// <summary>
        /// Gets or sets the backup location database identifier.
        /// </summary>
        /// <value>
        /// The backup location database identifier.
        /// </value>
        public string BackupLocationDbId { get; set; }

        /// <summary>
        /// Gets or sets the backup folder size latest.
        /// </summary>
        /// <value>
        /// The backup folder size latest.
        /// </value>
        public long BackupFolderSizeLatest { get; set; }

        /// <summary>
        /// Gets or sets the size of the backup folder old versions.
        /// </summary>
        /// <value>
        /// The size of the backup folder old versions.
        /// </value>
        public long BackupFolderSizeOldVersions { get; set; }

        /// <summary>
        /// Gets or sets size of the backup folder obsolete.
        /// </summary>
        /// <value>
        /// The size of the backup folder obsolete.
        /// </value>
        public long BackupFolderSizeObsolete { get; set; }

        /// <summary>
        /// Gets or sets the free space.
        /// </summary>
        /// <value>
        /// The free space.
        /// </value>
        public long FreeSpace { get; set; }

        /// <summary>
        /// Gets or sets the size of the disk.
        /// </summary>
        /// <value>
        /// The size of the disk.
        /// </value>
        public long DiskSize { get; set; }
    }
}
