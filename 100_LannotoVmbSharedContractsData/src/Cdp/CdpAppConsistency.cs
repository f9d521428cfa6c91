/*
 * Data-contract enum of how often a point is made application-consistent, plus crash-consistent
 * and periodic modes; each member carries [EnumMember], so data-contract serialization accepts it.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Cdp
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
        Never,
        [EnumMember]
        CrashConsistent,
        [EnumMember]
        PeriodicCrashConsistent,
        [EnumMember]
        PeriodicApplicationConsistent
    }
}
