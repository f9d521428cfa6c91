/*
 * Maps a repository interface type to a delegate that builds the repository from a context and a
 * database. The default map has a single entry, which turns IResults into a Results bound to the
 * given repository provider. The second constructor takes a map built by the caller instead.
 * GetRepositoryFactory<T> looks up typeof(T) and returns null when there is no entry, so callers
 * must check the result before invoking it.
 */
using System;
using System.Collections.Generic;

using Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces;
using Lannoto.EndPointBackup.Providers.Manager.Config.Repositories;

using Lannoto.Common.Database.Contract.Interface;

namespace Lannoto.EndPointBackup.Providers.Manager.Config {
    public class RepositoryFactory {

        private readonly IDictionary<Type, 
            Func<IBaseContext<IConfigUow>, 
            IDatabase, 
            object>> repositoryFactories;

        private IDictionary<Type, 
            Func<IBaseContext<IConfigUow>, 
            IDatabase, 
            object>> GetRepositoryFactories(IRepositoryProvider<IConfigUow> repositoryProvider) => 
            new Dictionary<Type, 
                Func<IBaseContext<IConfigUow>, 
                IDatabase,
                object>> {
                    {
                        typeof(IResults),
                        (IBaseContext<IConfigUow> dbContext, IDatabase database) => {
                            // The lambda captures the provider, so every Results built through
                            // this map shares the provider given to the constructor.
                            return new Results(dbContext, database, repositoryProvider);
                        }
                    }
                };

        public RepositoryFactory(IRepositoryProvider<IConfigUow> repositoryProvider) {
            repositoryFactories = GetRepositoryFactories(repositoryProvider);
        }

        // This is newly added in case some items needs to be added after the repository factories
        // have been created.
        public RepositoryFactory(IDictionary<Type,
            Func<IBaseContext<IConfigUow>,
            IDatabase,
            object>> factories) {
            // Only the reference is stored, so entries the caller adds to its dictionary later are
            // seen by later lookups.
            repositoryFactories = factories;
        }

        public Func<IBaseContext<IConfigUow>, IDatabase, object> GetRepositoryFactory<T>() {
            repositoryFactories.TryGetValue(typeof(T), out Func<IBaseContext<IConfigUow>, IDatabase, object> repositoryFactory);
            return repositoryFactory;
        }

    }
}
