/*
 * One calendar day of a schedule preview: a label, the day, month and year as separate integers,
 * and that day's timed entries. The entry list is not created by default and may be null.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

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
