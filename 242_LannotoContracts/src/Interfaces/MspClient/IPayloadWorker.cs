/*
 * Declares classifying a payload string into an InstructionType and wrapping it, with instruction
 * id and sender, into MspEventArgs.
 */
using Lannoto.Contracts.Data.MspClient;
using WelleRix.Contracts.Dto.Instructions;

namespace Lannoto.Contracts.Interfaces.MspClient
{
    public interface IPayloadWorker
    {
        InstructionType GetInstructionType(string payload);
        MspEventArgs CreateMspEvent(string payload, string instructionId, string senderId, ClientType senderType);
    }
}
