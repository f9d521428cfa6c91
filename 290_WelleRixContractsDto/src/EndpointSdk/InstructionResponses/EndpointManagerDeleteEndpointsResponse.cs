/*
 * Response to a delete-endpoints instruction, holding one result per endpoint handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerDeleteEndpointsResponse
    {
        [DataMember]
        public List<DeleteEndpointResponseResult> DeleteEndpointResponseResults { get; set; }
    }
}
