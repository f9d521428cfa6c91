/*
 * Input for an offsite copy job: the version format, offsite, target and seed locations, reset
 * state, the latest backup history and custom file entry, and realm and user details. It carries
 * both a single ResetFlag and a ResetFlags list; nothing here relates them or creates the list, so
 * it is null unless a sender sets it. SeedingThreshold is an int, so it tops out at int.MaxValue
 * bytes, about 2 GiB.
 */
using System;
using Lannoto.Common.Backup;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Cdp;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class OffsiteCopyParameters : BaseOperationParameters
    {
        #region Properties
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }
        [DataMember]
        public bool SeedToDisk { get; set; }
        [DataMember]
        public BackupLocation OffsiteLocationOverride { get; set; }
        [DataMember]
        public string OffsiteBackupLocationPoolId { get; set; }
        [DataMember]
        public RealmSelector PartialTargetRealmSelector { get; set; }
        [DataMember]
        public ResetFlag ResetFlag { get; set; }
        [DataMember]
        public List<ResetFlag> ResetFlags { get; set; }
        [DataMember]
        public ResetCorruptionDetail ResetCorruptionDetail { get; set; }
        [DataMember]
        public BackupLocation TargetBackupLocation { get; set; }
        [DataMember]
        public BackupLocation SeedBackupLocation { get; set; }
        [DataMember]
        public BackupHistory LatestBackupHistory { get; set; }
        [DataMember]
        public string EcHash { get; set; }
        [DataMember]
        public ICustomFileEntry LatestCustomFileEntry { get; set; }
        /// <summary>
        /// in bytes
        /// </summary>
        [DataMember]
        public int SeedingThreshold { get; set; }
        /// <summary>
        /// Nullable, so null is distinct from false and marks the setting as not given.
        /// </summary>
        [DataMember]
        public bool? DedupEnabled { get; set; }
        [DataMember]
        public bool? Reseed { get; set; }
        [DataMember]
        public List<string> ConfiguredUsers { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime ReverseSeedVersionTimestamp { get; set; }
        [DataMember]
        public Guid RealmId { get; set; }
        #endregion
    }
}
