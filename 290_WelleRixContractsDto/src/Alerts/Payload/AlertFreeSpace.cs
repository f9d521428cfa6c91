/*
 * Free space alert payload for a storage location, with the percentage, the drive sizes and the
 * backup size held as longs.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertFreeSpace : AlertPayloadBase
    {
        [DataMember]
        public string LocationName { get; set; }

        [DataMember]
        public long Percentage { get; set; }

        [DataMember]
        public long FreeDriveSpace { get; set; }

        /// <summary>
        /// Nullable, unlike FreeDriveSpace, so the total can be absent while free space always has
        /// a value, zero by default.
        /// </summary>
        [DataMember]
        public long? TotalDriveSpace { get; set; }

        [DataMember]
        public long TotalBackupSize { get; set; }
        [DataMember]
        public bool IsPrimary { get; set; }
    }
}
