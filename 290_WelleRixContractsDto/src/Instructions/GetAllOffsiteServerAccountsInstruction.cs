using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    /// <summary>
    /// Instruction with no fields of its own beyond the type tag and salt.
    /// </summary>
    [DataContract]
    public class GetAllOffsiteServerAccountsInstruction : BaseInstruction
    {
        public GetAllOffsiteServerAccountsInstruction()
        {
            InstructionType = InstructionType.GetAllOffsiteServerAccounts;
        }
    }
}
