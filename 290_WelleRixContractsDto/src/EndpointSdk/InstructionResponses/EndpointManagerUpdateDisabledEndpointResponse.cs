/*
 * Response to updating disabled endpoints, holding one result per endpoint handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerUpdateDisabledEndpointResponse
    {
        [DataMember]
        public List<UpdateDisabledEndpointResponseResult> UpdateDisabledEndpointResponseResults { get; set; }
    }
}
