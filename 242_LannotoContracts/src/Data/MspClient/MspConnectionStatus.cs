using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    /// <summary>
    /// Unknown is 0, so an unset status reads as Unknown rather than Disconnected.
    /// </summary>
    [DataContract]
    public enum MspConnectionStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Disconnected,
        [EnumMember]
        Connected,
        // Appended for the MSP client (294), which names them.
        [EnumMember] Deregistered,
        // The offsite server library's (264) name.
        DISABLED = Disconnected,
    }
}
