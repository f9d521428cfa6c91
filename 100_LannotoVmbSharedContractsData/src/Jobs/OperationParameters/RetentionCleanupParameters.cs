namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Used for detecting something strange that happened during Drh retention cleanup and for triggering DRIB retention cleanup.
    /// There are some conditions which must be fulfilled to trigger secondary DriveRotation: 
    /// -a backup set with some VM has been deleted
    /// -containers rotation enabled on specified location that data are being retained on
    /// -door closed event has been triggered.
    /// </summary>
    [DataContract]
    public sealed class RetentionCleanupParameters : BaseOperationParameters
    {
        /// <summary>
        /// Marks the cleanup location as a drive-rotation location.
        /// </summary>
        [DataMember]
        public bool CleanupLocationIsDriveRotation { get; set; }

        [DataMember]
        public BackupLocation CleanupLocation { get; set; }

        /// <summary>
        /// Specifying root folder: VmBackups, DonotDelete or DataIntegrity
        /// </summary>
        [DataMember]
        public string RootFolderName { get; set; }

        /// <summary>
        /// Cleanup will be performed sequentially per VM.
        /// Contains retention settings which need to be applied to vm metadata.
        /// </summary>
        [DataMember]
        public Dictionary<string, RetentionSettings> VmsRetentionSettings { get; set; }

        /// <summary>
        /// BackupHealthMonitorEnabled and AllEncryptionKeys are serialized with the request, but
        /// RenderTo does not include them.
        /// </summary>
        [DataMember]
        public bool BackupHealthMonitorEnabled { get; set; }

        [DataMember]
        public List<string> AllEncryptionKeys { get; set; }

        /// <summary>
        /// Renders the location, the root folder and the per-VM retention settings after the base
        /// entries.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props[nameof(this.CleanupLocationIsDriveRotation)] = this.CleanupLocationIsDriveRotation;
            props[nameof(this.CleanupLocation)] = this.CleanupLocation;
            props[nameof(this.RootFolderName)] = this.RootFolderName;
            props[nameof(this.VmsRetentionSettings)] = this.VmsRetentionSettings;
        }
    }
}
