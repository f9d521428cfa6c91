namespace Lannoto.PhysicalBackup.Providers.StorageHistory.Factories
{
    #region Namespaces

    using Lannoto.Common.Database.Contract.Interface;
    using Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces;
    using Lannoto.PhysicalBackup.Providers.StorageHistory.Repositories;
    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    ///     Defines the <see cref="RepositoryFactory" />.
    /// </summary>
    public class RepositoryFactory
    {
        /// <summary>
        ///     Defines the repositoryFactories.
        /// </summary>
        private readonly IDictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>> repositoryFactories;

        #region Constructors

        /// <summary>
        ///     Gets the repository factories.
        /// </summary>
        /// <returns>A dictionary of repository factories.</returns>
        private IDictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>> GetRepositoryFactories(IRepositoryProvider<IStorageHistoryUow> repositoryProvider)
        {
            #region Repositories

            // IResults is the only type registered. Any other type requested from the provider
            // with no factory passed in throws.
            return new Dictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>>
            {
                {
                    typeof(IResults),
                    (dbContext, database) => new Results(dbContext, database, repositoryProvider)
                }
            };
            #endregion
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="RepositoryFactory" /> class.
        /// </summary>
        /// <param name="repositoryProvider">The <see cref="IRepositoryProvider{T}" />.</param>
        public RepositoryFactory(IRepositoryProvider<IStorageHistoryUow> repositoryProvider)
        {
            // The provider passes itself in while it is still being constructed; only the
            // reference is captured here.
            this.repositoryFactories = this.GetRepositoryFactories(repositoryProvider);
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="RepositoryFactory" /> class.
        /// </summary>
        /// <param name="factories">The <see cref="IDictionary{Type, Func}" />.</param>
        public RepositoryFactory(IDictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>> factories)
        {
            this.repositoryFactories = factories;
        }

        #endregion

        /// <summary>
        ///     The GetRepositoryFactory.
        /// </summary>
        /// <typeparam name="T">.</typeparam>
        /// <returns>The <see cref="Func{IBaseContext{IStorageHistoryUow}, IDatabase, object}" />.</returns>
        public Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> GetRepositoryFactory<T>()
        {
            // Returns null for an unregistered type instead of throwing; MakeRepository turns that
            // null into an error.
            this.repositoryFactories.TryGetValue(typeof(T), out Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> factory);

            return factory;
        }
    }
}
