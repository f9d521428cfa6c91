using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Providers.ResultStore.Interfaces;
using Lannoto.EndPointBackup.Providers.ResultStore.Factories;
using System;
using System.Collections.Generic;
using System.Data;

namespace Lannoto.EndPointBackup.Providers.ResultStore
{
    /// <summary>
    /// RepositoryContext
    /// </summary>
    public sealed class ResultsContext : IBaseContext<IResultStoreUow>, IDisposable
    {
        private readonly IDbConnection connection;

        private readonly IDatabase database;

        private readonly IRepositoryProvider<IResultStoreUow> repositoryProvider;

        /// <summary>
        /// Open units of work in creation order. CreateCommand takes its transaction from the first
        /// writable one.
        /// </summary>
        private readonly LinkedList<ResultsUow> uows = new LinkedList<ResultsUow>();

        /// <summary>
        /// Holds the mode of the most recently created unit of work.
        /// </summary>
        private bool readOnly = true;

        public ResultsContext(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }
            this.database = database;

            repositoryProvider = new RepositoryProvider();

            connection = this.database.CreateConnection(connectionStringDetails);
        }

        public IResultStoreUow CreateUnitOfWork(bool isReadOnly = true)
        {
            readOnly = isReadOnly;
            repositoryProvider.DbContext = this;
            repositoryProvider.Database = database;

            if (!readOnly)
            {
                // A writable unit of work holds this monitor until it is removed through
                // RemoveTransaction, so only one thread at a time writes through this context. The
                // same thread can enter again.
                System.Threading.Monitor.Enter(uows);
            }

            // RemoveTransaction is passed for both callbacks, so either path releases the monitor
            // exactly once for a writable unit of work.
            ResultsUow uow = new ResultsUow(repositoryProvider, connection, RemoveTransaction, RemoveTransaction, readOnly);

            uows.AddLast(uow);

            return uow;
        }

        public IDbCommand CreateCommand()
        {
            IDbCommand cmd = connection.CreateCommand();
            // Commands join the transaction of the first open writable unit of work. With only
            // read-only units of work open, commands run with no transaction.
            for (LinkedListNode<ResultsUow> node = uows.First; node != null; node = node.Next)
            {
                if (!node.Value.ReadOnly)
                {
                    cmd.Transaction = node.Value.Transaction;
                    break;
                }
            }
            return cmd;
        }
        private void RemoveTransaction(ResultsUow obj)
        {
            // The monitor is exited only for writable units of work, which matches the Enter in
            // CreateUnitOfWork. Exiting on a read-only one would throw, because that thread never
            // entered the monitor.
            if (!obj.ReadOnly)
            {
                uows.Remove(obj);

                System.Threading.Monitor.Exit(uows);
            }
            else {
                uows.Remove(obj);
            }
        }
        public void Dispose()
        {
            // Closes the single connection that all units of work from this context share. It
            // should only happen after they are disposed.
            connection.Dispose();
        }
    }
}
