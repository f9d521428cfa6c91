/*
 * Identifies an endpoint by its own id, scoped by the customer entity id.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class EndpointIdentifier
    {
        [DataMember]
        public string EndpointId { get; set; }

        [DataMember]
        public string CustomerEntityId { get; set; }
    }
}
