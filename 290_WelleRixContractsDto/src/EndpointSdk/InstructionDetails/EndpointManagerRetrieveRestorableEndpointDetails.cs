/*
 * Instruction details naming a customer entity for restorable endpoints; IsUnconfigured reads
 * false when it is omitted.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveRestorableEndpointDetails
    {
        [DataMember]
        public string CustomerEntityId { get; set; }
        
        [DataMember]
        public bool IsUnconfigured { get; set; }
    }
}
