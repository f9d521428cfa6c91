/*
 * Records one job operation as the agent reports it: the job and sub-operation that ran, where
 * data moved from and to, the outcome, byte and file counts, and timing. The source and
 * destination sides each have a backup location type, host id, type and label, and VM id and name.
 * Each point in time is split into a nullable DateTime, a time-zone string and a nullable offset,
 * and the three describe the same instant together.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.OperationHistory
{
    [DataContract]
    public class AgentOperationHistory
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string JobId { get; set; }
        [DataMember]
        public JobOperationType JobOperationType { get; set; }
        [DataMember]
        public JobSubOperationType JobSubOperationType { get; set; }
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public BackupLocationType SourceBackupLocationType { get; set; }

        [DataMember]
        public BackupLocationType DestinationBackupLocationType { get; set; }

        [DataMember]
        public string SourceHostId { get; set; }

        [DataMember]
        public HostType SourceHostType { get; set; }

        [DataMember]
        public string SourceHostLabel { get; set; }

        [DataMember]
        public HostType DestinationHostType { get; set; }

        [DataMember]
        public string DestinationHostId { get; set; }

        [DataMember]
        public string DestinationHostLabel { get; set; }

        [DataMember]
        public string SourceVmSystemId { get; set; }

        [DataMember]
        public string SourceVmName { get; set; }

        [DataMember]
        public string DestinationVmSystemId { get; set; }

        [DataMember]
        public string DestinationVmName { get; set; }

        /// <summary>
        /// VersionTime, VersionTimeTz and VersionTimeOffset form one triple. The same pattern
        /// repeats for start, end and the three next-scheduled times, and a null DateTime means no
        /// time was sent.
        /// </summary>
        [DataMember]
        public DateTime? VersionTime { get; set; }

        [DataMember]
        public string VersionTimeTz { get; set; }

        [DataMember]
        public int? VersionTimeOffset { get; set; }

        [DataMember]
        public OperationResult OperationResult { get; set; }

        [DataMember]
        public SnapshotResult SnapshotResult { get; set; }

        /// <summary>
        /// The size and count fields are 64-bit, so totals above 2,147,483,647 do not overflow.
        /// They are not nullable, so a value that was never set arrives as 0 rather than null.
        /// </summary>
        [DataMember]
        public long TotalBackupSize { get; set; }

        [DataMember]
        public long TotalVmSourceSize { get; set; }

        [DataMember]
        public long OriginalSizeProcessed { get; set; }

        [DataMember]
        public long TreatedSizeProcessed { get; set; }

        [DataMember]
        public long TotalLatestSize { get; set; }

        [DataMember]
        public long FilesProcessedCount { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }

        /// <summary>
        /// Errors travel as string codes, not message text.
        /// </summary>
        [DataMember]
        public List<string> ErrorMessageCodes { get; set; }

        [DataMember]
        public DateTime? TimeStarted { get; set; }

        [DataMember]
        public string TimeStartedTz { get; set; }

        [DataMember]
        public int? TimeStartedOffset { get; set; }

        [DataMember]
        public DateTime? TimeEnded { get; set; }

        [DataMember]
        public string TimeEndedTz { get; set; }

        [DataMember]
        public int? TimeEndedOffset { get; set; }

        /// <summary>
        /// Unlike the size counters, the duration is nullable, so it can be absent instead of
        /// falling back to 0.
        /// </summary>
        [DataMember]
        public long? TotalDuration { get; set; }

        [DataMember]
        public DateTime? NextBackupTime { get; set; }

        [DataMember]
        public string NextBackupTz { get; set; }

        [DataMember]
        public int? NextBackupOffset { get; set; }

        [DataMember]
        public DateTime? NextOffsiteCopyTime { get; set; }

        [DataMember]
        public string NextOffsiteCopyTz { get; set; }

        [DataMember]
        public int? NextOffsiteCopyOffset { get; set; }

        [DataMember]
        public DateTime? NextVerificationTime { get; set; }

        [DataMember]
        public string NextVerificationTz { get; set; }

        [DataMember]
        public int? NextVerificationOffset { get; set; }
    }
}
