/*
 * Instruction that sets InstructionType to UpdateInformation when it is constructed and carries
 * the information update details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerUpdateInformationInstruction : BaseInstruction
    {
        public EndpointManagerUpdateInformationInstruction()
        {
            InstructionType = InstructionType.UpdateInformation;
        }

        [DataMember]
        public EndpointManagerUpdateInformationDetails UpdateInformationDetails { get; set; }
    }
}
