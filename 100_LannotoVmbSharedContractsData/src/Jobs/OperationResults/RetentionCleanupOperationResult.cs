/*
 * Result of a retention cleanup: the affected entities and the backup location that was cleaned.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class RetentionCleanupOperationResult : BaseOperationResult
    {
        /// <summary>
        /// DataContractSerializer does not run constructors, so a deserialized instance without
        /// this member keeps null.
        /// </summary>
        public RetentionCleanupOperationResult()
        {
            AffectedEntities = new List<AffectedEntity>();
        }

        [DataMember]
        public IList<AffectedEntity> AffectedEntities { get; set; }

        [DataMember]
        public BackupLocation BackupLocation { get; set; }
    }
}
