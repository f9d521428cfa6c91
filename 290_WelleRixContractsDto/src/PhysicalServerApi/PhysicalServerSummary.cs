/*
 * Summarizes a physical server's backup and offsite copy status: run times, results, job ids,
 * sizes, durations, warning flags, and license and location flags. The backup members and the
 * offsite copy members largely mirror each other, each with last, last attempted, scheduled and
 * next groups. Every member is a settable DataMember with no logic. No DataMember sets a Name, so
 * each property name is also its wire name, and renaming one breaks readers that still use the old
 * name.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerSummary
    {
        #region Properties

        [DataMember]
        public string LastBackupJobId { get; set; }

        [DataMember]
        public OperationResult LastBackupResult { get; set; }

        /// <summary>
        /// Each moment comes as three members: a nullable DateTime, a string ending in Tz and a
        /// nullable int ending in Offset. The pattern repeats for every backup and offsite copy
        /// time, so add, rename or remove the three together. A DateTime missing on read
        /// deserializes as null.
        /// </summary>
        [DataMember]
        public DateTime? LastBackupTime { get; set; }

        [DataMember]
        public string LastBackupTimeTz { get; set; }

        [DataMember]
        public int? LastBackupTimeOffset { get; set; }

        [DataMember]
        public DateTime? NextBackupTime { get; set; }

        [DataMember]
        public string NextBackupTimeTz { get; set; }

        [DataMember]
        public int? NextBackupTimeOffset { get; set; }

        /// <summary>
        /// Size and duration members are non-nullable longs, so an unset one reads as 0 and cannot
        /// be told apart from a real zero; this class fixes no unit for them.
        /// </summary>
        [DataMember]
        public long TotalBackupSize { get; set; }

        [DataMember]
        public long LastBackupOriginalTransferSize { get; set; }

        [DataMember]
        public long LastBackupProcessedTransferSize { get; set; }

        [DataMember]
        public long LastBackupDuration { get; set; }

        [DataMember]
        public long LastBackupTotalSourceSize { get; set; }

        [DataMember]
        public long LastBackupTotalLatestSize { get; set; }

        /// <summary>
        /// The LastAttemptedBackup group is kept apart from the LastBackup group, and nothing here
        /// keeps the two consistent.
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedBackupTime { get; set; }

        [DataMember]
        public string LastAttemptedBackupTimeTz { get; set; }

        [DataMember]
        public int? LastAttemptedBackupTimeOffset { get; set; }

        [DataMember]
        public long LastAttemptedBackupOriginalTransferSize { get; set; }

        [DataMember]
        public long LastAttemptedBackupProcessedTransferSize { get; set; }

        [DataMember]
        public long LastAttemptedBackupDuration { get; set; }

        [DataMember]
        public long LastAttemptedBackupTotalSourceSize { get; set; }

        [DataMember]
        public long LastAttemptedBackupTotalLatestSize { get; set; }

        /// <summary>
        /// Configured has no offsite copy counterpart and is a standalone flag.
        /// </summary>
        [DataMember]
        public bool Configured { get; set; }

        [DataMember]
        public bool LastBackupHasWarnings { get; set; }

        [DataMember]
        public DateTime? LastBackupScheduleTime { get; set; }

        [DataMember]
        public string LastBackupScheduleTimeTz { get; set; }

        [DataMember]
        public int? LastBackupScheduleTimeOffset { get; set; }

        [DataMember]
        public bool HasBackupLocation { get; set; }

        [DataMember]
        public bool SubscriptionLicenseValid { get; set; }

        /// <summary>
        /// LicenseKeyId and SignedLicenseKey are plain strings here. Nothing in this class checks
        /// the signature or links them to SubscriptionLicenseValid, which is set on its own.
        /// </summary>
        [DataMember]
        public string LicenseKeyId { get; set; }

        [DataMember]
        public string SignedLicenseKey { get; set; }

        [DataMember]
        public bool HasOffsiteLocation { get; set; }

        [DataMember]
        public bool LastOffsiteCopyHasWarnings { get; set; }

        [DataMember]
        public string LastOffsiteCopyJobId { get; set; }

        [DataMember]
        public OperationResult LastOffsiteCopyResult { get; set; }

        [DataMember]
        public DateTime? LastOffsiteCopyTime { get; set; }

        [DataMember]
        public string LastOffsiteCopyTimeTz { get; set; }

        [DataMember]
        public int? LastOffsiteCopyTimeOffset { get; set; }

        [DataMember]
        public DateTime? LastAttemptedOffsiteCopyTime { get; set; }

        [DataMember]
        public string LastAttemptedOffsiteCopyTimeTz { get; set; }

        [DataMember]
        public int? LastAttemptedOffsiteCopyTimeOffset { get; set; }

        [DataMember]
        public DateTime? LastOffsiteCopyScheduleTime { get; set; }

        [DataMember]
        public string LastOffsiteCopyScheduleTimeTz { get; set; }

        [DataMember]
        public int? LastOffsiteCopyScheduleTimeOffset { get; set; }

        [DataMember]
        public DateTime? NextOffsiteCopyTime { get; set; }

        [DataMember]
        public string NextOffsiteCopyTimeTz { get; set; }

        [DataMember]
        public int? NextOffsiteCopyTimeOffset { get; set; }

        [DataMember]
        public long TotalOffsiteCopySize { get; set; }

        [DataMember]
        public long LastOffsiteCopyOriginalTransferSize { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyOriginalTransferSize { get; set; }

        [DataMember]
        public long LastOffsiteCopyProcessedTransferSize { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyProcessedTransferSize { get; set; }

        [DataMember]
        public long LastOffsiteCopyDuration { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyDuration { get; set; }

        /// <summary>
        /// Offsite source sizes are named TotalVmSourceSize, while the backup sizes use
        /// TotalSourceSize. Keep both names as they are, since they are the wire names.
        /// </summary>
        [DataMember]
        public long LastOffsiteCopyTotalVmSourceSize { get; set; }

        [DataMember]
        public long LastOffsiteCopyTotalLatestSize { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyTotalVmSourceSize { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyTotalLatestSize { get; set; }

        #endregion
    }
}
