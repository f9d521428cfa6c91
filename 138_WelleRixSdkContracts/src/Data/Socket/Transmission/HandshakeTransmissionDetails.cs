/*
 * Handshake message carrying an entity id and auth token; the constructor sets MessageType to
 * Handshake and the consumer type, leaving ClientId and the token null.
 */
using WelleRix.Contracts.Dto.Enums.Common;

using WelleRix.Sdk.Contracts.Enums.Socket.Transmission;

namespace WelleRix.Sdk.Contracts.Data.Socket.Transmission
{
    public class HandshakeTransmissionDetails : BaseTransmissionDetails
    {
        public HandshakeTransmissionDetails(ConsumerType consumerType)
        {
            MessageType = MessageType.Handshake;
            ConsumerType = consumerType;
        }

        public string EntityId { get; set; }

        public string AuthToken { get; set; }
    }
}
