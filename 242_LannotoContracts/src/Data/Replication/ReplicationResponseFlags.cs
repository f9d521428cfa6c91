using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Replication
{
    /// <summary>
    /// This is a flags set over uint, so each new member needs a distinct single bit, for example
    /// 0x00000002 next.
    /// </summary>
    [DataContract]
    [Flags]
    public enum ReplicationResponseFlags : uint
    {
        /// <summary>
        /// Indicates that a VM backup disk has been attached to the target device.
        /// </summary>
        [EnumMember] VmAttached = 0x00000001
    }
}
