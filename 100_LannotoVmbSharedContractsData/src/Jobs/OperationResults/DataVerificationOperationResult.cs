/*
 * Result of a data verification job. To the base result it adds a count of failed blocks, the
 * entities affected and the backup location that was checked.
 */
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Store.Contracts;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class DataVerificationOperationResult : BaseOperationResult
    {
        [DataMember]
        public int TotalFailedBlocks { get; set; }

        [DataMember]
        public IList<AffectedEntity> AffectedEntities { set; get; }

        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        public DataVerificationOperationResult() : base()
        {
            // Starts as an empty list so that code building a result can add entities without a
            // null check.
            AffectedEntities = new List<AffectedEntity>();
        }
    }
}
