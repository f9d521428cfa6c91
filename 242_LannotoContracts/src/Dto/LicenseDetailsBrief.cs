/*
 * Flattens one license into serializable fields for display: identity and key data, the
 * verification outcome, trial and subscription counters, a set of Allow flags for single features,
 * and deactivation and expiry details. Dates are carried as strings and states as ints, so formats
 * and code meanings are agreed between sender and receiver rather than checked here. Nothing is
 * computed: values such as SubscriptionLimitReached are set separately from SubscriptionLimit and
 * SubscriptionAssignedVms, so the sender must keep them consistent.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Value object containing license information for GUI consumption
    /// </summary>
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

        /// <summary>
        /// The product edition for perpetual licenses
        /// </summary>
        [DataMember]
        public int Edition { get; set; }

        /// <summary>
        /// The product edition name for perpetual licenses
        /// </summary>
        [DataMember]
        public string EditionName { get; set; }

        /// <summary>
        /// Held as a string, not a DateTime, so the sender's date format reaches the receiver
        /// unchanged and is not validated; the other date members below work the same way.
        /// </summary>
        [DataMember]
        public string TrialStartDate { get; set; }

        [DataMember]
        public int TrialDaysLeft { get; set; }

        [DataMember]
        public string SignedLicenseKey { get; set; }

        [DataMember]
        public int AllowedHyperVGuests { get; set; }

        [DataMember]
        public int AllowedBackInTimeRestore { get; set; }

        /// <summary>
        /// Each Allow flag from here down is an independent bool; the class does not derive any of
        /// them from Edition or LicenseType.
        /// </summary>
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

        /// <summary>
        /// These three subscription members are separate values; for example, a limit of 10 with 10
        /// assigned machines does not set SubscriptionLimitReached by itself.
        /// </summary>
        [DataMember]
        public int SubscriptionLimit { get; set; }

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

        [DataMember]
        public string SmaExpiryDate { get; set; }

        [DataMember]
        public string ExpiryDate { get; set; }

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
