/*
 * Common fields for socket messages; because there is no constructor, a direct instance has
 * MessageType Handshake, the zero value.
 */
using WelleRix.Contracts.Dto.Enums.Common;

using WelleRix.Sdk.Contracts.Enums.Socket.Transmission;

namespace WelleRix.Sdk.Contracts.Data.Socket.Transmission
{
    public class BaseTransmissionDetails
    {
        public string ClientId { get; set; }
        public ConsumerType ConsumerType { get; set; }
        public MessageType MessageType { get; set; }
    }
}
