/*
 * Wraps one database connection and hands out key-vault units of work that share it.
 * CreateUnitOfWork registers each unit in a list. For a writable unit it also takes a monitor lock
 * on that list, which RemoveTransaction releases when the unit calls back, so only one thread at a
 * time can hold writable units. CreateCommand builds commands on the shared connection. When the
 * most recently requested unit was writable, it enlists each command in the first registered
 * unit's transaction.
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
        /// Holds the mode of the most recent CreateUnitOfWork call, not of each unit, and
        /// CreateCommand reads it to decide whether to attach a transaction.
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
            this.connection = this.database.CreateConnection(connectionStringDetails);
        }

        public IKeyVaultUow CreateUnitOfWork(bool readOnly = true)
        {
            this.readOnly = readOnly;
            this.repositoryProvider.DbContext = this;
            this.repositoryProvider.Database = this.database;
            // this is intentional since we have to lock before we run the transaction
            if (!readOnly)
            {
                // Monitor is reentrant and bound to a thread. The same thread may open nested
                // writable units, but the matching Exit in RemoveTransaction must run on the
                // thread that entered here.
                System.Threading.Monitor.Enter(this.uows);
            }
            // RemoveTransaction is passed as both callbacks, so either one unregisters the unit
            // and, for a writable unit, releases the lock.
            var uow = new KeyVaultUow(repositoryProvider, connection, RemoveTransaction, RemoveTransaction, readOnly:readOnly);
            this.uows.AddLast(uow);

            return uow;
        }

        public IDbCommand CreateCommand()
        {
            var dbCommand = this.connection.CreateCommand();
            if(this.uows.Count > 0 && !this.readOnly)
            {
                dbCommand.Transaction = this.uows.First.Value.Transaction;
            }

            return dbCommand;
        }

        private void RemoveTransaction(KeyVaultUow obj)
        {
            if(!obj.ReadOnly)
            {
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
            try
            {
                this.connection.Dispose();
            }
            catch (Exception ex)
            {
                // Failures are traced and swallowed, so Dispose does not throw.
                Tracer.Error("Failed to dispose context", ex, this, "Dispose");
            }
        }
    }
}
