namespace Lannoto.RestService.Interface.POST
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The virtual machine settings
    /// </summary>
    [DataContract]
    public class VmBackupSettingsUpdateData
    {
        /// <summary>
        /// Both retentions default to 14 days, the same values used in VmBackupSettingsData. If one
        /// default changes, the other class should change with it so that the two requests stay
        /// consistent.
        /// </summary>
        public const int DefaultRetentionDays = 14;
        public const int DefaultSecondaryRetentionDays = 14;

        /// <summary>
        /// Initializes a new instance of the <see cref="VmBackupSettingsUpdateData"/> class.
        /// </summary>
        public VmBackupSettingsUpdateData()
        {
            // This default is set by the constructor and again before deserialization, so an
            // update request that omits a member keeps the default.
            this.BackupLocationRetentionPolicyInDays = DefaultRetentionDays;
            this.OffsiteLocationRetentionPolicyInDays = DefaultSecondaryRetentionDays;
        }

        [OnDeserializing]
        private void SetDefaultsOnDeserializing(StreamingContext context)
        {
            this.BackupLocationRetentionPolicyInDays = DefaultRetentionDays;
            this.OffsiteLocationRetentionPolicyInDays = DefaultSecondaryRetentionDays;
        }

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
    }
}
