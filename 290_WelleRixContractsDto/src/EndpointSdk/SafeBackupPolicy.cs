/*
 * Full backup policy in serializable form. It holds the ids of the policy, customer and backup
 * location, and the policy name and backup type. It also holds the included directories with their
 * exclusions, the schedule, an optional time window, bandwidth throttling, retention and warning
 * switches.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class SafeBackupPolicy
    {
        [DataMember]
        public string BackupPolicyId { get; set; }

        [DataMember]
        public string CustomerEntityId { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string BackupLocationName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public BackupPolicyBackupType BackupType { get; set; }

        /// <summary>
        /// Forms a three-level tree: each included directory holds excluded subdirectories, and
        /// each of those holds excluded file extensions.
        /// </summary>
        [DataMember]
        public List<BackupPolicyIncludedDirectory> BackupDirectories { get; set; }

        [DataMember]
        public TimeSpan BackupSchedule { get; set; }

        /// <summary>
        /// These window bounds are TimeSpan values, while UnsafeBackupPolicy holds them as
        /// DateTime, so moving between the two means taking or adding a time of day.
        /// </summary>
        [DataMember]
        public TimeSpan LimitBackupTimeStart { get; set; }

        [DataMember]
        public TimeSpan LimitBackupTimeEnd { get; set; }

        [DataMember]
        public bool LimitBackupTimeWindow { get; set; }

        [DataMember]
        public bool ThrottleBandwidth { get; set; }

        /// <summary>
        /// A double, so fractional rates such as 0.5 Mbps fit.
        /// </summary>
        [DataMember]
        public double ThrottleBandwidthMbps { get; set; }

        [DataMember]
        public int PrimaryRetentionDays { get; set; }

        [DataMember]
        public bool PrimaryRetentionEnabled { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public bool WarnOverdueBackup { get; set; }

        [DataMember]
        public bool WarnMissingDirectory { get; set; }

        [DataMember]
        public bool WarnSkippedCompOrEnc { get; set; }

        [DataMember]
        public bool WarnSkippedSparseFiles { get; set; }
    }
}
