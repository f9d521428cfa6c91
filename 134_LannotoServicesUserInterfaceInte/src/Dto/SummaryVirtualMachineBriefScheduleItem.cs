namespace Lannoto.Services.UserInterface.Interface.Dto
{
    using Lannoto.Vmb.SharedContracts.License;
    using Lannoto.Vmb.SharedContracts.Schedule;
    using Lannoto.Vmb.SharedContracts.VirtualMachine;
    using System.Runtime.Serialization;

    /// <summary>
    /// Changed lets the receiver tell a new Assigned value from one echoed back unchanged.
    /// </summary>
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
