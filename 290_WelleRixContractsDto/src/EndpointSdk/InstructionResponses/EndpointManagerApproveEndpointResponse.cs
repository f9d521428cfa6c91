/*
 * Response to an approve-endpoint instruction, listing the replaced endpoint ids as plain strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerApproveEndpointResponse
    {
        [DataMember]
        public List<string> ReplaceEndpointIds { get; set; }
    }
}
