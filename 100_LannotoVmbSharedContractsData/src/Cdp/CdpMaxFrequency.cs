/*
 * Data-contract enum of the shortest interval between CDP backups, from five minutes to twelve
 * hours; values start at 1, so the default 0 names no member.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Cdp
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
        EveryTwelveHours = 7
    }
}
