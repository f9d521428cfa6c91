/*
 * States of a replica VM through booting, making live, switching off, halting and deletion, with
 * their failures, serialized by name; Unknown is zero.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ReplicationSummary
{
    [DataContract]
    public enum BootStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Off,
        [EnumMember]
        Booted,
        [EnumMember]
        Booting,
        [EnumMember]
        MakingLive,
        [EnumMember]
        Live,
        [EnumMember]
        SwitchingOff,
        [EnumMember]
        BootFailed,
        [EnumMember]
        TurnOffFailed,
        [EnumMember]
        MakeLiveFailed,
        [EnumMember]
        Error,
        // The replication summary provider's (148) boot, halt and delete states.
        [EnumMember]
        None,
        /// <summary>
        /// These states continue the numbering, with None at 11 and NotAttached at 12 up to
        /// DeletionError at 17, so None is not the default.
        /// </summary>
        [EnumMember]
        NotAttached,
        [EnumMember]
        Pending,
        [EnumMember]
        Halting,
        [EnumMember]
        HaltError,
        [EnumMember]
        Deleting,
        [EnumMember]
        DeletionError
    }
}
