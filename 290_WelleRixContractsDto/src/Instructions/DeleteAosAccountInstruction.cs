/*
 * Carries one account id string under the DeleteAccount tag, together with the inherited salt.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class DeleteAosAccountInstruction : BaseInstruction
    {
        public DeleteAosAccountInstruction()
        {
            InstructionType = InstructionType.DeleteAccount;
        }

        [DataMember]
        public string BaasAccountId { get; set; }
    }
}
