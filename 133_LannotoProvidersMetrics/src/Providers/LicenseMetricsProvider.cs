/*
 * Turns each stored license into a type string and a maintenance status for the VmBackup payload.
 * Licenses are read in one unit of work, then mapped after it is disposed.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Metrics.Providers
{
    internal sealed class LicenseMetricsProvider
    {
        private readonly IConfig _config;

        public LicenseMetricsProvider(IConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public List<MetricLicenseDetails> GetLicenseDetails()
        {
            var licenseDetails = new List<MetricLicenseDetails>();
            IEnumerable<LicenseDetails> licenses;

            using (var uow = _config.GetConfigUow(true))
            {
                licenses = uow.Licenses.Get();
            }

            foreach (var license in licenses)
            {
                // The type is computed first because GetSmaStatus compares against it.
                string licenseType = GetLicenseType(license);
                var licenseDetail = new MetricLicenseDetails
                {
                    Type = licenseType,
                    SmaStatus = GetSmaStatus(license, licenseType)
                };
                licenseDetails.Add(licenseDetail);
            }

            return licenseDetails;
        }
        private string GetLicenseType(LicenseDetails license) 
        {
            // The Evaluation edition takes priority over both the SPLA2 flag and the stored type.
            if (license.Edition == LicenseKeyEdition.Evaluation)
            {
                return license.Edition.ToString();
            }
            if (license.Spla2) 
            {
                return LicenseType.SPLA2.ToString();
            }
            return license.Type.ToString();
        }

        private string GetSmaStatus(LicenseDetails license, string licenseType) 
        {
            // Only a PerpetualWithSMA license with a non-null SmaActive gets a date or Expired.
            // Every other license reports N/A.
            if (license.SmaActive != null && licenseType.Equals(LicenseType.PerpetualWithSMA.ToString()))
            {
                // An active license with a future expiry returns the expiry in its default string
                // form. An inactive license, or one whose expiry is missing or past, gives
                // Expired.
                if (license.SmaActive == true
                    && (license.SmaExpiryDate != null && license.SmaExpiryDate > DateTime.UtcNow)) 
                {
                    return license.SmaExpiryDate.ToString();
                }
                return "Expired";
            }
            return "N/A";
        }
    }
}
