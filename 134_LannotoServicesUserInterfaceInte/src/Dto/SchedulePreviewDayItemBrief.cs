/*
 * One entry in a preview day, holding its time as hour and minutes, a secondary flag and a label.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SchedulePreviewDayItemBrief
    {
        [DataMember]
        public int Hour { get; set; }

        [DataMember]
        public int Minutes { get; set; }

        [DataMember]
        public bool IsSecondary { get; set; }

        /// <summary>
        /// This member has no DataMember attribute, so the DataContract serializer skips it and it
        /// arrives null on the receiving side.
        /// </summary>
        public SummaryVirtualMachineBrief VirtualMachineBrief { get; set; }

        [DataMember]
        public string Label { get; set; }
    }
}
