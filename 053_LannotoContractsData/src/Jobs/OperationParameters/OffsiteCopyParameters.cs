using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Node;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.HostManagement;
using System.Collections.Generic;
using Lannoto.Contracts.DataBehaviors;
using Lannoto.Common.Backup;
using System;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Inputs for an offsite copy job, including the seeding options. Collections are not created
    /// here, so ResetFlags and ConfiguredUsers may be null.
    /// </summary>
    [DataContract]
    public class OffsiteCopyParameters : BaseOperationParameters
    {
        /// <summary>
        /// The type of backup to be made. Legacy is the older Lannoto backup format, current is the new Dedup based backup setup.
        /// </summary>
        [DataMember]
        public BackupVersionFormat BackupVersionFormat
        {
            get;
            set;
        }

        [DataMember]
        public bool SeedToDisk { get; set; }

        [DataMember]
        public BackupLocation OffsiteLocationOverride { get; set; }

        [DataMember]
        public RealmSelector PartialTargetRealmSelector { get; set; }

        /// <summary>
        /// There is both a single ResetFlag and a list of ResetFlags. Callers must fill whichever
        /// one the job reads.
        /// </summary>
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

        /// <summary>
        /// If this copy was created by a restore-db seed file then this field holds the latest backup of the VM.
        /// Its purpose is to allow a restore-db offlite to make it's backup fit into the retention policy. If the 
        /// latest backup shows as being say a week old, new backups can fit into the retention policy as long as new offsites attempts
        /// to do this. Normal (non restore-db) seed files know what backups exist locally so the existing logic for this works. If no new
        /// backups other that this cover restore db one get created for a long time, the DB backup will be the latest one and the only one 
        /// that the offsite job can use to apply retention from.
        /// </summary>
        [DataMember]
        public BackupData.BackupHistory LatestBackupHistory { get; set; }

        /// <summary>
        /// Interface-typed member. The serializer can only handle the concrete types it is told
        /// about.
        /// </summary>
        [DataMember]
        public string EcHash { get; set; }

        [DataMember]
        public ICustomFileEntry LatestCustomFileEntry { get; set; }

        /// <summary>
        /// `1` is 0.01GB (10 MiB) (Properties.Settings.Default.OS_SeedingThreshold)
        /// </summary>
        [DataMember]
        public int SeedingThreshold { get; set; }

        /// <summary>
        /// For Offsite Seeding, overrider the realm's dedup setting with this value. Useful if the seed was made with access to the users db but the realm's dedup mode is disabled.
        /// Leave on null to keep realm's settings.
        /// </summary>
        [DataMember]
        public bool? DedupEnabled { get; set; }

        /// <summary>
        /// For Offsite seeding, set to true if the realm on the offsite device used to be managed by us but has been removed and must be seeded again. The seeding function will delete the existing realm and start
        /// seeding to a fresh folder. The new realm will also be in profit share if the offsite seed was not a restore-db one and in auto pricing otherwise.
        /// </summary>
        [DataMember]
        public bool? Reseed { get; set; }

        /// <summary>
        /// Offsite seed only. Users to add rights for on Lannoto Store RENTEVAN realm.
        /// </summary>
        [DataMember]
        public List<string> ConfiguredUsers { get; set; }

        /// <summary>
        /// Used during reversed seed to be able to tag the Realm pack with its version. Instead of being tagged with the current time when creating pack, we tag it with the existing backup version.
        /// </summary>
        [DataMember]
        public DateTime ReverseSeedVersionTimestamp { get; set; }

        /// <summary>
        /// Sometimes the realm id is known, and the job cannot rely on checking the user's licenses. One of those times is during a restore-db operation.
        /// </summary>
        [DataMember]
        public Guid RealmId { get; set; }
    }
}
