/*
 * Data holder with no behavior that bundles V6 backup locations, credentials, user accounts and
 * the UserAccountLocations string pairs as enumerable fields.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Services.OffsiteServer.Library.Helpers.V7Migrate {
    public class V6MigrateConfig {
        public IEnumerable<BackupLocation> BackupLocations;
        public IEnumerable<Credential> Credential;

        public IEnumerable<UserAccount> UserAccounts;
        public IEnumerable<LannotoTuple<string, string>> UserAccountLocations;
    }
}
