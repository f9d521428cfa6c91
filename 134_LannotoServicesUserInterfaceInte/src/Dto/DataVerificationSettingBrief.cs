/*
 * Holds a data verification schedule: an id, an on/off flag, a day count, an all-machines flag,
 * start and end times as strings, and the running days as a list and as one string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    
    [DataContract]
    public class DataVerificationSettingBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public bool DataVerificationSettingEnabled { get; set; }

        [DataMember]
        public int DataVerificationDays { get; set; }

        [DataMember]
        public bool AllVirtualMachinesEnabled { get; set; }

        [DataMember]
        public string TimeWindowStartTime { get; set; }

        [DataMember]
        public string TimeWindowEndTime { get; set; }

        [DataMember]
        public List<string> RunningDaysOfWeek { get; set; }

        /// <summary>
        /// This string and RunningDaysOfWeek are separate members, and nothing in this class keeps
        /// them in agreement.
        /// </summary>
        [DataMember]
        public string RunningDaysOfWeekString { get; set; }
    }
}
