/*
 * Gathers licensing operations: verifying signed keys, generating trial keys, activation and
 * call-home reports, and update checks. It also covers blacklist, SMA and SPLA checks, renewal
 * links and auto-renew, and subscription validation and usage reset. When a key cannot be used,
 * the reason comes back as a CannotUseLicenseKeyReason out value beside the LicenseDetails result.
 */
using Lannoto.Contracts.Data.Licensing;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Contracts.Data.Updates;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using ProductPollingActionType = Lannoto.Vmb.SharedContracts.Data.Licensing.ProductPollingActionType;

namespace Lannoto.Contracts.Interfaces.Licensing {
    
    public interface ILicensing {

        /// <summary>
        /// DownloadId is the only settable property on this interface.
        /// </summary>
        string DownloadId { get; set; }

        /// <summary>
        /// deactivated and deactivationDate describe the key's deactivation. The date is nullable,
        /// so it can be absent.
        /// </summary>
        void VerifyLicenseKey(
            string signedLicenseKey,
            bool deactivated,
            System.DateTime? deactivationDate,
            out LicenseDetails licenseDetails,
            out CannotUseLicenseKeyReason failureReason);

        void GenerateTrialKey(out LicenseDetails licenseDetails);

        /// <summary>
        /// Overload of GenerateTrialKey that takes an explicit expiry date. The overload above
        /// takes none.
        /// </summary>
        void GenerateTrialKey(System.DateTime expiryDate, out LicenseDetails licenseDetails);
        /// <summary>
        /// Takes the host type as an int and the product version as a string, along with the
        /// license key and both install ids.
        /// </summary>
        bool SafeActivateLicenseKeyAsync(ProductPollingActionType actionType, string trackingCode, int hostType, string productVersion, string licenseKey, string installId, string hostInstallId);

        /// <summary>
        /// Reports a CBT check (the product and the job's comparison details) in the background;
        /// false when it could not be started.
        /// </summary>
        bool SafeCbtCallHomeAsync(Lannoto.Contracts.Data.CBT.CbtProductDetailsCallHomeInfo productDetailsCallHome, Lannoto.Contracts.Data.CBT.CbtJobDetailsCallHomeInfo jobDetailsCallHome);

        /// <summary>
        /// Takes a request brief plus the host OS types that were added, and returns a list of
        /// CheckForUpdateDetails.
        /// </summary>
        List<CheckForUpdateDetails> CheckForUpdate(CheckForUpdateRequestBrief information, IEnumerable<string> addedHostOsTypes);

        bool IsSplaLicenseDeactivatedCallHome(string licenseKey);

        SmaLicenseCheckResultApBrief SafeSmaExpiryCheck(List<SmaLicenseApBrief> licenses);

        /// <summary>
        /// Input and output are lists of the same blacklist check brief type.
        /// </summary>
        List<WelleRix.Contracts.Dto.PublicApi.Licensing.BlacklistLicenseCheckBrief> BlackListLicensesCheck(List<WelleRix.Contracts.Dto.PublicApi.Licensing.BlacklistLicenseCheckBrief> licenses);

        LicensingUrls GetLicensingUrls(List<LicenseDetails> licenseDetails, CustomerEntityType customerType);

        string GetLicensingRenewUrl(LicenseDetails licenseDetails);

        bool ToggleAutoRenew(string subscriptionLicenseKey);

        /// <summary>
        /// Returns the details and also sets failureReason through an out parameter, as
        /// VerifyLicenseKey does.
        /// </summary>
        LicenseDetails ValidateSubscriptionLicense(ValidateLicenseDetails validateLicenseDetails, out CannotUseLicenseKeyReason failureReason);

        System.DateTime ResetSubscriptionLicenseUsage(string subscriptionLicenseKey);

        bool IsLicenseBlackListed(string subscriptionLicenseKey);

        /// <summary>
        /// Takes a System.Version, so the check is made against a structured version rather than a
        /// string.
        /// </summary>
        bool IsLicenseKeyValidForThisBuild(System.Version licenseVersion);

        bool RetrieveVellarelLinks();

        CustomerEntityType GetCustomerEntityType();
    }
}
