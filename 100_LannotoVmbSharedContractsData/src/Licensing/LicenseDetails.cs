/*
 * Serializable snapshot of one license: its identity and verification state, edition and type,
 * trial, expiry, SMA and subscription dates, usage counts such as activations and guests, feature
 * switches for the capabilities it unlocks, sponsor display data, and deactivation and deletion
 * flags. Every member except KeyVersion is a plain data member with no validation, so limits such
 * as ActivationsUsed against ActivationsAllowed or SubscriptionAssignedVms against
 * SubscriptionLimit are not enforced here. Nullable members such as Verified, SmaActive and the
 * dates stay null until set.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
  [DataContract]
  public class LicenseDetails
  {
    [DataMember]
    public string LicenseId { get; set; }

    [DataMember]
    public bool? Verified { get; set; }

    /// <summary>
    /// If the license key is not verified / expired, use this to determine the reason: What could not be used about the license key?
    /// </summary>
    [DataMember]
    public CannotUseLicenseKeyReason CannotUseLicenseKeyReason { get; set; }

    [DataMember]
    public LicenseKeyEdition Edition { get; set; }

    [DataMember]
    public LicenseType Type { get; set; }
    
    [DataMember]
    public string TrialStartDateEncrypted { get; set; }
    
    [DataMember]
    public DateTime? TrialStartDate { get; set; }

    [DataMember]
    public DateTime? HciTrialEndDate { get; set; }

    [DataMember]
    public string LicenseKey { get; set; }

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

    [DataMember]
    public string ResolvedSponsorLogoPath { get; set; }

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

    /// <summary>
    /// Derived and not serialized: the major part of Version as a string, for example Version 4.2.1
    /// gives "4". It reads Version.Major directly, so it throws NullReferenceException when Version
    /// is null.
    /// </summary>
    public string KeyVersion
    {
      get
      {
        return Version.Major.ToString();
      }
    }

    /// <summary>
    /// Sole source of KeyVersion above.
    /// </summary>
    [DataMember]
    public Version Version { get; set; }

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

    [DataMember]
    public bool? SmaActive { get; set; }

    [DataMember]
    public DateTime? SmaExpiryDate { get; set; }

    [DataMember]
    public string SmaRenewalLink { get; set; }

    [DataMember]
    public DateTime? SubscriptionStartDate { get; set; }

    [DataMember]
    public int SubscriptionAssignedVms { get; set; }

    [DataMember]
    public int SubscriptionLimit { get; set; }

    [DataMember]
    public string TechnicalContact { get; set; }

    /// <summary>
    /// The license that is given by the distributors. 
    /// If there's an update from distributor, the limitation on this license will be updated to the limitation values set on the PUB.
    /// </summary>
    [DataMember]
    public bool DefaultLicense { get; set; }

    [DataMember]
    public bool AutoRenewOn { get; set; }

    [DataMember]
    public EndUserSubscriptionType SubscriptionType { get; set; }

    [DataMember]
    public SubscriptionStatus SubscriptionStatus { get; set; }

    [DataMember]
    public DateTime? ResetLicenseUsageAllowedAfter { get; set; }

    [DataMember]
    public int OversubscribedVMs { get; set; }

    [DataMember]
    public bool ShowModal { get; set; }

    [DataMember]
    public bool Deleted { get; set; }

    /// <summary>
    /// Notification email sent limits license to read-only mode. For ESD Subscription.
    /// </summary>
    [DataMember]
    public bool ExpiringSubscriptionNotificationSent { get; set; }

    /// <summary>
    /// Property to ensure Distributor licenses are renewable.
    /// </summary>
    [DataMember]
    public bool CanAutoRenew { get; set; }
  }
}
