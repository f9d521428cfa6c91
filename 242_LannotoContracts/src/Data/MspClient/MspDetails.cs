/*
 * Data contract that groups a boolean flag with entity details for a parent entity, the requested
 * entity and a list of child entities.
 */
namespace Lannoto.Contracts.Data.MspClient
{
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    [DataContract]
    public class MspDetails
    {
        [DataMember]
        public bool ManagedByVellaRel { get; set; }

        [DataMember]
        public EntityDetails ParentEntityDetails { get; set; }

        [DataMember]
        public EntityDetails RequestedEntityDetails { get; set; }

        /// <summary>
        /// No constructor sets this list, so it stays null until it is assigned or deserialized.
        /// </summary>
        [DataMember]
        public List<EntityDetails> ChildEntitiesDetails { get; set; }
    }
}
