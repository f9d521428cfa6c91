/*
 * Instruction that sets InstructionType to SetEndpointAgents when it is constructed and carries
 * the endpoint agent settings details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerSetEndpointAgentsInstruction : BaseInstruction
    {
        public EndpointManagerSetEndpointAgentsInstruction()
        {
            InstructionType = InstructionType.SetEndpointAgents;
        }

        [DataMember]
        public EndpointManagerSetEndpointAgentDetails SetEndpointAgentDetails { get; set; }
    }
}
