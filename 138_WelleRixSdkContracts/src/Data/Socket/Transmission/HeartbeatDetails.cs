/*
 * Heartbeat message with no fields beyond the base; the constructor only sets MessageType to
 * Heartbeat and the consumer type.
 */
using WelleRix.Contracts.Dto.Enums.Common;

using WelleRix.Sdk.Contracts.Enums.Socket.Transmission;

namespace WelleRix.Sdk.Contracts.Data.Socket.Transmission
{
    public class HeartbeatDetails : BaseTransmissionDetails
    {
        public HeartbeatDetails(ConsumerType consumerType)
        {
            MessageType = MessageType.Heartbeat;
            ConsumerType = consumerType;
        }
    }
}
