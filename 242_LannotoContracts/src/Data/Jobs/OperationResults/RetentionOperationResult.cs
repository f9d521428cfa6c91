/*
 * Result of a retention job: identifiers of archived cluster VMs, data verification results and
 * per-VM storage billing details. The constructor makes the archived list empty so it can be
 * appended to at once, but leaves the billing list and verification results null until assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.History;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class RetentionOperationResult : BaseOperationResult
    {
        [DataMember]
        public List<ClusterVmIdentifier> ArchivedClusterVmIdentifiers { get; set; }
        [DataMember]
        public DataVerificationResults DataVerificationResults { get; set; }
        [DataMember]
        public List<StorageBillingVmDetails> StorageBillingVmDetailsList { get; set; }

        #region Constructor

        public RetentionOperationResult() : base()
        {
            ArchivedClusterVmIdentifiers = new List<ClusterVmIdentifier>();
        }

        #endregion
    }
}
