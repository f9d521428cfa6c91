/*
 * Bundles what one heartbeat reply carries: job activity with its progress, a CmcStatusBrief
 * snapshot, and three lists of replication callbacks for boot status, completed jobs and
 * target-host connection state. Each member has an explicit camelCase wire key, so renaming a
 * property leaves the payload unchanged.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.OffsiteServer.Data.Callbacks;
using Lannoto.Contracts.Data.Callbacks;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class HeartbeatResult
    {
        [DataMember(Name = "activity")]
        public List<ProgressContainerBrief> Activity { get; set; }

        [DataMember(Name = "cmcStatus")]
        public CmcStatusBrief CmcStatus { get; set; }

        [DataMember(Name = "replicationBootStatus")]
        public List<ReplicationBootStatusCallback> ReplicationBootStatus { get; set; }

        [DataMember(Name = "completeReplicationJobs")]
        public List<ReplicationCompleteCallback> CompleteReplicationJobs { get; set; }

        [DataMember(Name = "replicationTargetHostConnectionStatus")]
        public List<ReplicationTargetHostConnectionStatusCallback> ReplicationTargetHostConnectionStatus { get; set; }
    }
}
