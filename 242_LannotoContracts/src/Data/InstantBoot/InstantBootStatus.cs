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
        WaitingForPowerOff
    }
}
