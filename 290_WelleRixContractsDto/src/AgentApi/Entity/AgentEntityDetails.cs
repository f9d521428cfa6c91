/*
 * Describes one entity for the agent API: its type code, its own id, two names and its parent's
 * id, all as strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Entity
{
    public class AgentEntityDetails
    {
        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// The parent is referenced only by its id string, so nesting is flat on the wire.
        /// </summary>
        [DataMember]
        public string ParentEntityId { get; set; }
    }
}
