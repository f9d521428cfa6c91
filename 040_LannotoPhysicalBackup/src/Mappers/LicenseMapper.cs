/*
 * Turns stored license information into the API license brief, and falls back to a Free-edition
 * brief when there is no license.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class LicenseMapper
    {
        public static LicenseDetailsBrief ToLicenseDetailsBrief(this LicenseInformation license)
        {
            var defaultLicenseDetails = new LicenseDetailsBrief
            {
                LicenseKeyEdition   = KeyEditions.Free
            };

            // A missing license is reported as Free, with every other field left at its default.
            if (license == null)
            {
                return defaultLicenseDetails;
            }

            // The expiry date is exposed only for the Evaluation and Expired editions; for any
            // other edition TrialExpiryDate is null. The cast gives both branches of the
            // conditional the same nullable type.
            var liceseDetails = new LicenseDetailsBrief
            {
                IsRegisteredOnCmc   = license.IsAPBRegistered,
                LicenseKey          = license.LicenseKey,
                LicenseKeyEdition   = license.Edition,
                TrialExpiryDate     = license.Edition == KeyEditions.Evaluation ||
                                      license.Edition == KeyEditions.Expired
                                        ? license.ExpiresOn
                                        : (System.DateTime?) null
            };

            return liceseDetails;
        }
    }
}
