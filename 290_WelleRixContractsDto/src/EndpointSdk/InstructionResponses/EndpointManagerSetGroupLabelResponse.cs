/*
 * Response to a set-group-label instruction, holding one result per group label handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerSetGroupLabelResponse
    {
        [DataMember]
        public List<SetGroupLabelResponseResult> SetGroupLabelResponseResults { get; set; }
    }
}
