/*
 * Instruction DTO tagged RegenerateAccountPassword that names one account through its
 * BaasAccountId string, the only member it adds to the base.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
    public class RegenerateAccountPasswordInstruction : BaseInstruction
    {
        public RegenerateAccountPasswordInstruction()
        {
            InstructionType = InstructionType.RegenerateAccountPassword;
        }

        [DataMember]
        public string BaasAccountId { get; set; }
    }
}
