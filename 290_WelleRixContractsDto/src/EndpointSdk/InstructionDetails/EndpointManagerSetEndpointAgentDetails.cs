/*
 * Instruction details carrying a list of SafeEndpointAgent objects to set; the list is null unless
 * it is assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerSetEndpointAgentDetails
    {
        [DataMember]
        public List<SafeEndpointAgent> EndpointAgents { get; set; }
    }
}
