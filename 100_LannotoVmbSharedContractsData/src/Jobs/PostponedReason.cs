/*
 * Why a job was postponed, with None (0) for no reason; Unknown shares None's value and is not a
 * separate member.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    [DataContract]
    public enum PostponedReason
    {
        [EnumMember]
        None,
        [EnumMember]
        CbtBoundary,
        [EnumMember]
        InterimFailed,
        [EnumMember]
        HealBlocks,
        [EnumMember]
        DueToFailedGettingCbt,
        // The job handler's (281) name for no reason.
        Unknown = None
    }
}
