namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    using Lannoto.Store.Contracts;
    using Lannoto.Vmb.SharedContracts.Data.BackupData;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;
    using Lannoto.Vmb.SharedContracts.Data.Controllers.Retention;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Store.Contracts;

    /// <summary>
    /// Result of an offsite copy job. The constructor fills every collection, so a new instance
    /// never has null lists.
    /// </summary>
    [DataContract]
    public class OffsiteCopyOperationResult : BaseOperationResult
    {
        [DataMember]
        public IList<AffectedEntity> AffectedEntities { get; set; }

        /// <summary>
        /// The defaults here apply only to instances built through this constructor.
        /// DataContractSerializer does not run constructors when it deserializes, so lists missing
        /// from the payload come back null.
        /// </summary>
        public OffsiteCopyOperationResult()
        {
            this.UpdatedResetFlags = new List<ResetFlag>();
            this.RetentionResults = new List<RetentionResults>();
            // Regular is the starting CDP backup type until the engine records another one.
            this.BackupType = CdpBackupType.Unknown;
            // Null means no object-lock expiry was set for the copied data.
            ImmutableExpiryDate = null;
            AffectedEntities = new List<AffectedEntity>();
        }

        /// <summary>
        /// Reset flags updated during this operation
        /// </summary>
        [DataMember]
        public List<ResetFlag> UpdatedResetFlags { get; set; }

        /// <summary>
        /// The results of executing the retention cutoff policies in the target location
        /// </summary>
        [DataMember]
        public List<RetentionResults> RetentionResults { get; set; }

        /// <summary>
        /// The location that was read from during the backup
        /// </summary>
        [DataMember]
        public BackupLocation LocalLocationUsed { get; set; }

        /// <summary>
        /// The location that was read from during the backup
        /// </summary>
        [DataMember]
        public BackupLocation OffsiteLocationUsed { get; set; }

        /// <summary>
        /// Contains version metadata that is not consumed in new.
        /// This is here for the sole purpose of merging it into the DCP. It will only be used while we keep supporting both DRH and DCP
        /// </summary>
        [DataMember]
        public BackupVersionFormat? BackupVersionFormat { get; set; }

        /// <summary>
        /// This describes the backup type has been saved to be able to track it for consecutive cdp backups. 
        /// </summary>
        [DataMember]
        public CdpBackupType BackupType { get; set; }

        /// <summary>
        /// The ImmutableExpiryDate is the date pertaining to when the object should expire from the 
        /// Object Lock mechanism according to AWS standards
        /// </summary>
        [DataMember]
        public DateTime? ImmutableExpiryDate { get; set; }
    }
}
