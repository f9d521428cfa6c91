namespace Lannoto.RestService.Interface.DTO
{
    using System;
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the BackupSchedule; a DTO containing the data of a backup schedule.
    /// </summary>
    [DataContract]
    public class BackupSchedule
    {
        /// <summary>
        /// Gets or sets the schedule ID.
        /// </summary>
        /// <value>
        /// The ID of the Schedule.
        /// </value>
        [DataMember]
        public string ScheduleId { get; set; }
        
        /// <summary>
        /// Gets or sets the schedule details.
        /// </summary>
        /// <value>
        /// The stringified details of the Schedule.
        /// </value>
        [DataMember]
        public string ScheduleDetails { get; set; }

        /// <summary>
        /// Gets or sets the schedule type.
        /// </summary>
        /// <value>
        /// The String enum value of the backup schedule type.
        /// </value>
        [DataMember]
        public string ScheduleType { get; set; }

        /// <summary>
        /// Gets or sets the schedule active state.
        /// </summary>
        /// <value>
        /// The state of the Backup schedule - enabled = true,  disabled = false.
        /// </value>
        [DataMember]
        public bool Enabled { get; set; }
    }
}
