/*
 * Data contract for one schedule entry: its id, an assigned flag and a changed flag.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SummaryVirtualMachineBriefScheduleItem
    {
        [DataMember]
        public string ScheduleId { get; set; }

        [DataMember]
        public bool Assigned { get; set; }

        [DataMember]
        public bool Changed { get; set; }
    }
}
