/*
 * Opens one database connection for the whole context and creates units of work over it, tracking
 * them in creation order so that commands can join a writable unit's transaction. A writable unit
 * holds a lock on the tracking list from its creation until its callback removes it, so writable
 * units from other threads wait their turn.
 */
using Lannoto.Common.Database.Contract.Interface;
using System;
using System.Collections.Generic;
using System.Data;

namespace Lannoto.PhysicalBackup.Providers.ResultStore
{
    using Interfaces;
    using Factories;
    using Lannoto.Contracts.Data.Database;

    public sealed class ResultsContext : IBaseContext<IResultStoreUow>, IDisposable
    {
        private readonly IDbConnection connection;
        private readonly IDatabase database;
        /// <summary>
        /// Ordered oldest first. The list also serves as the lock object that serialises writable
        /// units.
        /// </summary>
        private readonly LinkedList<ResultsUow> uows = new LinkedList<ResultsUow>();
        private bool readOnly = true;
        private readonly IRepositoryProvider<IResultStoreUow> repositoryProvider;

        public ResultsContext(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(connectionStringDetails));
            }

            this.database = database;
            this.repositoryProvider = new RepositoryProvider();
            this.connection = this.database.CreateConnection(connectionStringDetails);
        }

        /// <summary>
        /// Create a Unit of Work using the provided database context instance
        /// </summary>
        public IResultStoreUow CreateUnitOfWork(bool isReadOnly = true)
        {
            this.readOnly = isReadOnly;
            this.repositoryProvider.DbContext = this;
            this.repositoryProvider.Database = database;

            if (!readOnly)
            {
                // Monitor is reentrant, so one thread can open nested writable units. Each Enter
                // pairs with one Exit in RemoveTransaction, which must run on this same thread.
                System.Threading.Monitor.Enter(this.uows);
            }

            // Both callback slots get RemoveTransaction, so whichever callback the unit invokes,
            // it leaves the list and, if writable, releases the lock.
            var u = new ResultsUow(
               repositoryProvider,
               connection,
               this.RemoveTransaction,
               this.RemoveTransaction,
               this.readOnly);

            this.uows.AddLast(u);

            return u;
        }

        public IDbCommand CreateCommand()
        {
            var command = connection.CreateCommand();
            // Commands join the transaction of the oldest tracked writable unit. The readOnly flag reflects
            // only the most recent CreateUnitOfWork call.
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

        private void RemoveTransaction(ResultsUow obj)
        {
            if (!obj.ReadOnly)
            {
                // The unit is removed before Exit, so the next waiting thread never finds this
                // finished unit in the list.
                this.uows.Remove(obj);
                System.Threading.Monitor.Exit(this.uows);
            }
            else
            {
                this.uows.Remove(obj);
            }

        }

        public void Dispose()
        {
            // Only the connection is released here. Tracked units and any held lock are left as
            // they are.
            this.connection.Dispose();
        }
    }
}
