/*
 * Copies the eight identifying and payload fields of an InstructionBrief into a new
 * SignedInstructionBrief. No other field is set here, and a null instruction throws.
 */
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.PublicApi.Instructions;

namespace Lannoto.Providers.MspClient.Mappers
{
    public static class SignedInstructionMapper
    {
        public static SignedInstructionBrief Map(InstructionBrief instruction)
        {
            return new SignedInstructionBrief()
            {
                AccountId = instruction.AccountId,
                ClientId = instruction.ClientId,
                ClientType = instruction.ClientType,
                InstructionId = instruction.InstructionId,
                InstructionTopic = instruction.InstructionTopic,
                Payload = instruction.Payload,
                SenderId = instruction.SenderId,
                SenderType = instruction.SenderType,                
            };
        }
    }
}
