/*
 * Data-contract enum of how often an application-consistent CDP backup is taken, from every
 * fifteen minutes (0) to Never (4).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Cdp
{
    [DataContract]
    public enum CdpAppConsistency
    {
        [EnumMember]
        OnceEveryFifteenMinutes,
        [EnumMember]
        OnceAnHour,
        [EnumMember]
        OnceEveryFourHours,
        [EnumMember]
        OnceADay,
        [EnumMember]
        Never
    }
}
