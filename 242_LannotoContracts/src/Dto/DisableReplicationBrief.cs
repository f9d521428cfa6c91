/*
 * Serializable request for turning replication off, naming the virtual machines affected and the
 * CDP option to apply to them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Replication;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class DisableReplicationBrief
    {
        [DataMember]
        public List<VirtualMachineBrief> Vms { get; set; }

        [DataMember]
        public DisableReplicationCdpOption DisableReplicationCdpOption { get; set; }
    }
}
