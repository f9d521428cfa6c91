/*
 * Returns the hierarchy around a requested entity: the MSP details block, the parent and requested
 * entity details, the child entities and a VellaRel management flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.AgentApi.Entity;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentMspDetailsResponse
    {

        [DataMember]
        public Entity.AgentMspDetails AgentMspDetails { get; set; }

        [DataMember]
        public AgentEntityDetails ParentEntityDetails { get; set; }

        [DataMember]
        public AgentEntityDetails RequestedEntityDetails { get; set; }

        /// <summary>
        /// The list has no initializer, so it is null unless the sender fills it.
        /// </summary>
        [DataMember]
        public List<AgentEntityDetails> ChildEntitiesDetails { get; set; }

        [DataMember]
        public bool ManagedByVellaRel { get; set; }
    }
}
