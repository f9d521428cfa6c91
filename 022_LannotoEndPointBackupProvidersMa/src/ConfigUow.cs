/*
 * A unit of work over one connection: unless read-only, it begins a transaction when built.
 * SaveChanges commits it and reports to the committed callback; disposing a writer that has not
 * committed rolls back, disposes the transaction and reports to rolledBack. A read-only instance
 * only reports to rolledBack. Repositories come from the injected provider.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces;
using System;
using System.Data;

namespace Lannoto.EndPointBackup.Providers.Manager.Config
{
    public class ConfigUow : IConfigUow
    {
        private readonly Action<ConfigUow> committed;
        private readonly Action<ConfigUow> rolledBack;
        /// <summary>
        /// Working copy of Transaction, set to null after commit or rollback while the public
        /// property keeps its reference.
        /// </summary>
        private IDbTransaction transaction;
        public bool ReadOnly { get; private set; }
        public IDbTransaction Transaction { get; private set; }
        public IResults Results => GetRepo<IResults>();

        protected IRepositoryProvider<IConfigUow> RepositoryProvider { get; set; }

        public ConfigUow(IRepositoryProvider<IConfigUow> repositoryProvider, IDbConnection connection, Action<ConfigUow> rolledBack, Action<ConfigUow> committed, bool readOnly)
        {
            ReadOnly = readOnly;
            RepositoryProvider = repositoryProvider;

            if (!ReadOnly)
                Transaction = connection.BeginTransaction();

            transaction = Transaction;

            this.committed = committed;
            this.rolledBack = rolledBack;
        }

        public void SaveChanges()
        {
            // Throws for read-only instances, which have no transaction, and for a second call
            // after a commit.
            if (transaction == null)
                throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");

            transaction.Commit();
            committed(this);
            // Cleared after commit so a later Dispose skips the rollback.
            transaction = null;
        }

        T GetRepo<T>() where T : class
        {
            return RepositoryProvider.GetRepository<T>();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            // A committed writer has a null field and nothing left to do; a read-only instance
            // goes on to the else branch, which removes it from the context's list.
            if (transaction == null && !ReadOnly)
                return;

            if (!ReadOnly)
            {
                transaction.Rollback();
                transaction.Dispose();
                rolledBack(this);
                transaction = null;
            }
            else
                rolledBack(this);
        }
    }
}
