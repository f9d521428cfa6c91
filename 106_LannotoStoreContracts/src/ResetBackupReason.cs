using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// ResetBackupReason reasons to be tracked.
    /// Important: New norms can be added at the end and not in the middle because ResetBackupReason is used as int while serializing
    /// </summary>
    [DataContract]
    public enum ResetBackupReason
    {
        /// <summary>
        /// Stored as an int, so reordering or inserting members changes the meaning of existing
        /// data.
        /// </summary>
        [EnumMember]
        Unknown,
        [EnumMember]
        DeleteRoot,
        [EnumMember]
        DeleteRealm,
        [EnumMember]
        DeleteEntity,
        [EnumMember]
        EncryptionSettingChange,
        [EnumMember]
        EncryptionKeyChange,
        [EnumMember]
        LocalBackupIsEncryptedAndKeyChanged,
        [EnumMember]
        DeduplicationChanged,
        /// <summary>
        /// Values are positional, starting at Unknown = 0; only append new reasons.
        /// </summary>
        [EnumMember]
        BlockSizeMismatch,
        [EnumMember]
        NoReset,
        [EnumMember]
        ResetReasonSecondAccessCheck,
        [EnumMember]
        ResetReasonFirstAccessCheck,
        [EnumMember]
        VasRemoteSFS,
        [EnumMember]
        SuspectedTimeJump,
        [EnumMember]
        ResetOperationInProgress,
        [EnumMember]
        GroupingBackupFailedToFinalize,
        [EnumMember]
        GroupingRestoreFailedToRestoreAllPoints
    }
}
