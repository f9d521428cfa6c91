/*
 * Identifies a virtual machine by its agent, cluster and system id together.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Serializable]
    [System.Runtime.Serialization.DataContract]
    public class ClusterVmIdentifierBrief

    {
        /// <summary>
        /// The only constructor takes all three ids and stores them without checks. Callers must
        /// name each id, but null values are accepted.
        /// </summary>
        public ClusterVmIdentifierBrief(string agentId, string clusterId, string virtualMachineSystemId)
        {
            AgentId = agentId;
            ClusterId = clusterId;
            VirtualMachineSystemId = virtualMachineSystemId;
        }

        [System.Runtime.Serialization.DataMember]
        public string AgentId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ClusterId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string VirtualMachineSystemId { get; set; }
    }
}
