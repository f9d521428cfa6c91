/*
 * Reasons a backup must be reset, each given an explicit number so its value stays fixed if
 * members are reordered.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Reset
{
    [DataContract]
    public enum ResetBackupReason
    {
        [EnumMember]
        EncryptionSettingChange = 0,
        [EnumMember]
        EncryptionKeyChange = 1,
        [EnumMember]
        MissingBackupFolder = 2,
        [EnumMember]
        Unknown = 3,
        [EnumMember]
        LocalBackupIsEncryptedAndKeyChanged = 4,
        [EnumMember]
        DeduplicationChanged = 5,
        [EnumMember]
        RealmDbMissing = 6,
        [EnumMember]
        TrackingFileMissing = 7,
        [EnumMember]
        VmFileMissing = 8,
        [EnumMember]
        RealmMissingById = 9,
        [EnumMember]
        RealmMissingBySelector = 10,
        [EnumMember]
        SwitchToV7BackupFormat = 11,
        [EnumMember]
        BlockSizeMismatch = 12,
        /// <summary>
        /// Has no explicit value, so it takes 13, one past BlockSizeMismatch; a member inserted
        /// before it would shift that number.
        /// </summary>
        [EnumMember]
        DSReset
    }
}
