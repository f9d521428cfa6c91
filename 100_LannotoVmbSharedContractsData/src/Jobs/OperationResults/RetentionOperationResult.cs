/*
 * Result of a retention operation: the deleted VMs, per-VM storage billing details, and the backup
 * location ID.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.History;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class RetentionOperationResult : BaseOperationResult
    {
        /// <summary>
        /// Only DeletedVms starts as an empty list; StorageBillingVmDetailsList stays null until it
        /// is assigned.
        /// </summary>
        public RetentionOperationResult()
        {
            DeletedVms = new List<ClusterVmIdentifier>();
        }

        [DataMember]
        public List<ClusterVmIdentifier> DeletedVms { get; set; }

        [DataMember]
        public List<StorageBillingVmDetails> StorageBillingVmDetailsList { get; set; }

        /// <summary>
        /// Id of backup location
        /// </summary>
        [DataMember]
        public string BackupLocationId { get; set; }
    }
}
