/*
 * Describes one license's state and entitlements as serializable properties: identity and key
 * strings, verification outcome, edition, trial, subscription and deactivation data, activation
 * counts, and a run of Allow flags for single features. Dates travel as strings and enumerated
 * values as plain integers, so their format and meaning are set by whoever fills the object. The
 * class itself derives and validates nothing.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class LicenseDetailsBrief
    {
        [DataMember]
        public int LicenseType { get; set; }

        [DataMember]
        public string LicenseId { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public bool Verified { get; set; }

        [DataMember]
        public string VerificationFailedReason { get; set; }

        [DataMember]
        public int Edition { get; set; }

        [DataMember]
        public string EditionName { get; set; }

        [DataMember]
        public string TrialStartDate { get; set; }

        /// <summary>
        /// Independent of TrialStartDate; nothing here computes one from the other, so the two can
        /// disagree if the producer sets them separately.
        /// </summary>
        [DataMember]
        public int TrialDaysLeft { get; set; }

        [DataMember]
        public string SignedLicenseKey { get; set; }

        /// <summary>
        /// AllowedHyperVGuests and AllowedBackInTimeRestore are integers, unlike the boolean Allow
        /// flags that follow, each of which switches one feature on or off.
        /// </summary>
        [DataMember]
        public int AllowedHyperVGuests { get; set; }

        [DataMember]
        public int AllowedBackInTimeRestore { get; set; }

        [DataMember]
        public bool AllowRestoreAs { get; set; }

        [DataMember]
        public bool AllowRestoreImport { get; set; }

        [DataMember]
        public bool AllowFileLevelRestore { get; set; }

        [DataMember]
        public bool AllowClusterSupport { get; set; }

        [DataMember]
        public bool AllowEncryption { get; set; }

        [DataMember]
        public bool AllowDeduplication { get; set; }

        [DataMember]
        public bool AllowInstantBoot { get; set; }

        [DataMember]
        public bool AllowExchangeRestore { get; set; }

        [DataMember]
        public bool AllowOffsiteCopies { get; set; }

        [DataMember]
        public bool AllowCentralManagementConsole { get; set; }

        [DataMember]
        public bool AllowCloudManagementConsole { get; set; }

        [DataMember]
        public bool AllowCloudBackup { get; set; }

        [DataMember]
        public bool Spla { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [DataMember]
        public bool DefaultLicense { get; set; }

        [DataMember]
        public bool Disconnected { get; set; }

        [DataMember]
        public int DeactivationDays { get; set; }

        [DataMember]
        public string DeactivationDate { get; set; }

        [DataMember]
        public bool AllowCdp { get; set; }

        [DataMember]
        public bool AllowGfs { get; set; }

        [DataMember]
        public int SubscriptionLimit { get; set; }

        /// <summary>
        /// Stored, not derived: nothing here compares SubscriptionAssignedVms with
        /// SubscriptionLimit, so whoever sets these three keeps them in step. For example, a limit
        /// of 10 with 10 assigned and this flag still false can be sent.
        /// </summary>
        [DataMember]
        public bool SubscriptionLimitReached { get; set; }

        [DataMember]
        public int SubscriptionAssignedVms { get; set; }

        [DataMember]
        public string SubscriptionStartDate { get; set; }

        [DataMember]
        public string SubscriptionExpiryDate { get; set; }

        [DataMember]
        public bool SubscriptionRefreshAllowed { get; set; }

        [DataMember]
        public string TechnicalContact { get; set; }

        [DataMember]
        public bool AutoRenewOn { get; set; }

        /// <summary>
        ///     SupportMaintenance Agreement expiry date.
        /// </summary>
        [DataMember]
        public string SmaExpiryDate { get; set; }

        [DataMember]
        public string ExpiryDate { get; set; }

        /// <summary>
        /// ActivationsUsed is not checked against ActivationsAllowed, so a used count above the
        /// allowed count passes through unchanged.
        /// </summary>
        [DataMember]
        public int ActivationsAllowed { get; set; }

        [DataMember]
        public int ActivationsUsed { get; set; }

        [DataMember]
        public int SubscriptionStatus { get; set; }

        [DataMember]
        public bool CanAutoRenew { get; set; }
    }
}
