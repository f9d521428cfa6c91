/*
 * Extends Node with the details behind a structure entry: the entity path and id, a platform code,
 * a virtual machine system id, the agent id, version and type, an RSA public key, cluster and host
 * ids, and a status object.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class StructureNode : Node
    {
        [DataMember]
        public string EntityPath { get; set; }

        [DataMember]
        public int Platform { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string AgentVersion { get; set; }

        [DataMember]
        public RsaParameterBrief PublicKey { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public StructureNodeStatus Status { get; set; }

        /// <summary>
        /// A nullable int here, whereas StructureParameters uses the AgentType enum.
        /// </summary>
        [DataMember]
        public int? AgentType { get; set; }
    }
}
