/*
 * Holds the JSON Web Token issued to an agent together with the entity it belongs to.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentAuthenticationDetails
    {
        [DataMember]
        public string JsonWebToken { get; set; }

        [DataMember]
        public string EntityId { get; set; }
    }
}
