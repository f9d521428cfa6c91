/*
 * Carries new replication summary statuses keyed by cluster VM identifier, for posting a batch
 * status update.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
    [DataContract]
    public class ReplicationUpdateStatus
    {
        /// <summary>
        /// The same dictionary instance is stored without any check, so null is accepted.
        /// </summary>
        public ReplicationUpdateStatus(Dictionary<ClusterVmIdentifier, ReplicationSummaryStatus> statuses)
        {
            NewStatuses = statuses;
        }

        public ReplicationUpdateStatus()
        {
        }

        [DataMember]
        public Dictionary<ClusterVmIdentifier, ReplicationSummaryStatus> NewStatuses { get; set; }
    }
}
