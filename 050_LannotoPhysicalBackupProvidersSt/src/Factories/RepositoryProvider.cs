namespace Lannoto.PhysicalBackup.Providers.StorageHistory.Factories
{
    #region Namespaces

    using Lannoto.Common.Database.Contract;
    using Lannoto.Common.Database.Contract.Interface;
    using Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces;
    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    ///     Defines the <see cref="RepositoryProvider" />.
    /// </summary>
    public class RepositoryProvider : IRepositoryProvider<IStorageHistoryUow>
    {
        #region Fields

        /// <summary>
        ///     Defines the repositoryFactory.
        /// </summary>
        private readonly RepositoryFactory repositoryFactory;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="RepositoryProvider" /> class.
        /// </summary>
        public RepositoryProvider()
        {
            // Repositories are cached for the lifetime of the provider, which is one per context.
            // The cache is shared by every unit of work of that context.
            this.Repositories = new Dictionary<Type, object>();
            this.repositoryFactory = new RepositoryFactory(this);
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the Database
        /// </summary>
        public IDatabase Database { get; set; }

        /// <summary>
        ///     Gets or sets the DbContext
        /// </summary>
        public IBaseContext<IStorageHistoryUow> DbContext { get; set; }

        /// <summary>
        ///     Gets or sets the Repositories
        /// </summary>
        protected Dictionary<Type, object> Repositories { get; private set; }

        #endregion

        #region Interface

        /// <summary>
        ///     The GetRepository.
        /// </summary>
        /// <typeparam name="T">.</typeparam>
        /// <param name="factory">The <see cref="Func{IBaseContext{IStorageHistoryUow}, IDatabase, object}" />.</param>
        /// <returns>The repository.</returns>
        public virtual T GetRepository<T>(Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> factory = null) where T : class
        {
            // Look in the dictionary,
            // returning any existing instance.
            this.Repositories.TryGetValue(typeof(T), out object repository);

            // A cached repository keeps the context and database it was built with, even if
            // DbContext or Database change later.
            if (repository != null)
            {
                return (T)repository;
            }

            // Create it using MakeRepository.
            return this.MakeRepository<T>(factory, this.DbContext, this.Database);
        }
        /// <summary>
        ///     Sets the repository.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="repository">The repository.</param>
        public void SetRepository<T>(T repository)
        {
            this.Repositories[typeof(T)] = repository;
        }

        #endregion

        #region Methods

        /// <summary>
        ///     The MakeRepository.
        /// </summary>
        /// <typeparam name="T">.</typeparam>
        /// <param name="factory">The <see cref="Func{IBaseContext{IStorageHistoryUow}, IDatabase, object}" />.</param>
        /// <param name="dbContext">The <see cref="IBaseContext{IStorageHistoryUow}" />.</param>
        /// <param name="database">The <see cref="IDatabase" />.</param>
        /// <returns>The repository.</returns>
        protected virtual T MakeRepository<T>(Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> factory, IBaseContext<IStorageHistoryUow> dbContext, IDatabase database)
        {
            // First look for a factory passed-in parameter
            // then one registered for this type and if
            // neither, fail
            Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> f = factory ?? this.repositoryFactory.GetRepositoryFactory<T>();

            if (f == null)
            {
                // Thrown when neither a factory was passed in nor one is registered for this type.
                throw new NotImplementedException($"No factory for repository type {typeof(T).FullName}.");
            }

            T repo = (T)f(dbContext, database);
            // Cached so the next Results lookup on any unit of work of this context returns the
            // same instance.
            this.Repositories[typeof(T)] = repo;

            return repo;
        }

        #endregion
    }
}
