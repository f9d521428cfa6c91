/*
 * Maps each config repository interface type to a delegate that builds the matching concrete
 * repository from a database context and a database. Every delegate captures the same repository
 * provider, so each repository it builds is handed that provider. RepositoryProvider creates this
 * factory with itself and calls GetRepositoryFactory when it has no cached instance and no factory
 * of its own. A lookup for an unregistered type returns null and leaves the decision to the
 * caller. The four aliased usings pin IBackupLocations, IClusters, IDataVerificationSettings and
 * IGlobals to the offsite server config namespace, so those are the types used as keys.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using IBackupLocations = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IBackupLocations;
using IClusters = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IClusters;
using IDataVerificationSettings = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IDataVerificationSettings;
using IGlobals = Lannoto.Contracts.OffsiteServer.Interfaces.Config.IGlobals;

namespace Lannoto.Providers.OffsiteServer.Config.Factories
{
    public class RepositoryFactory
    {
        /// <summary>
        /// Keyed by the exact interface type requested. Each value builds a new instance on every
        /// call and returns it as object, so the caller casts it to that interface.
        /// </summary>
        private readonly IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> repositoryFactories;

        /// <summary>
        /// Uses the built-in registrations, with every repository bound to this provider.
        /// </summary>
        public RepositoryFactory(IRepositoryProvider repositoryProvider)
        {
            this.repositoryFactories = GetConfigRepositoryFactories(repositoryProvider);
        }

        /// <summary>
        /// Uses the given dictionary as it stands and does not copy it. Later changes to it change
        /// what this factory returns, and a null dictionary fails only at the first lookup.
        /// </summary>
        public RepositoryFactory(IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> factories)
        {
            this.repositoryFactories = factories;
        }


        /// <summary>
        /// TryGetValue leaves the out value at its default when the key is absent, so an
        /// unregistered T gives null rather than an exception. Matching is on the exact Type, with
        /// no base or interface fallback.
        /// </summary>
        public Func<IDatabaseContext, IDatabase, object> GetRepositoryFactory<T>()
        {
            repositoryFactories.TryGetValue(typeof(T), out Func<IDatabaseContext, IDatabase, object> factory);

            return factory;
        }

        /// <summary>
        /// Each lambda closes over repositoryProvider, so that provider is passed into every
        /// repository this table builds.
        /// </summary>
        private static IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> GetConfigRepositoryFactories(IRepositoryProvider repositoryProvider )
        {
            return new Dictionary<Type, Func<IDatabaseContext, IDatabase, object>>
                   {
                       {
                           typeof(IUserAccounts), (dbContext, database) => new Repositories.UserAccounts(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IBackupLocations), (dbContext, database) => new Repositories.BackupLocations(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IUserAccountLocations), (dbContext, database) => new Repositories.UserAccountLocations(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IEntityRetentionPolicies), (dbContext, database) => new Repositories.EntityRetentionPolicies(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(ICredentials), (dbContext, database) => new Repositories.Credentials(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IProtectedDatas), (dbContext, database) => new Repositories.ProtectedDatas(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IGlobals), (dbContext, database) => new Repositories.Globals(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IDataVerificationSettings),
                           (dbContext, database) => new Repositories.DataVerificationSettings(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IClusters), (dbContext, database) => new Repositories.Clusters(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IReplicationHosts), (dbContext, database) => new Repositories.ReplicationHosts(dbContext, database, repositoryProvider)
                       },
                       {
                           typeof(IAccountHostLinks), (dbContext, database) => new Repositories.AccountHostLinks(dbContext, database, repositoryProvider)
                       }
                   };
        }
    }
}
