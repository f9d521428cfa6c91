using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// Weekly is value 0, so an unset schedule type reads as Weekly, not as none.
    /// </summary>
    [DataContract]
    public enum ScheduleType
    {
        [EnumMember]
        Weekly,
        [EnumMember]
        MonthlyDayOfMonth,
        [EnumMember]
        MonthlyWeekOfMonth,
        [EnumMember]
        Daily
    }
}
