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
        VmAttached = 0x00000001
    }
}
