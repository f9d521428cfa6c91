using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.InstantBoot
{
    /// <summary>
    /// Values are sent by name.
    /// </summary>
    [DataContract]
    public enum InstantBootStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Pending,
        [EnumMember]
        Booting,
        [EnumMember]
        Booted,
        [EnumMember]
        Restoring,
        [EnumMember]
        Merging,
        [EnumMember]
        Merged,
        [EnumMember]
        Discarded,
        [EnumMember]
        Live,
        [EnumMember]
        Error,
        [EnumMember]
        Aborted,
        [EnumMember]
        Restored,
        [EnumMember]
        ShuttingDown,
        [EnumMember]
        WaitingForPowerOff,
        // The instant boot session provider's (217) names: a session found by none of the
        // agents, and a short-term session that ended as it should.
        [EnumMember]
        NotFound,
        [EnumMember]
        Success,
        Initiated = Pending,
        Running = Booted,
        Terminating = ShuttingDown,
        AwaitingShutdown = WaitingForPowerOff,
        MadePermanent = Live,
        // The backup agent's (259) names: no status read yet, and a session it no longer holds.
        Undefined = Unknown,
        Disconnected = NotFound
    }
}
