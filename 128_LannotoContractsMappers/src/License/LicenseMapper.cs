/*
 * Converts license data both ways between the shared LicenseDetails contract and the config-cache
 * License entity. Both extension methods are named ToLicense, so the direction follows from the
 * static type of the receiver. Each field is assigned as is, with no conversion or validation.
 * Only the cache entity has an Id, and it is filled from the license key, so a round trip rebuilds
 * Id from LicenseKey. The two methods treat null input differently, as noted on each.
 */
using System;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Mappers.License
{
    /// <summary>
    /// Any property added to either license type has to be added to both initializers by hand, or
    /// it is silently dropped in that direction.
    /// </summary>
    public static class LicenseMapper
    {
        /// <summary>
        /// Builds a cache License from license details. There is no null check, so a null receiver
        /// throws NullReferenceException on the first property read.
        /// </summary>
        public static Data.ConfigCache.License ToLicense(this LicenseDetails license)
        {
            // Id and LicenseKey both get the license key, so the cache entry is keyed by that
            // string. Two details objects with the same key map to entities with the same Id.
            return new Data.ConfigCache.License
            {
                Id = license.LicenseKey,
                LicenseKey = license.LicenseKey,
                ActivationsAllowed = license.ActivationsAllowed,
                Edition = license.Edition,
                AllowCentralManagementConsole = license.AllowCentralManagementConsole,
                AllowCloudBackup = license.AllowCloudBackup,
                AllowCloudManagementConsole = license.AllowCentralManagementConsole,
                AllowClusterSupport = license.AllowClusterSupport,
                AllowDeduplication = license.AllowDeduplication,
                AllowEncryption = license.AllowEncryption,
                AllowExchangeRestore = license.AllowExchangeRestore,
                AllowFileLevelRestore = license.AllowFileLevelRestore,
                AllowInstantBoot = license.AllowInstantBoot,
                AllowOffsiteCopies = license.AllowOffsiteCopies,
                AllowRestoreAs = license.AllowRestoreAs,
                AllowRestoreImport = license.AllowRestoreImport,
                AllowedBackInTimeRestore = license.AllowedBackInTimeRestore,
                AllowedGuests = license.AllowedGuests,
                CannotUseLicenseKeyReason = license.CannotUseLicenseKeyReason,
                Deactivated = license.Deactivated,
                DeactivationDate = license.DeactivationDate,
                ExpiryDate = license.ExpiryDate,
                Version = license.Version,
                OfflineMode = license.OfflineMode,
                ResolvedSponsorLogoPath = license.ResolvedSponsorLogoPath,
                TechnicalContact = license.TechnicalContact,
                DefaultLicense = license.DefaultLicense,
                SignedLicenseKey = license.SignedLicenseKey,
                SubscriptionStartDate = license.SubscriptionStartDate,
                ExpiringSubscriptionNotificationSent = license.ExpiringSubscriptionNotificationSent,
                SubscriptionLimit = license.SubscriptionLimit,
                ResetLicenseUsageAllowedAfter = license.ResetLicenseUsageAllowedAfter,
                Spla = license.Spla,
                Spla2 = license.Spla2,
                SponserText = license.SponserText,
                SponserUrl = license.SponserUrl,
                SponsorLogo = license.SponsorLogo,
                SubscriptionType = license.SubscriptionType,
                SubscriptionStatus = license.SubscriptionStatus,
                SubscriptionAssignedVms = license.SubscriptionAssignedVms,
                RefreshKeyExpiryDate = license.RefreshKeyExpiryDate,
                TrialStartDate = license.TrialStartDate,
                ValidTill = license.ValidTill,
                LicenseId = license.LicenseId,
                HciTrialEndDate = license.HciTrialEndDate,
                AllowCdp = license.AllowCdp,
                AllowGfs = license.AllowGfs,
                AutoRenewOn = license.AutoRenewOn,
                ShowModal = license.ShowModal,
                CanAutoRenew = license.CanAutoRenew
            };
        }

        /// <summary>
        /// Builds LicenseDetails back from a cache License. No Id is copied, because the details
        /// type carries only LicenseKey.
        /// </summary>
        public static LicenseDetails ToLicense(this Data.ConfigCache.License license)
        {
            // A missing cache entry gives null rather than an exception, so callers can pass a
            // lookup result straight through and must check for null themselves.
            if (license == null)
            {
                return null;
            }

            // The field order here differs from the other method, but each assignment matches by
            // name, so order has no effect on the result.
            return new LicenseDetails()
            {
                LicenseKey = license.LicenseKey,
                ActivationsAllowed = license.ActivationsAllowed,
                Edition = license.Edition,
                AllowCentralManagementConsole = license.AllowCentralManagementConsole,
                AllowCloudBackup = license.AllowCloudBackup,
                AllowCloudManagementConsole = license.AllowCentralManagementConsole,
                AllowClusterSupport = license.AllowClusterSupport,
                AllowDeduplication = license.AllowDeduplication,
                AllowEncryption = license.AllowEncryption,
                AllowExchangeRestore = license.AllowExchangeRestore,
                AllowFileLevelRestore = license.AllowFileLevelRestore,
                AllowInstantBoot = license.AllowInstantBoot,
                AllowOffsiteCopies = license.AllowOffsiteCopies,
                AllowRestoreAs = license.AllowRestoreAs,
                AllowRestoreImport = license.AllowRestoreImport,
                AllowedBackInTimeRestore = license.AllowedBackInTimeRestore,
                AllowedGuests = license.AllowedGuests,
                CannotUseLicenseKeyReason = license.CannotUseLicenseKeyReason,
                Deactivated = license.Deactivated,
                DeactivationDate = license.DeactivationDate,
                ExpiryDate = license.ExpiryDate,
                Version = license.Version,
                OfflineMode = license.OfflineMode,
                ResolvedSponsorLogoPath = license.ResolvedSponsorLogoPath,
                TechnicalContact = license.TechnicalContact,
                DefaultLicense = license.DefaultLicense,
                SignedLicenseKey = license.SignedLicenseKey,
                SubscriptionStartDate = license.SubscriptionStartDate,
                SubscriptionLimit = license.SubscriptionLimit,
                ExpiringSubscriptionNotificationSent = license.ExpiringSubscriptionNotificationSent,
                Spla = license.Spla,
                Spla2 = license.Spla2,
                SponserText = license.SponserText,
                SponserUrl = license.SponserUrl,
                SponsorLogo = license.SponsorLogo,
                ShowModal = license.ShowModal,
                RefreshKeyExpiryDate = license.RefreshKeyExpiryDate,
                LicenseId = license.LicenseId,
                SubscriptionAssignedVms = license.SubscriptionAssignedVms,
                SubscriptionStatus = license.SubscriptionStatus,
                SubscriptionType = license.SubscriptionType,
                ResetLicenseUsageAllowedAfter = license.ResetLicenseUsageAllowedAfter,
                ValidTill = license.ValidTill,
                TrialStartDate = license.TrialStartDate,
                HciTrialEndDate = license.HciTrialEndDate,
                AllowCdp = license.AllowCdp,
                AllowGfs = license.AllowGfs,
                AutoRenewOn = license.AutoRenewOn,
                CanAutoRenew = license.CanAutoRenew
            };
        }
    }
}
