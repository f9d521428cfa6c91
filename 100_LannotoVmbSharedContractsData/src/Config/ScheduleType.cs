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
        Daily,
        // The names the schedule searcher (250) gives the same kinds.
        ByWeekDay = Weekly,
        ByDayOfMonth = MonthlyDayOfMonth,
        ByDayOfWeekOccurance = MonthlyWeekOfMonth,
        // Appended for the engine (221), which names them.
        [EnumMember] MonthlyDayExclusion = 4
    }
}
