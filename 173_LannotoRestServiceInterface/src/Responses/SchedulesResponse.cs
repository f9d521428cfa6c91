namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates a list of backup schedules.
    /// </summary>
    [DataContract]
    public class SchedulesResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the backup schedules.
        /// </summary>
        /// <value>
        /// The BackupSchedules.
        /// </value>
        [DataMember]
        public List<BackupSchedule> BackupSchedules { get; set; }
    }
}
