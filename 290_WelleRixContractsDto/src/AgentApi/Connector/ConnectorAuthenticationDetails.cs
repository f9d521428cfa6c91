/*
 * Holds the JSON Web Token issued to a connector together with its entity id.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    [DataContract]
    public class ConnectorAuthenticationDetails
    {
        [DataMember]
        public string JsonWebToken { get; set; }

        [DataMember]
        public string EntityId { get; set; }
    }
}
