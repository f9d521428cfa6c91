/*
 * Instruction details listing the endpoints to approve, each with its backup policy and
 * replacement endpoint id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerApproveEndpointDetails
    {
        [DataMember]
        public List<ApproveEndpointIdentifier> ApproveEndpointIdentifiers { get; set; }
    }
}
