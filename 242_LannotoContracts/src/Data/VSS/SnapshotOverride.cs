/*
 * Optional tuning values for snapshot handling: each nullable field is serialized, and its
 * matching Value property returns the field or a fixed default when it is null. Default is one
 * shared instance with all fields null, so its Value properties give the defaults; its fields are
 * public and writable, so assigning one on Default changes it for every reader.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class SnapshotOverride
    {
        public static readonly SnapshotOverride Default = new SnapshotOverride();

        /// <summary>
        /// Only null falls back to the default: an explicit 0 or negative value passes through
        /// unchanged. Units follow the names, so 240 minutes here is four hours and 720 minutes
        /// below is twelve hours.
        /// </summary>
        public int SnapshotStaleSnapshotNotTakenMinutesValue => SnapshotStaleSnapshotNotTakenMinutes ?? 240;
        
        public int SnapshotRepoStaleJobMinutesValue => SnapshotRepoStaleJobMinutes ?? 30;
        
        public int SnapshotRepoStaleHoursValue => SnapshotRepoStaleHours ?? 48;

        public int SnapshotQueueStaleMinutesValue => SnapshotQueueStaleMinutes ?? 5;
        
        public int SnapshotQueueAppConsistentWaitSecondsValue => SnapshotQueueAppConsistentWaitSeconds ?? 60;
        
        public int SnapshotQueueGroupStaleHoursValue => SnapshotQueueGroupStaleHours ?? 24;
        
        public int SnapshotQueueWaitForSnapshotMinutesValue => SnapshotQueueWaitForSnapshotMinutes ?? 720;

        /// <summary>
        /// Neither percentage is bounded here; a value above 100 or below 0 is returned as given.
        /// </summary>
        public int SnapshotConsolidationThresholdPercentageValue => SnapshotConsolidationThresholdPercentage ?? 25;

        public int SnapshotConsolidationFreeSpaceThresholdPercentageValue => SnapshotConsolidationFreeSpaceThresholdPercentage ?? 30;
        
        public int SnapshotConsolidationTimerTickMinutesValue => SnapshotConsolidationTimerTickMinutes ?? 60;

        public int VolumeMaxLimitValue => VolumeMaxLimit ?? 100;
        
        /// <summary>
        /// The ?? operator binds looser than *, so the fallback is the whole product 64 * 1024 =
        /// 65536, a constant that converts implicitly to ulong.
        /// </summary>
        public ulong VssBitmapBytesPerBitValue => VssBitmapBytesPerBit ?? 64 * 1024;

        [DataMember]
        public int? SnapshotStaleSnapshotNotTakenMinutes;
        
        [DataMember]
        public int? SnapshotRepoStaleJobMinutes;

        [DataMember]
        public int? SnapshotRepoStaleHours;

        [DataMember]
        public int? SnapshotQueueStaleMinutes;

        [DataMember] 
        public int? SnapshotQueueAppConsistentWaitSeconds;

        [DataMember] 
        public int? SnapshotQueueGroupStaleHours;

        [DataMember] 
        public int? SnapshotQueueWaitForSnapshotMinutes;
        
        [DataMember]
        public int? SnapshotConsolidationThresholdPercentage;    

        [DataMember]
        public int? SnapshotConsolidationFreeSpaceThresholdPercentage;    
        
        [DataMember]
        public int? SnapshotConsolidationTimerTickMinutes;

        [DataMember]
        public int? VolumeMaxLimit;

        [DataMember]
        public ulong? VssBitmapBytesPerBit;
    }
}
