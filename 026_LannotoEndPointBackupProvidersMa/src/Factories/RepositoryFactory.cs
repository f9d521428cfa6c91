/*
 * Builds key vault repositories from a table keyed by the requested interface type. Each entry is
 * a delegate that takes a context and a database and returns the repository as object. The default
 * table holds one entry, which maps IKeyVault to a KeyVault repository that also receives the
 * provider passed in. Callers fetch a delegate with GetRepositoryFactory and invoke it themselves.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Repositories;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault.Factories
{
    /// <summary>
    /// Repository Factory
    /// </summary>
    internal class RepositoryFactory
    {
        private readonly IDictionary<Type, Func<IBaseContext<IKeyVaultUow>, IDatabase, object>> repositoryFactories;
        /// <summary>
        /// get repository factories
        /// </summary>
        /// <param name="repositoryProvider"></param>
        /// <returns></returns>
        private IDictionary<Type, Func<IBaseContext<IKeyVaultUow>, IDatabase, object>> GetRepositoryFactories(IRepositoryProvider<IKeyVaultUow> repositoryProvider)
        {
            // The lambda captures repositoryProvider, so every KeyVault it creates is handed the
            // provider that built this factory.
            return new Dictionary<Type, Func<IBaseContext<IKeyVaultUow>, IDatabase, object>>
                       {
                           {typeof (IKeyVault), (dbContext, database) => new Repositories.KeyVault(dbContext, database, repositoryProvider)}
                       };
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="repositoryProvider"></param>
        public RepositoryFactory(IRepositoryProvider<IKeyVaultUow> repositoryProvider)
        {
            this.repositoryFactories = this.GetRepositoryFactories(repositoryProvider);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="factories"></param>
        public RepositoryFactory(IDictionary<Type, Func<IBaseContext<IKeyVaultUow>, IDatabase, object>> factories)
        {
            // The supplied table is used as given and replaces the default IKeyVault entry
            // entirely.
            this.repositoryFactories = factories;
        }

        /// <summary>
        /// Get repository factory
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Func<IBaseContext<IKeyVaultUow>, IDatabase, object> GetRepositoryFactory<T>()
        {
            Func<IBaseContext<IKeyVaultUow>, IDatabase, object> factory;
            // The return value is ignored: for an unregistered type, factory stays null and the
            // caller must handle that.
            this.repositoryFactories.TryGetValue(typeof(T), out factory);
            return factory;
        }
    }
}
