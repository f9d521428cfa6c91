/*
 * Lists the virtual machine assignments to add and those to remove for the pool named by PoolId,
 * as two separate lists of VirtualMachineAssignment.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class OffsiteServerVirtualMachineSubscriber
    {
        [DataMember]
        public List<VirtualMachineAssignment> Assignment { get; set; }
        [DataMember]
        public List<VirtualMachineAssignment> Unassignment { get; set; }
        [DataMember]
        public string PoolId { get; set; }
    }
}
