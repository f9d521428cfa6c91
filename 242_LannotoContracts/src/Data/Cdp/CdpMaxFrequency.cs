/*
 * Data-contract enum of the highest CDP backup rate, numbered from 1, so 0, the default of an
 * unset field, names no member.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Cdp
{
    [DataContract]
    public enum CdpMaxFrequency
    {
        [EnumMember]
        EveryFiveMinutes = 1,
        [EnumMember]
        EveryFifteenMinutes = 2,
        [EnumMember]
        EveryThirtyMinutes = 3,
        [EnumMember]
        EveryHour = 4,
        [EnumMember]
        EveryFourHours = 5,
        [EnumMember]
        EveryEightHours = 6,
        [EnumMember]
        EveryTwelveHours = 7,
    }
}
