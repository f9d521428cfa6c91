namespace Lannoto.RestService.Interface.POST
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The virtual machine settings
    /// </summary>
    [DataContract]
    public class VmBackupSettingsData
    {
        /// <summary>
        /// Defaults applied by the constructor below; a client that omits a retention field gets 14
        /// days on both the backup location and the offsite location.
        /// </summary>
        public const int DefaultRetentionDays = 14;
        public const int DefaultSecondaryRetentionDays = 14;
        /// <summary>
        /// A reverse delta backup is taken once every this many backups, so with 30 roughly one
        /// backup in thirty is a reverse delta.
        /// </summary>
        public const int DefaultReverseDeltaResetCount = 30;

        /// <summary>
        /// Initializes a new instance of the <see cref="VmBackupSettingsData"/> class.
        /// </summary>
        public VmBackupSettingsData()
        {
            // These defaults hold only when the object is built with this constructor. The
            // DataContractSerializer does not run constructors, so a member missing from a request
            // is left at the type default (0 or false) rather than these values.
            this.ReverseDelta = DefaultReverseDeltaResetCount;
            this.UseCompression = true;
            this.UseEncryption = false;
            this.ExcludeIsos = true;
            this.ApplicationConsistent = true;
            this.BackupLocationRetentionPolicyInDays = DefaultRetentionDays;
            this.OffsiteLocationRetentionPolicyInDays = DefaultSecondaryRetentionDays;
            // Changed block tracking stays off unless the caller asks for it.
            this.EnableCbt = false;
        }

        /// <summary>
        ///     Gets or sets how often to perform reverse deltas (1 reverse delta backup every X)
        /// </summary>
        [DataMember]
        public int ReverseDelta { get; set; }

        /// <summary>
        ///     Gets or sets the use compression.
        /// </summary>
        [DataMember]
        public bool UseCompression { get; set; }

        /// <summary>
        ///     Gets or sets the use encryption.
        /// </summary>
        [DataMember]
        public bool UseEncryption { get; set; }

        /// <summary>
        ///     Gets or sets the exclude ISOs.
        /// </summary>
        [DataMember]
        public bool ExcludeIsos { get; set; }

        /// <summary>
        ///     Gets or sets the application consistent.
        /// </summary>
        [DataMember]
        public bool ApplicationConsistent { get; set; }

        /// <summary>
        /// Gets or sets the retention time in days
        /// </summary>
        /// <returns>The retention period in days</returns>
        [DataMember]
        public int BackupLocationRetentionPolicyInDays { get; set; }

        /// <summary>
        /// Gets or sets the retention time in days for the main Offsite Location
        /// </summary>
        /// <returns>The retention period in days</returns>
        [DataMember]
        public int OffsiteLocationRetentionPolicyInDays { get; set; }

        /// <summary>
        /// Turns on changed block tracking for the machine's backups. It is false unless set.
        /// </summary>
        [DataMember]
        public bool EnableCbt { get; set; }
    }
}
