/*
 * Reads licenses from the config cache, either by key, as a full list, or through the LicenseKeyFk
 * of a host. Matches are mapped to LicenseDetails with ToLicense.
 */
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.License;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class LicensesRead : ILicensesRead
    {
        private readonly IConfigCacheDatabase configCacheDatabase;

        public LicensesRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null)
            {
                throw new ArgumentNullException(nameof(configCacheDatabase));
            }
            this.configCacheDatabase = configCacheDatabase;
        }

        public LicenseDetails Get(string licenseKey, bool licenseIsMarkedAsDeleted = false)
        {
            // The key is matched ignoring case. Deleted must equal the flag exactly, so the
            // default finds only live licenses and true finds only deleted ones.
            return configCacheDatabase.License.FirstOrDefault(f => f.LicenseKey.Equals(licenseKey, StringComparison.InvariantCultureIgnoreCase) 
                                                                    && f.Deleted == licenseIsMarkedAsDeleted).ToLicense();
        }

        public IEnumerable<LicenseDetails> Get(bool includeDeleted = false)
        {
            // When includeDeleted is false, only rows with Deleted == false pass.
            return configCacheDatabase.License.Where(x => includeDeleted ? true : x.Deleted == false).Select(s => s.ToLicense()).ToList();
        }
    

        public LicenseDetails GetByHostId(string hostId)
        {
            var host = configCacheDatabase.Host.FirstOrDefault(h => h.Id == hostId);
            // Returns null when the host, whose removed flag is not checked, is missing or has no
            // license. Otherwise it passes LicenseKeyFk to Get as the key, so only a non-deleted
            // license matches.
            return host == null || string.IsNullOrEmpty(host.LicenseKeyFk) ? null : Get(host.LicenseKeyFk);
        }
}
}
