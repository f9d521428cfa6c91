/*
 * Creates the acknowledgement for an instruction, tagged with the consumer type, carrying the
 * given client and instruction ids, and always marked as processed.
 */
using WelleRix.Sdk.Contracts.Data.Socket.Transmission;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Mappers
{
    public static class TransmissionMapper
    {
        public static AcknowledgeInstructionTransmissionDetails Map(string clientId, string instructionId, ConsumerType consumerType) => new AcknowledgeInstructionTransmissionDetails(consumerType)
        {
            ClientId = clientId,
            InstructionId = instructionId,
            Processed = true
        };
    }
}
