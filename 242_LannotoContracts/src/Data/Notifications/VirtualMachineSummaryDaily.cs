/*
 * Data contract summarizing one virtual machine's host and its latest backup, offsite copy and
 * replication state for a daily notification. HasAFailedJob flags any failure. NotificationSorting
 * turns the same fields into a rank from 1 to 6 that puts failures first, then warnings, then
 * stale attempts, then everything else.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.Notifications
{
    [DataContract]
    public class VirtualMachineSummaryDaily
    {
        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public BaseResult LastBackupResult { get; set; }

        [DataMember]
        public bool LastBackupHasWarnings { get; set; }

        [DataMember]
        public DateTime? NextBackupPromise { get; set; }

        [DataMember]
        public DateTime? NextOffsiteCopyPromise { get; set; }

        [DataMember]
        public DateTime? LastAttemptedBackupTime { get; set; }

        [DataMember]
        public BaseResult LastOffsiteCopyResult { get; set; }

        [DataMember]
        public bool LastOffsiteHasWarnings { get; set; }

        [DataMember]
        public DateTime? LastOffsiteCopyTime { get; set; }

        [DataMember]
        public DateTime? LastAttemptedOffsiteCopyTime { get; set; }

        [DataMember]
        public DateTime? LastReplicationTime { get; set; }

        [DataMember]
        public DateTime? LastSuccessfulReplicationTime { get; set; }

        [DataMember]
        public bool ImmutableExpired { get; set; }

        [DataMember]
        public ReplicationSummaryStatus LastReplicationResult { get; set; }

        [DataMember]
        public int CdpFrequencyMinutes { get; set; }

        [DataMember]
        public int ImmutableRetentionDays { get; set; }

        [DataMember]
        public string BucketName { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so DataContractSerializer leaves it out; it is computed
        /// from the three result fields on each read. A replication result of VmAttached counts as
        /// a failure just like Error.
        /// </summary>
        public bool HasAFailedJob
        {
            get
            {
                return LastReplicationResult == ReplicationSummaryStatus.Error
                       || LastReplicationResult == ReplicationSummaryStatus.VmAttached
                       || LastBackupResult == BaseResult.Failed
                       || LastOffsiteCopyResult == BaseResult.Failed;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a VM with a failure never reaches the
        /// warning ranks. For example, a Failed backup with replication and offsite copy not
        /// failing skips rank 1 and returns 2.
        /// </summary>
        public Int32 NotificationSorting(DateTime oldBackup)
        {
            if ((LastReplicationResult == ReplicationSummaryStatus.Error || LastReplicationResult == ReplicationSummaryStatus.VmAttached)
                && LastBackupResult == BaseResult.Failed
                && LastOffsiteCopyResult == BaseResult.Failed)
            {
                return 1;
            }

            // This is the same condition HasAFailedJob uses; since rank 1 was checked first, rank
            // 2 means some but not all three jobs failed.
            if (LastReplicationResult == ReplicationSummaryStatus.Error
                || LastReplicationResult == ReplicationSummaryStatus.VmAttached
                || LastBackupResult == BaseResult.Failed
                || LastOffsiteCopyResult == BaseResult.Failed)
            {
                return 2;
            }

            if (LastBackupHasWarnings && LastOffsiteHasWarnings)
            {
                return 3;
            }

            if (LastBackupHasWarnings || LastOffsiteHasWarnings)
            {
                return 4;
            }

            // oldBackup is the cutoff. Comparisons on the nullable times are false when a time is
            // null, so rank 5 needs both attempt times present and earlier than the cutoff.
            if (LastAttemptedBackupTime < oldBackup && LastAttemptedOffsiteCopyTime < oldBackup)
            {
                return 5;
            }

            return 6;
        }
    }
}
