/*
 * Socket message acknowledging an instruction by id with a processed flag; the constructor fixes
 * MessageType to AcknowledgeInstruction and sets the consumer type, leaving ClientId null.
 */
using WelleRix.Contracts.Dto.Enums.Common;

using WelleRix.Sdk.Contracts.Enums.Socket.Transmission;

namespace WelleRix.Sdk.Contracts.Data.Socket.Transmission
{
    public class AcknowledgeInstructionTransmissionDetails : BaseTransmissionDetails
    {
        public AcknowledgeInstructionTransmissionDetails(ConsumerType consumerType)
        {
            MessageType = MessageType.AcknowledgeInstruction;
            ConsumerType = consumerType;
        }

        public string InstructionId { get; set; }

        public bool Processed { get; set; }
    }
}
