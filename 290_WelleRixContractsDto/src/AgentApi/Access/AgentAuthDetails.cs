/*
 * Carries the entity, agent identifier and agent password an agent presents when it authenticates.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentAuthDetails
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string AgentPassword { get; set; }
    }
}
