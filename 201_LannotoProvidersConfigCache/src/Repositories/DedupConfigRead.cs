/*
 * Reads the dedup service configuration from the injected config cache database and converts it
 * through DedupMapper.
 */
namespace Lannoto.Providers.Config.Cache.Repositories
{
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Mappers.Dedup;
    using System;

    /// <inheritdoc />
    public class DedupConfigRead : IDedupConfigRead
    {
        #region Private fields
        private readonly IConfigCacheDatabase configCacheDatabase;
        #endregion


        public DedupConfigRead(IConfigCacheDatabase configCacheDatabase)
        {
            // Failing fast on null lets Get use the field without checking.
            if (configCacheDatabase == null)
                throw new ArgumentNullException(nameof(configCacheDatabase));

            this.configCacheDatabase = configCacheDatabase;
        }

        /// <inheritdoc />
        public DedupService Get()
        {
            // The property is read again on each call, so results follow the database's current
            // value.
            return DedupMapper.ToDedupService(this.configCacheDatabase.DedupService);
        }
    }
}
