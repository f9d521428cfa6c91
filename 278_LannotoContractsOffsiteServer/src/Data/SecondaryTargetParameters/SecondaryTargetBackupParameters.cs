using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Common.Backup;

namespace Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters
{
    /// <summary>
    /// The KnownTypes list the concrete types allowed in the LatestBackupHistory and
    /// LatestCustomFileEntry fields.
    /// </summary>
    [DataContract]
    [KnownType(typeof(PhysicalMachineFileEntry))]
    [KnownType(typeof(BackupHistory))]
    public class SecondaryTargetBackupParameters : BaseSecondaryTargetParameters
    {
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        [DataMember]
        public RealmSelector RealmSelector { get; set; }

        [DataMember]
        public RealmSelector PartialTargetRealmSelector { get; set; }

        [DataMember]
        public ResetFlag ResetFlag { get; set; }

        /// <summary>
        /// Sent next to the single ResetFlag; CreateNewRealm and FirstBackup read only ResetFlag.
        /// </summary>
        [DataMember]
        public List<ResetFlag> ResetFlags { get; set; }

        [DataMember]
        public BackupHistory LatestBackupHistory { get; set; }

        [DataMember]
        public string EcHash { get; set; }

        [DataMember]
        public ICustomFileEntry LatestCustomFileEntry { get; set; }

        [DataMember]
        public DedupService DedupServiceDetails { get; set; }

        /// <summary>
        /// True on a first backup, or when a reset has been allowed. Throws if ResetFlag is null.
        /// </summary>
        public bool CreateNewRealm { get { return !this.ResetFlag.BackupTaken || this.ResetFlag.ResetPermissionGranted; } }

        /// <summary>
        /// Throws if ResetFlag is null; that is always so when this is first deserialized without
        /// one.
        /// </summary>
        public bool FirstBackup { get { return !this.ResetFlag.BackupTaken; } }

        /// <summary>
        /// Optional property. True if the Dedup/Seeding code is to be enabled. If a backup has already happened has no effect.
        /// Null for the first time so that we can check the std settings for this VM if a VM specific setting has not been made.
        /// </summary>
        [DataMember]
        public Boolean? DedupEnabled { get; set; }

        /// <summary>
        /// Optional property. Indicates the threshold for change discrepancies before a new seed is created.
        /// </summary>
        [DataMember]
        public int SeedingThreshold { get; set; }

        [DataMember]
        public ResetCorruptionDetail ResetCorruptionDetail { get; set; }
    }
}
