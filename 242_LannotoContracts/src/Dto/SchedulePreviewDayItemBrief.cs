/*
 * One timed entry in a day preview, made of an hour, minutes, a secondary flag and a label.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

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
        /// This property has no [DataMember], so the VM summary stays on the in-memory object and
        /// is dropped on serialization.
        /// </summary>
        public SummaryVirtualMachineBrief VirtualMachineBrief { get; set; }

        [DataMember]
        public string Label { get; set; }
    }
}
