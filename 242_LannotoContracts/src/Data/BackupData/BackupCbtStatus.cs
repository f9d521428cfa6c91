/*
 * Data-contract enum of CBT states for a backup, numbered implicitly in declaration order from
 * Unknown (0) to NotApplicable (12). Every member carries EnumMember, so all of them take part in
 * the contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public enum BackupCbtStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        CbtUnavailable,
        [EnumMember]
        CbtAvailable,
        [EnumMember]
        CbtUserDisabled,
        [EnumMember]
        CbtNotSupported,
        [EnumMember]
        CbtGetChangedBlocksFailed,
        [EnumMember]
        CbtAvailableStealth,
        [EnumMember]
        CbtFaultedState,
        [EnumMember]
        CbtNonTrackableFile,
        [EnumMember]
        CbtFileNotTrackedByDriver,
        [EnumMember]
        CbtPreviousChangeIdMissing,
        [EnumMember]
        CbtValidationFailed,
        [EnumMember]
        NotApplicable
    }
}
