/*
 * Response to a delete-group-labels instruction, holding one result per group label handled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerDeleteGroupLabelsResponse
    {
        [DataMember]
        public List<DeleteGroupLabelResponseResult> DeleteGroupLabelResponseResults { get; set; }
    }
}
