using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Data.Overrides;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Config;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Providers.Licensing
{
    /// <summary>
    /// Activates, checks and removes the service's licence, which the configuration keeps. The
    /// licence authority's key format and verification key are not part of this build, so no
    /// signed key verifies: every activation is refused.
    /// </summary>
    public class LicensingProvider : BaseComponent
    {
        private static readonly object instanceLock = new object();
        private static LicensingProvider instance;

        /// <summary>
        /// Raised with the new licence whenever it is activated, renewed or removed.
        /// </summary>
        public static EventHandler<LicenseInformation> LicenseChangeEvent;

        /// <summary>
        /// The console connection, asked for the latest subscription key on each licence check.
        /// </summary>
        public static ICmcClient cmcClient;

        public LicensingProvider() : base(ComponentNames.Licensing)
        {
        }

        public static LicensingProvider GetInstance()
        {
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new LicensingProvider();
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// A licence is valid while it has a key, a known edition and no past expiry date.
        /// </summary>
        public bool IsLicenseValid()
        {
            var license = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
            return license != null && !string.IsNullOrEmpty(license.LicenseKey)
                   && license.Edition != KeyEditions.LANNOTO_PHYSICALBACKUP_UNKNOWN && license.Edition != KeyEditions.Expired
                   && (!license.ExpiresOn.HasValue || license.ExpiresOn.Value.Date >= DateTime.UtcNow.Date);
        }

        /// <summary>
        /// The free edition backs up and restores locally only: offsite operations are not open
        /// to it.
        /// </summary>
        public bool IsLimitedByFreeware(JobOperationTypes jobOperationType)
        {
            var license = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
            return license?.Edition == KeyEditions.Free
                   && (jobOperationType == JobOperationTypes.OffsiteCopy || jobOperationType == JobOperationTypes.OffsiteRestore);
        }

        /// <summary>
        /// Takes the console's latest subscription key when there is one (an empty key removes the
        /// licence), marks an expired licence, and tells whether the licence is valid.
        /// </summary>
        public bool LicenseCheck()
        {
            try
            {
                var brief = cmcClient?.Licensing?.RetrieveLatestSubscriptionBasedLicenseKey();
                if (brief != null)
                {
                    if (string.IsNullOrEmpty(brief.Key))
                    {
                        RemoveLicense();
                    }
                    else
                    {
                        ActivateKey(brief.Key, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Could not get the subscription key from the console.", e, this);
            }

            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var license = config.GetLicenseInformation();
            if (!IsLicenseValid() && license != null && !string.IsNullOrEmpty(license.LicenseKey) && license.Edition != KeyEditions.Expired)
            {
                license.Edition = KeyEditions.Expired;
                license.CannotUseLicenseKeyReason = CannotUseLicenseKeyReason.Expired;
                Save(config, license);
            }

            var valid = IsLicenseValid();
            Logger.Info($"Licence check: {(valid ? "valid" : "not valid")}.", this);
            return valid;
        }

        /// <summary>
        /// Verifies the signed key and, when it is usable, stores it as the licence.
        /// </summary>
        public CannotUseLicenseKeyReason ActivateKey(string signedLicense, bool fromCMC)
        {
            var overrides = Utilities.GetConfigurationOverride();
            if (!string.IsNullOrEmpty(overrides?.LicenseForActivation))
            {
                signedLicense = overrides.LicenseForActivation;
            }

            var key = Verify(signedLicense);
            if (key == null)
            {
                Logger.Warn("Licence key rejected: it does not verify.", this);
                return CannotUseLicenseKeyReason.InvalidKey;
            }

            if (key.ExpiresOn.HasValue && key.ExpiresOn.Value.Date < DateTime.UtcNow.Date)
            {
                return CannotUseLicenseKeyReason.Expired;
            }

            if (!int.TryParse(key.VersionCode, out var licensedMajor) || licensedMajor < Version.Parse(Utilities.GetServiceVersion()).Major)
            {
                return CannotUseLicenseKeyReason.WrongProductVersion;
            }

            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var license = config.GetLicenseInformation() ?? new LicenseInformation();
            license.LicenseKey = signedLicense;
            license.UniqueId = key.UniqueID;
            license.ExpiresOn = key.ExpiresOn;
            license.VersionCode = key.VersionCode;
            license.Qty = key.Qty;
            license.Edition = key.Edition;
            license.CannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
            Save(config, license);
            Logger.Info($"Licence activated{(fromCMC ? " from the console" : "")}: {key.Edition}.", this);
            return CannotUseLicenseKeyReason.None;
        }

        public void RemoveLicense()
        {
            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var license = config.GetLicenseInformation() ?? new LicenseInformation();
            license.LicenseKey = string.Empty;
            license.UniqueId = string.Empty;
            license.ExpiresOn = null;
            license.VersionCode = string.Empty;
            license.Qty = string.Empty;
            license.Edition = KeyEditions.LANNOTO_PHYSICALBACKUP_UNKNOWN;
            Save(config, license);
            Logger.Info("Licence removed.", this);
        }

        /// <summary>
        /// Asks the update service named in the configuration override for the latest version.
        /// Without one, no update is found.
        /// </summary>
        public bool CheckForUpdate(bool autoCheck, string productVersion, out CheckForUpdateDetails updateDetails)
        {
            updateDetails = new CheckForUpdateDetails { LatestVersion = productVersion };
            ConfigurationOverride overrides = Utilities.GetConfigurationOverride();
            if (string.IsNullOrEmpty(overrides?.UrlCheckForUpdate))
            {
                return false;
            }

            var request = (HttpWebRequest)WebRequest.Create(overrides.UrlCheckForUpdate);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers.Add("x-api-key", overrides.XApiKeyCheckForUpdate ?? "");
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new CheckForUpdateRequest
            {
                CurrentVersion = productVersion,
                AutomaticCheckForUpdates = autoCheck
            }));
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                updateDetails = JsonConvert.DeserializeObject<CheckForUpdateDetails>(reader.ReadToEnd()) ?? updateDetails;
            }

            return updateDetails.UpdateAvailable
                   && Version.TryParse(updateDetails.LatestVersion, out var latest) && Version.TryParse(productVersion, out var current) && latest > current;
        }

        /// <summary>
        /// The licence inside a signed key. The licence authority's verification is not part of
        /// this build, so no key verifies and the result is always null.
        /// </summary>
        internal static APBLicenseKeyObject Verify(string signedLicense)
        {
            return null;
        }

        private void Save(IConfigFile config, LicenseInformation license)
        {
            config.UpdateLicenseInformation(license);
            ConfigProvider.GetInstance().UpdateSettings(config, true);
            LicenseChangeEvent?.Invoke(this, license);
        }
    }
}
