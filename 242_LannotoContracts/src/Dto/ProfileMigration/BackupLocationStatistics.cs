#region using

using Lannoto.Vmb.SharedContracts.Data.Config;

#endregion

namespace Lannoto.Contracts.Dto.ProfileMigration
{
    /// <summary>
    /// Storage usage figures for one backup location, as carried when moving settings between
    /// installs. All sizes are bytes.
    /// </summary>
    public class BackupLocationStatistics
    {
        #region Members
        public string PoolId { get; set; }
        public string LocationId { get; set; }
        /// <summary>
        /// The name of the location
        /// </summary>
        public string LocationName { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// In Bytes
        /// </summary>
        public long LocationSize { get; set; }
        /// <summary>
        /// In Bytes
        /// </summary>
        public long FreeSpace { get; set; }
        /// <summary>
        /// Backup (V10 and up) Data in Bytes
        /// </summary>
        public long BackupData { get; set; }
        /// <summary>
        /// Backup Data (V9) in Bytes
        /// </summary>
        public long BackupDataV9 { get; set; }
        /// <summary>
        /// System size in bytes.(Location size - (Free space + (Backup (V10 and up) + Backup Data (V9))
        /// </summary>
        public long SystemSize => LocationSize - (FreeSpace + BackupData + BackupDataV9);
        /// <summary>
        /// SystemSize is whatever space is neither free nor backup data, e.g. 1000 size - (300 free
        /// + 500 + 100 backup) = 100. It goes negative if the parts exceed LocationSize, and
        /// nothing here checks that.
        /// </summary>
        public bool IsPrimary { get; set; }
        public bool IsDriveLocation { get; set; }
        public bool IsCMCManaged { get; set; }
        public LocationType LocationType { get; set; }
        public bool IsDefault { get; set; }
        public bool ShowStorageStatistics { get; set; }
        #endregion
    }
}
