/*
 * Identifies one virtual machine operation by its operation history id together with the agent,
 * cluster and VM system ids, and carries no other details.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class OperationVmIdentifierPayload
    {
        [DataMember]
        public string OperationHistoryId { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string ClusterId { get; set; } 

        [DataMember]
        public string VirtualMachineSystemId { get; set; } 
    }
}
