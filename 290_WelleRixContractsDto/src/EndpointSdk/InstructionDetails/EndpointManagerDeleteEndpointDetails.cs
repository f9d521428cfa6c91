/*
 * Instruction details listing the endpoints to delete by EndpointIdentifier; the list is null
 * unless it is assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerDeleteEndpointDetails
    {
        [DataMember]
        public List<EndpointIdentifier> EndpointIdentifiers { get; set; }
    }
}
