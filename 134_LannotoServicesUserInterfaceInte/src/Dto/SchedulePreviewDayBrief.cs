/*
 * Describes one calendar day of a schedule preview: a label, the date as separate Day, Month and
 * Year ints, and the items scheduled on that day in a nested list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SchedulePreviewDayBrief
    {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public int Day { get; set; }

        [DataMember]
        public int Month { get; set; }

        [DataMember]
        public int Year { get; set; }

        [DataMember]
        public List<SchedulePreviewDayItemBrief> SchedulePreviewDayItemBriefs { get; set; }
    }
}
