using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ReplicationSummary
{
    /// <summary>
    /// NoVersions is 0 and is what an unset status reads as.
    /// </summary>
    [DataContract]
    public enum ReplicationSummaryStatus
    {
        [EnumMember]
        NoVersions,
        [EnumMember]
        Replicating,
        [EnumMember]
        Replicated,
        [EnumMember]
        Paused,
        [EnumMember]
        Error,
        [EnumMember]
        VmAttached,
        // Back to normal after a replica was attached or made live.
        [EnumMember]
        OK,
        // The replication summary provider's (148) states of the last replication.
        [EnumMember]
        Success,
        [EnumMember]
        SuccessWithWarnings,
        [EnumMember]
        Incomplete,
        [EnumMember]
        Failed,
        [EnumMember]
        NotConfigured,
        [EnumMember]
        Pending,
        [EnumMember]
        Unknown
    }
}
