using System;
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.VmOffsiteCopyLocations
{
    // ReSharper disable once InconsistentNaming
    public class OffsiteCopyStatus
    {
        /// <summary>
        /// The result of the last operation
        /// </summary>
        [DataMember]
        public OperationResult LastOffsiteCopyResult { get; set; }

        /// <summary>
        /// Null when no copy has finished yet. The Tz and Offset fields beside it describe the time
        /// zone of this moment.
        /// </summary>
        [DataMember]
        public DateTime? LastOffsiteCopyTime  { get; set; }

        [DataMember]
        public string LastOffsiteCopyTimeTz { get; set; }

        /// <summary>
        /// Nullable so it is absent whenever the time itself is absent.
        /// </summary>
        [DataMember]
        public int? LastOffsiteCopyTimeOffset { get; set; }

        [DataMember]
        public string LastOffsiteCopyLocation { get; set; }

        /// <summary>
        /// Number of bytes transferred in last copy
        /// </summary>
        [DataMember]
        public long LastOffsiteCopyTotalVmSourceSize { get; set; }

        /// <summary>
        /// Number of bytes transferred in last copy
        /// </summary>
        [DataMember]
        public long LastOffsiteCopyTotalLatestSize { get; set; }

        /// <summary>
        /// When the next scheduled copy is due
        /// </summary>
        [DataMember]
        public DateTime? NextOffsiteCopyTime { get; set; }

        [DataMember]
        public string NextOffsiteCopyTimeTz { get; set; }

        [DataMember]
        public int? NextOffsiteCopyTimeOffset { get; set; }

        /// <summary>
        /// The "Last" fields describe the last finished copy, and the "LastAttempted" fields
        /// include copies that did not succeed.
        /// </summary>
        [DataMember]
        public long TotalOffsiteCopySize { get; set; }

        [DataMember]
        public long LastOffsiteCopyOriginalTransferSize { get; set; }

        [DataMember]
        public long LastOffsiteCopyProcessedTransferSize { get; set; }

        /// <summary>
        /// On attempted copy only
        /// Start Now will set this property, also the regular schedule will set this property too
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedOffsiteCopyTime { get; set; }

        /// <summary>
        /// The time zone name and offset for LastAttemptedOffsiteCopyTime.
        /// </summary>
        [DataMember]
        public string LastAttemptedOffsiteCopyTimeTz { get; set; }

        [DataMember]
        public int? LastAttemptedOffsiteCopyTimeOffset { get; set; }

        [DataMember]
        public string LastAttemptedOffsiteCopyLocation { get; set; }

        /// <summary>
        /// Total duration of the last offsite copy activity in milliseconds
        /// </summary>
        [DataMember]
        public long LastOffsiteCopyDuration { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyOriginalTransferSize { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyProcessedTransferSize { get; set; }

        /// <summary>
        /// Total duration of the last offsite copy activity in milliseconds
        /// </summary>
        [DataMember]
        public long LastAttemptedOffsiteCopyDuration { get; set; }


        [DataMember]
        public long LastAttemptedOffsiteCopyTotalVmSourceSize { get; set; }

        [DataMember]
        public long LastAttemptedOffsiteCopyTotalLatestSize { get; set; }

        /// <summary>
        /// The time zone of the schedule used by the last copy, kept apart from the time zone of
        /// the completion time.
        /// </summary>
        [DataMember]
        // ReSharper disable once InconsistentNaming
        public string LastOffsiteCopyScheduleTimeTz { get; set; }

        [DataMember]
        // ReSharper disable once InconsistentNaming
        public int? LastOffsiteCopyScheduleTimeOffset { get; set; }
    }
}
