/*
 * Returns the single master encryption key held in the config cache, with its key converted by
 * ToUnsecureString into a string-typed Key.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using System.Linq;
using System.Security;
using Host = Lannoto.Contracts.Data.ConfigCache.Host;
using License = Lannoto.Contracts.Data.ConfigCache.License;

namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class MasterEncryptionKeysRead : IMasterEncryptionKeysRead
    {
        private readonly IConfigCacheDatabase configurtationDatabase;

        public MasterEncryptionKeysRead(IConfigCacheDatabase configurtationDatabase)
        {
            this.configurtationDatabase = configurtationDatabase;
        }

        public MasterEncryptionKey Get()
        {
            // Only the first row is read; any further rows are ignored.
            var dbModel = this.configurtationDatabase.MasterEncryptionKey.FirstOrDefault();
            if (dbModel == null)
            {
                // An empty object rather than null, so callers get a result even when no key is
                // stored.
                return new MasterEncryptionKey();
            }
            else
            {
                return new MasterEncryptionKey
                {
                    ID = dbModel.Id,
                    Key = dbModel.Key.ToUnsecureString()
                };
            }
        }
    }
}
