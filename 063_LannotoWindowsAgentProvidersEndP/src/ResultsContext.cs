using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Factories;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue
{
    /// <summary>
    /// Database context for the catalogue store.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    /// <seealso cref="Lannoto.Common.Database.Contract.Interface.IBaseContext{Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces.ICatalogueStoreUow}" />
    public sealed class ResultsContext : IBaseContext<ICatalogueStoreUow>, IDisposable
    {
        /// <summary>
        /// Every unit of work created by this context shares this one connection; it is disposed
        /// only with the context.
        /// </summary>
        private readonly IDbConnection connection;
        private readonly IDatabase database;
        private readonly LinkedList<CatalogueUow> uows = new LinkedList<CatalogueUow>();
        private readonly object listLock = new object();
        private readonly IRepositoryProvider<ICatalogueStoreUow> repositoryProvider;
        private bool readOnly = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultsContext" /> class.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="connectionStringDetails">The connection string details.</param>
        /// <exception cref="ArgumentNullException">connectionStringDetails</exception>
        public ResultsContext(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            this.database = database;

            if (connectionStringDetails == null)
                throw new ArgumentNullException(nameof(connectionStringDetails));

            repositoryProvider = new RepositoryProvider();
            connection = this.database.CreateConnection(connectionStringDetails);
        }


        /// <summary>
        /// Creates the unit of work.
        /// </summary>
        /// <param name="isReadOnly">if set to <c>true</c> [is read only].</param>
        /// <returns>The unit of work.</returns>
        public ICatalogueStoreUow CreateUnitOfWork(bool isReadOnly = true)
        {
            // The flag records the last call; CreateCommand attaches the transaction of an open
            // writable unit of work, if any.
            readOnly = isReadOnly;
            repositoryProvider.DbContext = this;
            repositoryProvider.Database = database;

            // Writers hold the monitor on the list from here until RemoveTransaction releases it
            // on commit or rollback, so only one write unit of work per context runs at a time.
            if (!readOnly) Monitor.Enter(uows);
            // The same callback serves both rollback and commit, since either way the unit of work
            // must leave the list and, if writable, release the monitor.
            var unitOfWork = new CatalogueUow(repositoryProvider, connection, RemoveTransaction, RemoveTransaction, readOnly);
            lock (listLock)
                uows.AddLast(unitOfWork);
            return unitOfWork;
        }

        /// <summary>
        /// Creates the command object for this database context.
        /// </summary>
        /// <returns></returns>
        public IDbCommand CreateCommand()
        {
            var command = connection.CreateCommand();
            // Commands join the transaction of the oldest writable unit of work, if any.
            lock (listLock)
            {
                foreach (var uow in uows)
                {
                    if (!uow.ReadOnly)
                    {
                        command.Transaction = uow.Transaction;
                        break;
                    }
                }
            }
            return command;
        }

        private void RemoveTransaction(CatalogueUow obj)
        {
            // Monitor.Exit must run only for writable units of work, which are the only ones that
            // entered the monitor; exiting otherwise throws SynchronizationLockException.
            if (!obj.ReadOnly)
            {
                lock (listLock)
                    _ = uows.Remove(obj);
                Monitor.Exit(uows);
            }
            else
                lock (listLock)
                    _ = uows.Remove(obj);
        }


        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            // Open units of work are not ended here; their transactions go with the connection.
            connection.Dispose();
        }
    }
}
