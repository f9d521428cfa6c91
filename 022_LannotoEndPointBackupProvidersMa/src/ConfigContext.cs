using System;
using System.Data;
using System.Collections.Generic;
using System.Threading;

using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces;
using Lannoto.EndPointBackup.Providers.Manager.Config.Repositories;
using Lannoto.EndPointBackup.Providers.Manager.Config.Factories;

using Lannoto.Contracts.Data.Database;
using Lannoto.Common.Tracing;

namespace Lannoto.EndPointBackup.Providers.Manager.Config {
    /// <summary>
    /// All units of work run on one connection. Writing units are serialized by a monitor on the
    /// uows list.
    /// </summary>
    public sealed class ConfigContext : IBaseContext<IConfigUow>, IDisposable {
        private bool readOnly;
        private readonly IDatabase database;
        private readonly IDbConnection connection;
        private readonly LinkedList<ConfigUow> uows;
        private readonly object uowsLock = new object();
        private readonly IRepositoryProvider<IConfigUow> repositoryProvider;

        public ConfigContext(IDatabase database, ConnectionStringDetails connectionStringDetails) {
            this.database = database;
            uows = new LinkedList<ConfigUow>();
            repositoryProvider = new RepositoryProvider();

            connection = this.database.CreateConnection(connectionStringDetails);
        }        

        public IConfigUow CreateUnitOfWork(bool readOnly = true) {
            // Stored on the context for reference; CreateCommand looks for an open writing unit
            // instead.
            this.readOnly = readOnly;
            repositoryProvider.DbContext = this;
            repositoryProvider.Database = database;

            // locking is recursive thus no deadlocking will occur
            if (!readOnly) {
                // Monitor is reentrant, so the same thread can open nested writers. Another thread
                // blocks until every Enter has a matching Exit in RemoveTransaction.
                Monitor.Enter(uows);
            }
            // Both callbacks are RemoveTransaction, so either outcome unlinks the unit and, for
            // writers, releases the lock.
            ConfigUow newlyCreatedUow;
            try {
                newlyCreatedUow = new ConfigUow(
                    repositoryProvider,
                    connection,
                    RemoveTransaction,
                    RemoveTransaction,
                    readOnly
                );
            } catch {
                if (!readOnly) {
                    Monitor.Exit(uows);
                }
                throw;
            }

            lock (uowsLock) {
                uows.AddLast(newlyCreatedUow);
            }

            return newlyCreatedUow;
        }

        public IDbCommand CreateCommand() {
            var cmd = connection.CreateCommand();

            // NOTE: Assumption is that other uows would have a transaction started by the time this cmd is being
            // used so adding a transaction if needed would be okay for NonQuery commands.
            lock (uowsLock) {
                // Commands join the oldest open writing unit's transaction, so nested writers share one
                // transaction.
                foreach (var uow in uows) {
                    if (!uow.ReadOnly) {
                        cmd.Transaction = uow.Transaction;
                        break;
                    }
                }
            }

            return cmd;
        }

        private void RemoveTransaction(ConfigUow obj) {
            if (!obj.ReadOnly) {
                lock (uowsLock) {
                    uows.Remove(obj);
                }

                // Exit must run on the thread that entered. Otherwise Monitor throws
                // SynchronizationLockException.
                Monitor.Exit(uows);
            } else {
                lock (uowsLock) {
                    uows.Remove(obj);
                }
            }
        }

        public void Dispose() {
            try {
                // Disposal failures are traced, not rethrown.
                connection.Dispose();
            } catch(Exception ex) {
                Tracer.Error("Failed to dispose context", ex, this);
            }
        }
    }
}
