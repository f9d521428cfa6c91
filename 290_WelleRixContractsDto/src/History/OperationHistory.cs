/*
 * Records one job run: its ids, the source host, VM and backup location, the destination VM, host
 * and location, the result with separate warning and deleted flags, the operation and
 * sub-operation types, the trigger, the start time with time zone and offset, the total duration
 * and two processed sizes.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.History
{
    public class OperationHistory
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string SourceHostName { get; set; }

        [DataMember]
        public string SourceBackupLocationName { get; set; }

        [DataMember]
        public string SourceBackupLocationDetails { get; set; }

        [DataMember]
        public string DestinationBackupLocationDetails { get; set; }

        [DataMember]
        public string DestinationVmName { get; set; }

        [DataMember]
        public string DestinationHostLabel { get; set; }

        /// <summary>
        /// JobResult and HasWarnings are separate members, so a record can carry warnings alongside
        /// any result value.
        /// </summary>
        [DataMember]
        public OperationResult JobResult { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }

        [DataMember]
        public bool Deleted { get; set; }

        [DataMember]
        public HostType SourceHostType { get; set; }

        [DataMember]
        public string SourceHostLabel { get; set; }

        [DataMember]
        public string SourceVmName { get; set; }

        [DataMember]
        public JobOperationType JobOperationType { get; set; }

        [DataMember]
        public JobSubOperationType JobSubOperationType { get; set; }

        [DataMember]
        public TriggerType TriggerType { get; set; }

        [DataMember]
        public DateTime OperationTime { get; set; }

        [DataMember]
        public string TimeStartedTz { get; set; }

        /// <summary>
        /// Unlike ErrorHistory.ErrorTimeOffset, this offset is nullable, so a record may carry no
        /// offset for its start time.
        /// </summary>
        [DataMember]
        public int? TimeStartedOffset { get; set; }

        [DataMember]
        public long TotalDuration { get; set; }

        /// <summary>
        /// The two processed sizes are kept side by side as longs, and this class sets no relation
        /// between them.
        /// </summary>
        [DataMember]
        public long TreatedSizeProcessed { get; set; }

        [DataMember]
        public long OriginalSizeProcessed { get; set; }
    }
}
