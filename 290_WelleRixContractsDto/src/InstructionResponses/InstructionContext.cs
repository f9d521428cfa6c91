/*
 * Plain holder, not a data contract, for the addressing fields of an instruction reply: target
 * client id and type, the answered instruction's id and type, and the account.
 */
using WelleRix.Contracts.Dto.Instructions;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    public class InstructionContext
    {
        public string TargetClientId { get; set; }
        public ClientType TargetClientType { get; set; }
        public string RespondToInstructionId { get; set; }
        public InstructionType RespondToInstructionType { get; set; }
        public string AccountId { get; set; }
    }
}
