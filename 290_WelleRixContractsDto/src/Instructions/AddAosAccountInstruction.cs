/*
 * Wraps an UnsafeBaasAccount in an instruction. Its constructor sets the type to AddAccount, ready
 * for data-contract serialization.
 */
using WelleRix.Contracts.Dto.BaasApi;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class AddAosAccountInstruction : BaseInstruction
    {
        public AddAosAccountInstruction()
        {
            InstructionType = InstructionType.AddAccount;
        }

        [DataMember]
        public UnsafeBaasAccount BaasAccount { get; set; }
    }
}
