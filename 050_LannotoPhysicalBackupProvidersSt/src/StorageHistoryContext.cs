using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.PhysicalBackup.Providers.StorageHistory
{
    #region Namespaces

    using Lannoto.PhysicalBackup.Providers.StorageHistory.Factories;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces;

    #endregion

    /// <summary>
    ///     Defines the <see cref="StorageHistoryContext" />.
    /// </summary>
    public sealed class StorageHistoryContext : IBaseContext<IStorageHistoryUow>, IDisposable
    {
        #region Fields

        /// <summary>
        ///     Defines the readOnly.
        /// </summary>
        private bool readOnly;

        /// <summary>
        ///     Defines the database.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        ///     Defines the connection.
        /// </summary>
        private readonly IDbConnection connection;

        /// <summary>
        ///     Defines the uows.
        /// </summary>
        private readonly LinkedList<StorageHistoryUow> uows;

        /// <summary>
        ///     Defines the repositoryProvider.
        /// </summary>
        private readonly IRepositoryProvider<IStorageHistoryUow> repositoryProvider;

        #endregion

        #region Constructors
        /// <summary>
        ///     Initializes a new instance of the <see cref="StorageHistoryContext"/> class.
        /// </summary>
        /// <param name="database">The <see cref="IDatabase"/></param>
        /// <param name="connectionStringDetails">The <see cref="ConnectionStringDetails"/></param>
        public StorageHistoryContext(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            // The context owns its connection: it is opened here once and disposed with the
            // context, and every unit of work created from it shares it.
            this.database = database;
            this.uows = new LinkedList<StorageHistoryUow>();
            this.repositoryProvider = new RepositoryProvider();
            this.connection = this.database.CreateConnection(connectionStringDetails);
        }

        #endregion

        #region Interface

        /// <summary>
        ///     The CreateUnitOfWork.
        /// </summary>
        /// <param name="readOnly">The readOnly<see cref="bool"/>.</param>
        /// <returns>The <see cref="IStorageHistoryUow"/>.</returns>
        public IStorageHistoryUow CreateUnitOfWork(bool readOnly = true)
        {
            // Stored on the context, so it always reflects the most recently created unit of work.
            this.readOnly = readOnly;

            // The provider is shared by every unit of work of this context, so it must point at
            // this context and database before any repository is built.
            this.repositoryProvider.DbContext = this;
            this.repositoryProvider.Database = this.database;

            if (!readOnly)
            {
                // A writing unit of work holds the monitor on the list until RemoveTransaction
                // releases it, so writers on other threads wait here. The monitor is re-entrant,
                // so a second writer on the same thread is not blocked.
                System.Threading.Monitor.Enter(this.uows);
            }

            StorageHistoryUow uow = new StorageHistoryUow(
                this.repositoryProvider,
                this.connection,
                this.RemoveTransaction,
                this.RemoveTransaction,
                readOnly);

            // The unit of work is added after it has begun its transaction, so CreateCommand below
            // never sees it without one.
            this.uows.AddLast(uow);

            return uow;
        }

        /// <summary>
        ///     The CreateCommand.
        /// </summary>
        /// <returns>The <see cref="IDbCommand"/>.</returns>
        public IDbCommand CreateCommand()
        {
            IDbCommand command = this.connection.CreateCommand();

            // Commands are attached to the transaction of the first writable unit of work in the
            // list. Read-only units of work have no transaction, so nothing is attached when only
            // read-only ones are open.
            foreach (var uow in this.uows)
            {
                if (!uow.ReadOnly)
                {
                    command.Transaction = uow.Transaction;
                    break;
                }
            }

            return command;
        }
        #endregion

        #region Methods

        /// <summary>
        ///     The RemoveTransaction.
        /// </summary>
        /// <param name="obj">The obj<see cref="StorageHistoryUow"/>.</param>
        private void RemoveTransaction(StorageHistoryUow obj)
        {
            // Only writers entered the monitor in CreateUnitOfWork, so only they may exit it;
            // exiting without holding it throws SynchronizationLockException.
            if (!obj.ReadOnly)
            {
                this.uows.Remove(obj);

                System.Threading.Monitor.Exit(this.uows);
            }
            else
            {
                this.uows.Remove(obj);
            }
        }

        /// <summary>
        /// Disposes the database connection.
        /// </summary>
        public void Dispose()
        {
            // Disposing the context does not dispose its units of work; callers dispose those
            // first, as the provider's nested using blocks do.
            this.connection.Dispose();
        }

        #endregion
    }
}
