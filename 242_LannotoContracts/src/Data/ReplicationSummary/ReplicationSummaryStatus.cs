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
    }
}
