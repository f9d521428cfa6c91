/*
 * Response listing the endpoint agents that can be restored, with their restorable details.
 */
using WelleRix.Contracts.Dto.EndpointApi;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveRestorableEndpointsResponse
    {
        [DataMember]
        public List<EndpointAgentRestorableDetails> EndpointAgents { get; set; }
    }
}
