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
        GroupingRestoreFailedToRestoreAllPoints,
        // Appended for the MSP configuration provider: why applying a portal template needs a
        // reset. None and NoResetRequired are its names for NoReset.
        [EnumMember]
        VirtualMachineEncryptionUpdate,
        [EnumMember]
        DedupUpdate,
        [EnumMember]
        CdpWasDisabled,
        [EnumMember]
        ReadErrorForCdp,
        [EnumMember]
        ArchiveDisabledImmutableAgent,
        [EnumMember]
        CdpChainIsFragmentedOrNoLongerValid,
        [EnumMember]
        CdpChainSizeExceedsManageableLimit,
        None = NoReset,
        NoResetRequired = NoReset,
        // Appended for the job handler (281): the backup location (repository) changed, and the
        // first-run (get started) setup moved the machine to another location.
        [EnumMember]
        RepositoryChange = 1000,
        [EnumMember]
        GetStartedTransition = 1001,
        // Appended for the offsite server library (264), which names them.
        EntityCorrupt = 1002,
        NewlyProtectedEntity = 1003,
        UpgradeFormat = 1004,
        // Appended for the job handler (281): a reset of a whole realm after an update, after a
        // reinstallation, and of one deleted machine.
        [EnumMember] Update = 1005,
        [EnumMember] Reinstall = 1006,
        [EnumMember] EntityDelete = 1007,
    }
}
