/*
 * Settings nested in InstructionBrief that gather the parameters for restore, offsite copy and
 * instant boot instructions. They cover the backup location and version to restore from, timezone
 * and customer context, decryption options, the target host, child host, datastore and paths,
 * per-disk restore parameters and boot options.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    public class InstructionParametersBrief
    {
        #region Public Properties

        [DataMember]
        public BackupLocationBrief RestoreFromLocation { get; set; }

        /// <summary>
        /// The version time and UTC timestamp are kept as strings, so their format is whatever the
        /// producer writes; nothing here parses them.
        /// </summary>
        [DataMember]
        public string VersionTime { get; set; }

        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }

        [DataMember]
        public string UtcTimeStamp { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        [DataMember]
        public string TimezoneOffset { get; set; }

        [DataMember]
        public int BackupVersionFormat { get; set; }

        [DataMember]
        public string RestoreVmName { get; set; }

        /// <summary>
        /// The key text and the flag below are separate members, and this class does not check how
        /// the two are combined.
        /// </summary>
        [DataMember]
        public string DecryptionKey { get; set; }

        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }

        [DataMember]
        public bool Overwrite { get; set; }

        [DataMember]
        public bool DisableNicCard { get; set; }

        [DataMember]
        public HostBrief RestoreToHost { get; set; }

        [DataMember]
        public HostBrief RestoreToChildHost { get; set; }

        [DataMember]
        public string DatastoreName { get; set; }

        [DataMember]
        public string MainRestorePath { get; set; }

        [DataMember]
        public string VhdRestorePath { get; set; }

        [DataMember]
        public OffsiteCopyParametersBrief OffsiteCopyParameters { get; set; }

        /// <summary>
        /// The list is not initialized here, so it stays null until a caller assigns it.
        /// </summary>
        [DataMember]
        public List<VirtualDiskRestoreParameterBrief> VirtualDiskRestoreParameters { get; set; }

        [DataMember]
        public string InstantBootSessionId { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public int BootMode { get; set; }

        [DataMember]
        public bool MountDrives { get; set; }

        #endregion
    }
}
