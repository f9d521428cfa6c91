/*
 * Converts stored license information into the API's license brief, and answers a Free-edition
 * brief when there is none.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.PortalModels.CBLink.EndPoint;
using System;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers
{
    public static class LicenseMapper
    {
        public static LicenseDetailsBrief ToLicenseDetailsBrief(this LicenseInformation license)
        {
            var minimal = new LicenseDetailsBrief
            {
                LicenseKeyEdition = KeyEdition.Free
            };
            // A null license gives a brief holding only the Free edition, with every other field
            // left at its default.
            if (license == null) return minimal;
            // TrialExpiryDate is set only for Trial keys; any other edition gets null even when
            // ExpiresOn has a value.
            return new LicenseDetailsBrief
            {
                IsRegisteredOnCmc = license.IsEpmRegistered,
                LicenseKey = license.LicenseKey,
                LicenseKeyEdition = license.Edition,
                TrialExpiryDate = license.Edition == KeyEdition.Trial ? license.ExpiresOn : (DateTime?)null
            };
        }
    }
}
