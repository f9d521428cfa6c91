/*
 * Describes which structure tree to build for an entity. The tree can be narrowed to an agent, a
 * node and a set of included node types. It also carries rules for disabling nodes by type, level,
 * agent state or agent type, a map of messages for unsupported agent types, and a tenant id.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class StructureParameters
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only strings by default.
        /// </summary>
        [DataMember]
        [Required]
        public string EntityId { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string NodeId { get; set; }

        [DataMember]
        public int NodeType { get; set; }


        [DataMember]
        public List<int> IncludeNodeTypes { get; set; }


        [DataMember]
        public List<int> DisableNodeTypes { get; set; }

        [DataMember]
        public int DisableAtLevel { get; set; }

        [DataMember]
        public bool DisableDisconnectedAgents { get; set; }

        [DataMember]
        public bool DisableStaleAgents { get; set; }
        [DataMember]
        public AgentType? AgentType { get; set; }
        [DataMember]
        public List<int> DisableAgentTypes { get; set; }
        /// <summary>
        /// Keyed by AgentType, so each agent type maps to at most one string.
        /// </summary>
        [DataMember]
        public Dictionary<AgentType, string> UnsupportedAgentTypes { get; set; }
        [DataMember]
        public string TenantId { get; set; }
    }
}
