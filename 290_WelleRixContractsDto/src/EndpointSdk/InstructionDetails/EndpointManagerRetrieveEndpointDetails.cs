/*
 * Instruction details naming only the customer entity whose endpoints are to be retrieved.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveEndpointDetails
    {
        [DataMember]
        public string CustomerEntityId { get; set; }
    }
}
