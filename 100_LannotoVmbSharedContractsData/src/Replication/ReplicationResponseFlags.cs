using System;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Replication
{
    /// <summary>
    /// Flags on a uint: each member takes its own bit so values combine, and 0 means no flags are
    /// set.
    /// </summary>
    [DataContract]
    [Flags]
    public enum ReplicationResponseFlags : uint
    {
        [EnumMember]
        VmAttached = 0x00000001,
        [EnumMember]
        ReplicationNeeded = 0x00000002,
        // Appended for the job handler (281): the replica was removed.
        [EnumMember]
        Removed = 0x00000004
    }
}
