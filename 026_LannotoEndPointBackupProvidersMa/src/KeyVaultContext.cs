/*
 * Manages one database connection shared by key-vault units of work and tracks the open ones in a
 * list. Creating a writing unit of work takes the monitor on that list, so another thread asking
 * for a writer waits until the current writer is removed through its callback. Commands created
 * while a writer is open join that writer's transaction.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Factories;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault
{
    public sealed class KeyVaultContext : IBaseContext<IKeyVaultUow>, IDisposable
    {
        private readonly IDatabase database;
        private readonly IDbConnection connection;
        private readonly LinkedList<KeyVaultUow> uows;
        private readonly IRepositoryProvider<IKeyVaultUow> repositoryProvider;
        /// <summary>
        /// Cleared once a writing unit of work has been created; CreateCommand reads it to decide
        /// whether to look for the open writing unit of work and attach its transaction.
        /// </summary>
        private bool readOnly = true;

        public KeyVaultContext(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            if(connectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(connectionStringDetails));
            }

            this.database = database;
            this.uows = new LinkedList<KeyVaultUow>();
            this.repositoryProvider = new RepositoryProvider();
            // The connection is created once and handed to every unit of work, so they all share
            // it.
            this.connection = this.database.CreateConnection(connectionStringDetails);
        }

        public IKeyVaultUow CreateUnitOfWork(bool readOnly = true)
        {
            if (!readOnly)
            {
                this.readOnly = false;
            }
            this.repositoryProvider.DbContext = this;
            this.repositoryProvider.Database = this.database;
            // this is intentional since we have to lock before we run the transaction
            if (!readOnly)
            {
                // The lock is taken before the unit of work opens its transaction and released
                // only in RemoveTransaction, so it is held for the writer's whole life; Monitor is
                // reentrant, so one thread can nest writers.
                System.Threading.Monitor.Enter(this.uows);
            }
            KeyVaultUow uow;
            try
            {
                // RemoveTransaction is passed for both callbacks, so either one takes the unit of
                // work out of the list and, for a writer, releases the lock.
                uow = new KeyVaultUow(repositoryProvider, connection, RemoveTransaction, RemoveTransaction, readOnly:readOnly);
            }
            catch
            {
                if (!readOnly)
                {
                    // Without this release a failed construction would leave the lock held and
                    // block every later writer.
                    System.Threading.Monitor.Exit(this.uows);
                }
                throw;
            }
            this.uows.AddLast(uow);

            return uow;
        }

        public IDbCommand CreateCommand()
        {
            var dbCommand = this.connection.CreateCommand();
            if(this.uows.Count > 0 && !this.readOnly)
            {
                // The transaction comes from the open writing unit of work.
                var writer = FindWriter();
                if (writer != null)
                {
                    dbCommand.Transaction = writer.Transaction;
                }
            }

            return dbCommand;
        }

        private KeyVaultUow FindWriter()
        {
            // Walking back from the tail returns the newest writer, e.g. with [reader, writerA,
            // writerB] it returns writerB.
            for (var node = this.uows.Last; node != null; node = node.Previous)
            {
                if (!node.Value.ReadOnly)
                {
                    return node.Value;
                }
            }

            return null;
        }

        private void RemoveTransaction(KeyVaultUow obj)
        {
            if(!obj.ReadOnly)
            {
                this.uows.Remove(obj);
                // Monitor.Exit must run on the thread that called Enter, otherwise it throws
                // SynchronizationLockException.
                System.Threading.Monitor.Exit(this.uows);
            }
            else
            {
                this.uows.Remove(obj);
            }
        }

        public void Dispose()
        {
            try
            {
                this.connection.Dispose();
            }
            catch (Exception ex)
            {
                // Disposal failures are logged rather than rethrown.
                Tracer.Error("Failed to dispose context", ex, this, "Dispose");
            }
        }
    }
}
