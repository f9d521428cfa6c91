/*
 * Identifies a VM on a replication target by account, name, system id, cluster, replication host
 * and host type, each under a camelCase key.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    [KnownType(typeof(ReplicationVmDetailsAttachBrief))]
    public class ReplicationVmDetailsTargetOperationBrief
    {
        [DataMember(Name = "accountId")]
        public string AccountId { get; set; }

        [DataMember(Name = "vmName")]
        public string VmName { get; set; }

        [DataMember(Name = "virtualMachineSystemId")]
        public string VirtualMachineSystemId { get; set; }

        [DataMember(Name = "clusterId")]
        public string ClusterId { get; set; }

        [DataMember(Name = "replicationHostId")]
        public string ReplicationHostId { get; set; }

        [DataMember(Name = "hostType")]
        public HostType HostType { get; set; }
    }
}
