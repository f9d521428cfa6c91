/*
 * Instruction that sets InstructionType to RetrieveEndpoints when it is constructed and carries
 * the endpoint retrieval details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveEndpointsInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveEndpointsInstruction()
        {
            InstructionType = InstructionType.RetrieveEndpoints;
        }

        [DataMember]
        public EndpointManagerRetrieveEndpointDetails RetrieveEndpointDetails { get; set; }
    }
}
