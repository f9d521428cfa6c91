/*
 * Describes a retention policy: days to keep, GFS archiving with weekly, monthly and yearly
 * counts, role flags, and the backup location it applies to. Unlike the other classes here, it has
 * no DataContract attributes.
 */
using Lannoto.Vmb.SharedContracts.Data.Cdp;


namespace Lannoto.Contracts.Data.Config
{
    public class RetentionPolicy
    {
        public string Id { get; set; }
        
        public int RetentionDays { get; set; }

        public GfsArchivalPolicy GfsArchivalPolicy { get; set; }

        public bool IsPrimary { get; set; }
        
        public bool CanDelete { get; set; }
        
        public bool IsDefault { get; set; }
        
        public bool IsImmutable { get; set; }

        /// <summary>
        /// Retention for GFS weekly.
        /// </summary>
        public int GfsArchiveWeekly { get; set; }

        /// <summary>
        /// Retention for GFS monthly.
        /// </summary>
        public int GfsArchiveMonthly { get; set; }

        /// <summary>
        /// Retention for GFS yearly.
        /// </summary>
        public int GfsArchiveYearly { get; set; }

        /// <summary>
        /// Links to the location by its key, its pool and its volume name. BackupLocationType says
        /// which sub-location kind these refer to.
        /// </summary>
        public string BackupLocationIdFk { get; set; }

        public string BackupLocationPoolId { get; set; }

        public string BackupLocationVolumeName { get; set; }

        public Lannoto.Contracts.Data.OffsiteBackupLocation.SubBackupLocationType BackupLocationType { get; set; }
    }
}
