/*
 * Instruction details that apply a single DisableEndpoint value to every endpoint in the list,
 * rather than carrying one flag per endpoint.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerUpdateDisabledEndpointDetails
    {
        [DataMember]
        public List<EndpointIdentifier> EndpointIdentifiers { get; set; }

        [DataMember]
        public bool DisableEndpoint { get; set; }
    }
}
