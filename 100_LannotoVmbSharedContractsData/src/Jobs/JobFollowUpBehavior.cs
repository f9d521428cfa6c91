/*
 * When a follow-up job runs: always (0), only on success (1), or only on failure (2).
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    [DataContract]
    public enum JobFollowUpBehavior
    {
        [EnumMember]
        AlwaysRun,
        [EnumMember]
        OnlyRunOnSuccess,
        [EnumMember]
        OnlyRunOnFailure
    }
}
