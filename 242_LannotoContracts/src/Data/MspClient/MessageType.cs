/*
 * Names the kinds of message sent, serialized by name; Handshake is zero.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public enum MessageType
    {
        [EnumMember]
        Handshake,
        /// <summary>
        /// The explicit 2 leaves 1 unused, so the three members after it are 3, 4 and 5.
        /// </summary>
        [EnumMember]
        AcknowledgeInstruction = 2,
        [EnumMember]
        SendActivity,
        [EnumMember]
        HandleAgentInterest,
        [EnumMember]
        Heartbeat,
    }
}
