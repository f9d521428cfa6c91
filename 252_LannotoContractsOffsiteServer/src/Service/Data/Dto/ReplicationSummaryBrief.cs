/*
 * Pairs a flat list of TreeNodeBrief entries, linked through their Parent ids, with per-VM
 * replication summaries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReplicationSummaryBrief
    {
        [DataMember(Name = "infrastructureTree")]
        public List<TreeNodeBrief> InfrastructureTree { get; set; }

        [DataMember(Name = "virtualMachines")]
        public List<VirtualMachineReplicationSummaryBrief> VirtualMachines { get; set; }
    }
}
