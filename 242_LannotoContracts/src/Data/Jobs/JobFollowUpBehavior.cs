/*
 * Data-contract enum of when a follow-up job runs; AlwaysRun is 0, the default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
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
