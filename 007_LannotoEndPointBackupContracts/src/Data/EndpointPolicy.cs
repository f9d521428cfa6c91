/*
 * Policy record holding backup schedule, time window, retention, bandwidth and warning options,
 * plus the directories to include; EndpointPolicyMappers copies most of it into EndpointSettings.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class EndpointPolicy
    {
        /// <summary>
        /// The constructor gives every new policy an empty directory list, so callers can add to
        /// IncludedDirectoryList without a null check.
        /// </summary>
        public EndpointPolicy() => IncludedDirectoryList = new List<PolicyIncludedDirectory>();

        public bool BackupLimitTime { get; set; }

        public bool RetentionPolicy { get; set; }

        public bool BandwidthThrottle { get; set; }

        /// <summary>
        /// WarnOverdueBackup, Name and BackupLocationId are not carried over by ToEndpointSettings.
        /// </summary>
        public bool WarnOverdueBackup { get; set; }


        public bool WarnMissingDirectory { get; set; }

        public bool WarnSkippedCompOrEnc { get; set; }

        public bool WarnSkippedSparseFiles { get; set; }

        public int RetentionPolicyValue { get; set; }

        public int BandwidthThrottleValue { get; set; }

        public BackupTypes BackupType { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string EntityId { get; set; }

        public string BackupLocationId { get; set; }

        public TimeSpan BackupSchedule { get; set; }

        public TimeSpan BackupLimitTimeEnd { get; set; }

        public TimeSpan BackupLimitTimeStart { get; set; }

        public List<PolicyIncludedDirectory> IncludedDirectoryList { get; set; }
    }
}
