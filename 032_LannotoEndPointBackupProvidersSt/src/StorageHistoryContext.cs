/*
 * Gives the units of work it creates one shared connection and decides which transaction each
 * command joins. A write unit locks the unit list when it is created and releases it when it calls
 * back into RemoveTransaction on commit or rollback. While a write unit is open, other threads
 * asking for a write unit block. The same thread can still enter, because Monitor is re-entrant.
 * Read-only units take no lock and have no transaction.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Providers.StorageHistory.Factories;
using Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace Lannoto.EndPointBackup.Providers.StorageHistory
{
    public sealed class StorageHistoryContext : IBaseContext<IStorageHistoryUow>
    {
        private bool readOnly;
        private readonly IDatabase database;
        private readonly IDbConnection connection;
        private readonly LinkedList<StorageHistoryUow> uows;
        private readonly IRepositoryProvider<IStorageHistoryUow> repositoryProvider;

        public StorageHistoryContext(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            this.database = database;
            uows = new LinkedList<StorageHistoryUow>();
            repositoryProvider = new RepositoryProvider();
            connection = this.database.CreateConnection(connectionStringDetails);
        }

        /// <summary>
        /// The lock taken for a write unit is held until that unit commits or rolls back. Monitor
        /// requires it to be released on the same thread.
        /// </summary>
        public IStorageHistoryUow CreateUnitOfWork(bool readOnly = true)
        {
            this.readOnly = readOnly;
            // Repositories built by the provider get this context, so their commands come from
            // CreateCommand below.
            repositoryProvider.DbContext = this;
            repositoryProvider.Database = database;
            if (!readOnly)
            {
                Monitor.Enter(uows);
            }

            // RemoveTransaction serves as both the rollback and the commit callback, so either
            // outcome removes the unit and releases its lock.
            var uow = new StorageHistoryUow(repositoryProvider, connection, RemoveTransaction, RemoveTransaction, readOnly);

            uows.AddLast(uow);

            return uow;
        }

        /// <summary>
        /// Commands join the transaction of the oldest open write unit; with only read-only units
        /// open they run without one.
        /// </summary>
        public IDbCommand CreateCommand()
        {
            var command = connection.CreateCommand();

            foreach (var uow in uows)
            {
                if (!uow.ReadOnly)
                {
                    command.Transaction = uow.Transaction;
                    break;
                }
            }

            return command;
        }

        /// <summary>
        /// The write unit is removed from the list before Monitor.Exit, so the list changes while
        /// the lock is still held. Exit throws SynchronizationLockException if the calling thread
        /// does not hold the lock.
        /// </summary>
        private void RemoveTransaction(StorageHistoryUow obj)
        {
            if (!obj.ReadOnly)
            {
                uows.Remove(obj);
                Monitor.Exit(uows);
            }
            else
            {
                uows.Remove(obj);
            }
        }

        /// <summary>
        /// Disposes only the connection, and logs a failure instead of rethrowing it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                connection.Dispose();
            }
            catch (Exception exc)
            {
                Tracer.Error("Failed to dispose context", exc, this);
            }
        }
    }
}
