using System;
using System.Runtime.Serialization;
using Lannoto.Resources.Strings;

namespace Lannoto.Contracts.Data.Licensing
{
    /// <summary>
    /// Licence state exchanged between services, covering identity, validity dates, activation
    /// counts, feature flags and subscription data.
    /// </summary>
    [DataContract]
    public class LicenseDetails
    {
        [DataMember]
        public string LicenseId { get; set; }

        /// <summary>
        /// Nullable so that "not yet verified" stays distinct from a failed verification.
        /// </summary>
        [DataMember]
        public bool? Verified { get; set; }

        [DataMember]
        public CannotUseLicenseKeyReason CannotUseLicenseKeyReason { get; set; }

        [DataMember]
        public LicenseKeyEdition Edition { get; set; }

        [DataMember]
        public LicenseType Type { get; set; }

        [DataMember]
        public string TrialStartDateEncrypted { get; set; }

        /// <summary>
        /// Nullable dates mean "not set"; readers must check HasValue before comparing.
        /// </summary>
        [DataMember]
        public DateTime? TrialStartDate { get; set; }

        [DataMember]
        public DateTime? HciTrialEndDate { get; set; }

        /// <summary>
        /// DO NOT USE OUTSIDE NON-LICENSING CODE
        /// Instead use the 'Signed_License_Key', which is this unsigned_license_key key combined with the signature from activate appliance command
        /// </summary>
        [DataMember]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Key combined with its activation signature; use this one outside licensing code.
        /// </summary>
        [DataMember]
        public string SignedLicenseKey { get; set; }

        [DataMember]
        public string SponserText { get; set; }

        [DataMember]
        public string SponserUrl { get; set; }

        [DataMember]
        public string SponsorLogo { get; set; }

        [DataMember]
        public DateTime? ValidTill { get; set; }

        [DataMember]
        public DateTime? ExpiryDate { get; set; }

        [DataMember]
        public DateTime? RefreshKeyExpiryDate { get; set; }

        /// <summary>
        /// This is where the product will save the sponsor logo found in standard storage that we
        /// </summary>
        [DataMember]
        public string ResolvedSponsorLogoPath { get; set; }

        /// <summary>
        /// Counts default to 0 when absent from the message, which reads the same as "none
        /// allowed".
        /// </summary>
        [DataMember]
        public int ActivationsAllowed { get; set; }

        [DataMember]
        public int ActivationsUsed { get; set; }

        [DataMember]
        public int AllowedGuests { get; set; }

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
        public bool AllowExchangeRestore { get; set; }

        [DataMember]
        public bool AllowOffsiteCopies { get; set; }

        [DataMember]
        public bool AllowCentralManagementConsole { get; set; }

        [DataMember]
        public bool AllowDeduplication { get; set; }

        [DataMember]
        public bool AllowInstantBoot { get; set; }

        [DataMember]
        public bool AllowCloudManagementConsole { get; set; }

        [DataMember]
        public bool AllowCloudBackup { get; set; }

        [DataMember]
        public string KeyVersion { get; set; }
        
        [DataMember]
        public bool Deactivated { get; set; }
        
        [DataMember]
        public DateTime? DeactivationDate { get; set; }

        [DataMember]
        public bool Spla { get; set; }
        
        [DataMember]
        public bool Spla2 { get; set; }
        
        [DataMember]
        public bool OfflineMode { get; set; }
        
        [DataMember]
        public bool AllowCdp { get; set; }
        
        [DataMember]
        public bool AllowGfs { get; set; }

        /// <summary>
        /// Null when support and maintenance state is unknown, as opposed to known inactive.
        /// </summary>
        [DataMember]
        public bool? SmaActive { get; set; }

        [DataMember]
        public DateTime? SmaExpiryDate { get; set; }

        [DataMember]
        public string SmaRenewalLink { get; set; }

        [DataMember]
        public DateTime? SubscriptionStartDate { get; set; }

        /// <summary>
        /// Current assigned machines against SubscriptionLimit. OversubscribedVMs reports any
        /// excess separately.
        /// </summary>
        [DataMember]
        public int SubscriptionAssignedVms { get; set; }

        [DataMember]
        public int SubscriptionLimit { get; set; }

        [DataMember]
        public string TechnicalContact { get; set; }

        [DataMember]
        public bool DefaultLicense { get; set; }

        [DataMember]
        public bool AutoRenewOn { get; set; }

        [DataMember]
        public EndUserSubscriptionType SubscriptionType { get; set; }

        [DataMember]
        public SubscriptionStatus SubscriptionStatus { get; set; }

        /// <summary>
        /// If the Subscription Status is AutoRenewingOnPreviousEndDate (i.e. the subscription was not migrated from old infrastructure)
        /// do not allow license usage reset until this date is over
        /// </summary>
        [DataMember]
        public DateTime? ResetLicenseUsageAllowedAfter { get; set; }

        /// <summary>
        /// Number of VMs over subscribed (DataCenterAPI says,but currently it's a gut feeling)
        /// </summary>
        [DataMember]
        public Int32 OversubscribedVMs { get; set; }

        /// <summary>
        /// This parameter is used to show modal window in HCI
        /// </summary>
        [DataMember]
        public bool ShowModal { get; set; }

        /// <summary>
        /// This parameter is used to clear old temporary license in HCI
        /// </summary>
        [DataMember]
        public bool Deleted { get; set; }

        [DataMember]
        public bool ExpiringSubscriptionNotificationSent { get; set; }

        /// <summary>
        /// Used by "ShowModal" in hci modals
        /// </summary>
        [DataMember]
        public bool CanAutoRenew { get; set; }
	}
}
