/*
 * Activity message carrying an entity id and a byte array of progress containers, the same type
 * CompressActivity returns; the constructor fixes MessageType to SendActivity.
 */
using WelleRix.Contracts.Dto.Enums.Common;

using WelleRix.Sdk.Contracts.Enums.Socket.Transmission;

namespace WelleRix.Sdk.Contracts.Data.Socket.Transmission
{
    public class ActivityTransmissionDetails : BaseTransmissionDetails
    {
        public ActivityTransmissionDetails(ConsumerType consumerType)
        {
            MessageType = MessageType.SendActivity;
            ConsumerType = consumerType;
        }

        public byte[] ProgressContainers { get; set; }

        public string EntityId { get; set; }
    }
}
