/*
 * Data-contract enum of schedule patterns; Weekly is 0, the default, followed by two monthly forms
 * and Daily (3).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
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
