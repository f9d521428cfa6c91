/*
 * Data-contract enum, also marked [Serializable], of the result of applying a template to the
 * product: applied, overridden, failed, or blocked by encryption, licence, CDP or an operation in
 * progress. Values follow declaration order from Unknown at 0, so Success is 9, and inserting a
 * member would shift every later number.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    [System.Serializable]
    public enum TemplateAppliedStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Applied,
        [EnumMember]
        OverriddenByManualProductChanges,
        [EnumMember]
        ErrorApplying,
        [EnumMember]
        CannotApplyDueToStartFromScratch,
        [EnumMember]
        EncryptionRequired,
        [EnumMember]
        LicenseIssue,
        [EnumMember]
        OperationInProgress,
        [EnumMember]
        CdpNotSupported,
        // Appended for the MSP configuration provider, which records these outcomes of applying
        // a portal template.
        [EnumMember]
        Success,
        /// <summary>
        /// None (10) is a member of its own, separate from Unknown (0); the two do not share a
        /// value.
        /// </summary>
        [EnumMember]
        None,
        [EnumMember]
        FailedToApply,
        [EnumMember]
        OverriddenByAutomaticProductChanges,
        [EnumMember]
        OverriddenByAutomaticProductChangesWhileJobInProgress,
        [EnumMember]
        OverriddenByAutomaticProductEncryptionKeyNotFound,
        [EnumMember]
        OverriddenByAutomaticProductCdpNotSupported,
        [EnumMember]
        OverriddenByAdminUser,
        [EnumMember]
        PendingResetPermission
    }
}
