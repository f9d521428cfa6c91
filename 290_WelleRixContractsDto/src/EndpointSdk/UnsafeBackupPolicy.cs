/*
 * Backup policy shape without DataContract attributes. Included folders, excluded folders and
 * excluded file types are single strings here, not SafeBackupPolicy's directory trees. It also
 * carries an Azure backup location, the schedule, a DateTime time window, throttling and
 * retention.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.EndpointSdk.BackupLocations;
using System;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    public class UnsafeBackupPolicy
    {
        public BackupPolicyIdentifier BackupPolicyIdentifier { get; set; }

        public string Name { get; set; }

        public BackupPolicyBackupType BackupType { get; set; }

        public string IncludeFolders { get; set; }

        public string ExcludeFolders { get; set; }

        public string ExcludeFileTypes { get; set; }

        public AzureBackupLocation AzureBackupLocation { get; set; }

        public TimeSpan BackupSchedule { get; set; }

        public bool LimitBackupTimeWindow { get; set; }

        public DateTime LimitBackupTimeStart { get; set; }

        public DateTime LimitBackupTimeEnd { get; set; }

        public bool ThrottleBandwidth { get; set; }

        public double ThrottleBandwidthMbps { get; set; }

        public int PrimaryRetentionDays { get; set; }
    }
}
