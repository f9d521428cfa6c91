/*
 * Instruction that sets InstructionType to UpdateDisabledEndpoint when it is constructed and
 * carries the disabled endpoint update details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerUpdateDisabledEndpointInstruction : BaseInstruction
    {
        public EndpointManagerUpdateDisabledEndpointInstruction()
        {
            InstructionType = InstructionType.UpdateDisabledEndpoint;
        }

        [DataMember]
        public EndpointManagerUpdateDisabledEndpointDetails UpdateDisabledEndpointDetails { get; set; }
    }
}
