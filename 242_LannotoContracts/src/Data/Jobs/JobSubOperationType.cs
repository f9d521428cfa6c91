/*
 * Data-contract enum of job sub-operations; None is 0, the default, followed by SandboxRestore
 * through ReplicationAttach (4).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum JobSubOperationType
    {
        [EnumMember]
        None,
        [EnumMember]
        SandboxRestore,
        [EnumMember]
        ReverseSeed,
        [EnumMember]
        ReplicationAdd,
        [EnumMember]
        ReplicationAttach,
    }
}
