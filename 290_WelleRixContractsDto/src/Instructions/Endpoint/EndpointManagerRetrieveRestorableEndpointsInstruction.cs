/*
 * Instruction that sets InstructionType to RetrieveRestorableEndpoints when it is constructed and
 * carries the restorable endpoint retrieval details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveRestorableEndpointsInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveRestorableEndpointsInstruction()
        {
            InstructionType = InstructionType.RetrieveRestorableEndpoints;
        }

        [DataMember]
        public EndpointManagerRetrieveRestorableEndpointDetails RetrieveRestorableEndpointDetails { get; set; }
    }
}
