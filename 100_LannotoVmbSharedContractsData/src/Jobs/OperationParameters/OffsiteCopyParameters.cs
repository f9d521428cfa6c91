namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Lannoto.Store.Contracts;
    using Lannoto.Vmb.SharedContracts.Data.BackupData;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Common.Backup;

    /// <summary>
    /// Parameters for copying backups to an offsite location, including seeding and reverse
    /// seeding.
    /// </summary>
    [DataContract]
    public class OffsiteCopyParameters : BaseOperationParameters
    {
        /// <summary>
        /// If to copy or no
        /// </summary>
        [DataMember]
        public bool SeedToDisk { get; set; }

        /// <summary>
        /// The offsite location's configuration
        /// DFS will override request
        /// </summary>
        [DataMember]
        public BackupLocation OffsiteLocationOverride { get; set; }
        
        /// <summary>
        /// Current pool id of the OffsiteLocationOverride in Multi Location environment
        /// </summary>
        [DataMember]
        public String OffsiteBackupLocationPoolId { get; set; }

        /// <summary>
        /// This field is nullable, so clients that are not upgraded will still be able to work.
        /// It is used to select the target realm in the target backup location.
        /// </summary>
        [DataMember]
        public RealmSelector PartialTargetRealmSelector { get; set; }
        
        /// <summary>
        /// OffsiteCopy will set the status to False, or increment the counter, before performing the actual backup
        /// If the backup is performed successfully, OffsiteCopy will reset the value
        /// </summary>
        [DataMember]
        public ResetFlag ResetFlag { get; set; }
        
        /// <summary>
        /// OffsiteCopy will add elements to the list then reset all of them if backup is successful
        /// </summary>
        [DataMember]
        public List<ResetFlag> ResetFlags { get; set; }
        
        /// <summary>
        /// This field holds indication to which backup location should we converge in case the source location is corrupted
        /// In a multi-seeding environment this information is even more important and will tell us which target's seed location to use to reseed the target location
        /// 
        /// UPDATE:
        /// This field is also indication for target backup corruption because we need this information in back in sequence
        /// if we want to converge in case of source corruption
        /// </summary>
        [DataMember]
        public ResetCorruptionDetail ResetCorruptionDetail { get; set; }

        /// <summary>
        /// The offsite locatino's configuration. 
        /// Used when DFS is supplying new target location
        /// </summary>
        [DataMember]
        public BackupLocation TargetBackupLocation { get; set; }

        /// <summary>
        /// Specifies the target seed location(i.e. needed for shelf seeding)
        /// </summary>
        [DataMember]
        public BackupLocation SeedBackupLocation { get; set; }

        /// <summary>
        /// OffsiteCopy engine is required to read the last backup info at times
        /// Primary example, shadow copies in sync mode
        /// </summary>
        [DataMember]
        public BackupHistory LatestBackupHistory { get; set; }

        /// <summary>
        /// OffsiteCopy engine is required to compare file hash
        /// Used for de-duplication purposes in traditional shadow copy
        /// </summary>
        [DataMember]
        public String EcHash { get; set; }

        /// <summary>
        /// LatestCustomFileEntry is serialized as an interface type, so the concrete type must be
        /// resolvable by the serializer.
        /// </summary>
        [DataMember]
        public ICustomFileEntry LatestCustomFileEntry { get; set; }

        /// <summary>
        /// Controls the amount of keys that will be put to the target container at a time
        /// Based on this value the seeding algorithm will choose different implementation strategies
        /// </summary>
        [DataMember]
        public int SeedingThreshold { get; set; }

        /// <summary>
        /// Used only for seeding purposes
        /// This field is populated by only one json path - shelf seed in ReverseSeeding process
        /// It is used by shelf seeding in order for the reverse seed engines to be able to determine the
        /// dedup state of a given target container
        /// </summary>
        [DataMember]
        public Boolean? DedupEnabled { get; set; }
        
        /// <summary>
        /// This is only for solely reverse seed
        /// This field is populated by only one json path - shelf seed in ReverseSeeding process
        /// Used for reverse seeding in order for the reverse seed engines to be able to pick a specific version
        /// </summary>
        [DataMember]
        public DateTime ReverseSeedVersionTimestamp { get; set; }

        /// <summary>
        /// The id of the realm in the specified offsite location
        /// </summary>
        [DataMember]
        public Guid RealmId { get; set; }

        /// <summary>
        /// Used for target container optimization so that the target location will adapt to the source policies
        /// </summary>
        [DataMember]
        public RetentionSettings RetentionPolicySettings { get; set; }
        /// <summary>
        /// Every member is rendered. LatestBackupHistory and LatestCustomFileEntry are reduced to
        /// their VersionTimestamp, or null when they are absent.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props[nameof(this.SeedToDisk)] = this.SeedToDisk;
            props[nameof(this.OffsiteLocationOverride)] = this.OffsiteLocationOverride;
            props[nameof(this.OffsiteBackupLocationPoolId)] = this.OffsiteBackupLocationPoolId;
            props[nameof(this.PartialTargetRealmSelector)] = this.PartialTargetRealmSelector;
            props[nameof(this.ResetFlag)] = this.ResetFlag;
            props[nameof(this.ResetFlags)] = this.ResetFlags;
            props[nameof(this.ResetCorruptionDetail)] = this.ResetCorruptionDetail;
            props[nameof(this.TargetBackupLocation)] = this.TargetBackupLocation;
            props[nameof(this.SeedBackupLocation)] = this.SeedBackupLocation;
            // Rendering only the timestamp keeps the whole history object out of the properties.
            props[nameof(this.LatestBackupHistory)] = this.LatestBackupHistory?.VersionTimestamp;
            props[nameof(this.EcHash)] = this.EcHash;
            props[nameof(this.LatestCustomFileEntry)] = this.LatestCustomFileEntry?.VersionTimestamp;
            props[nameof(this.SeedingThreshold)] = this.SeedingThreshold;
            props[nameof(this.DedupEnabled)] = this.DedupEnabled;
            // ReverseSeedVersionTimestamp is a plain DateTime, so when it is unset it renders as
            // DateTime.MinValue.
            props[nameof(this.ReverseSeedVersionTimestamp)] = this.ReverseSeedVersionTimestamp;
            // When RealmId is unset, it renders as Guid.Empty.
            props[nameof(this.RealmId)] = this.RealmId;
            props[nameof(this.RetentionPolicySettings)] = this.RetentionPolicySettings;
        }
    }
}
