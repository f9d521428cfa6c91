/*
 * Validates signed license keys and turns them into LicenseInformation for activation. ActivateKey
 * may swap the supplied key for one from the configuration override, then hands it to DecryptKey.
 * DecryptKey decrypts the key to JSON, deserializes a License, and checks its edition, its major
 * version against the running service, and its expiry before copying the fields across. Callers
 * learn whether the key can be used from the CannotUseLicenseKeyReason out parameter, not from
 * whether the result is null.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Data.Overrides;
using Lannoto.PortalModels.CBLink.EndPoint;
using System;

namespace Lannoto.EndPointBackup.Providers.Licensing
{
    public class LicensingProvider : BaseComponent
    {
        private static readonly object _lock = new object();
        private static LicensingProvider Instance;
        public LicensingProvider() : base("Licensing") { }

        /// <summary>
        /// Creates the shared instance on first use with double-checked locking: the outer null
        /// test avoids taking the lock once the instance exists, and the inner test stops two
        /// racing threads from each constructing one.
        /// </summary>
        public static LicensingProvider GetInstance()
        {
            if (Instance == null)
            {
                lock (_lock)
                {
                    if (Instance == null)
                    {
                        Instance = new LicensingProvider();
                    }
                }
            }

            return Instance;
        }

        /// <summary>
        /// Returns the DecryptKey result, which is null when a check rejects the key. If an
        /// exception escapes, it returns the input as it stood at that point. Only a failureReason
        /// of ReadyToActivate means the returned information is usable.
        /// </summary>
        public LicenseInformation ActivateKey(LicenseInformation licenseInformation,
            string signedKey, out CannotUseLicenseKeyReason failureReason)
        {
            failureReason = CannotUseLicenseKeyReason.Invalid;

            try
            {
                Logger.Info("Attempting to activate key...", this);

                ConfigurationOverride overrides = Utilities.GetConfigurationOverride();
                if (overrides != null)
                {
                    // A non-empty LicenseForActivation in the override always wins over the
                    // caller's signedKey.
                    if (!String.IsNullOrEmpty(overrides.LicenseForActivation))
                    {
                        signedKey = overrides.LicenseForActivation;
                    }
                }

                licenseInformation = DecryptKey(signedKey, licenseInformation, out failureReason);

                if (licenseInformation != null && failureReason == CannotUseLicenseKeyReason.ReadyToActivate)
                {
                    Logger.Info(
                        $"Key decrypted successfully. Saving license key: {Utilities.MaskExceptFirstCharacters(licenseInformation.LicenseKey, 4, false)}",
                        this);
                }
                else
                {
                    Logger.Warn($"Failed to decrypt license information. Reason: {failureReason}", this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to activate key.", ex, this);
            }

            return licenseInformation;
        }

        /// <summary>
        /// Resets the license fields in place on the caller's object. Free_Ep_Limit is left
        /// unchanged.
        /// </summary>
        public void ClearLicense(LicenseInformation licenseInformation)
        {
            licenseInformation.Edition = KeyEdition.Unknown;
            licenseInformation.ExpiresOn = null;
            licenseInformation.LicenseKey = String.Empty;
            licenseInformation.VersionCode = String.Empty;
            licenseInformation.UniqueId = String.Empty;
            licenseInformation.Qty = String.Empty;
        }

        /// <summary>
        /// Each failed check returns null and leaves failureReason as Invalid. If an exception is
        /// caught, the partly filled new object is returned instead, still with Invalid.
        /// </summary>
        public LicenseInformation DecryptKey(string signedLicenseKey, LicenseInformation currentLicenseInfo,
            out CannotUseLicenseKeyReason failureReason)
        {
            failureReason = CannotUseLicenseKeyReason.Invalid;
            LicenseInformation licenseInfo = new LicenseInformation();

            try
            {
                string decryptedLicenseKey = Utilities.DecryptKeyToString(signedLicenseKey);

                if (String.IsNullOrEmpty(decryptedLicenseKey))
                {
                    return null;
                }

                License license = Newtonsoft.Json.JsonConvert.DeserializeObject<License>(decryptedLicenseKey);

                // This rejects values that are not members of KeyEdition, such as numbers cast
                // from JSON, as well as the explicit Unknown value.
                if (!Enum.IsDefined(typeof(KeyEdition), license.Edition) || license.Edition == KeyEdition.Unknown)
                {
                    Logger.Error($"ALTERR_LICENSINGPROVIDER_003 - Edition unknown. License key edition: {license.Edition}", this);
                    return null;
                }

                if (!IsVersionCodeValid(license.VersionCode))
                {
                    Logger.Error($"ALTERR_LICENSINGPROVIDER_004 - Version code check mismatch. License key version: {license.VersionCode}", this);
                    return null;
                }

                if (license.ExpiresOn.HasValue)
                {
                    // Only the dates are compared, in UTC, so a key that expires on today's UTC
                    // date is still accepted.
                    if (license.ExpiresOn.Value.Date < DateTime.UtcNow.Date)
                    {
                        Logger.Error($"ALTERR_LICENSINGPROVIDER_005 - License key expiry date: {license.ExpiresOn.Value.Date}", this);
                        return null;
                    }
                }

                if (license != null)
                {
                    licenseInfo.ExpiresOn = license.ExpiresOn;
                    licenseInfo.Edition = license.Edition;
                    licenseInfo.Qty = license.Qty;
                    licenseInfo.UniqueId = license.UniqueID;
                    licenseInfo.VersionCode = license.VersionCode;
                    // This stores the signed key as received, not the decrypted JSON, so the saved
                    // value can be passed through DecryptKey again later.
                    licenseInfo.LicenseKey = signedLicenseKey;
                    licenseInfo.Free_Ep_Limit = license.free_ep_limit;
                }
                else
                {
                    Logger.Error($"ALTERR_LICENSINGPROVIDER_003 - License key object is null nothing to map.", this);
                    return null;
                }

                // This is set only after every check has passed and the fields are copied. It is
                // the one path that yields ReadyToActivate.
                failureReason = CannotUseLicenseKeyReason.ReadyToActivate;
            }
            catch (Exception ex)
            {
                Logger.Error("Error when executing DecryptKey.", ex, this);
            }

            return licenseInfo;
        }


        /// <summary>
        /// The license must be for the product's current major version or a newer one. For example,
        /// with a service version of "7.2.1" the product major is 7, so a version code of "8" or
        /// "7" passes and "6" fails. A non-numeric code or service version throws inside the try,
        /// is logged, and counts as invalid.
        /// </summary>
        private bool IsVersionCodeValid(string versionCode)
        {
            bool isValid = false;

            try
            {
                int productVerMajor = Int32.Parse(Utilities.GetServiceVersion().Split(new[] { '.' })[0]);
                int licensedVerMajor = Int32.Parse(versionCode);

                if (licensedVerMajor >= productVerMajor)
                {
                    isValid = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to compared version code to product version", ex, this);
            }
            return isValid;
        }
    }
}
