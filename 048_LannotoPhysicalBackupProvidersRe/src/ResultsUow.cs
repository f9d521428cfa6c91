/*
 * A unit of work on the result store that gives access to the IResults repository. A writable unit
 * opens a transaction when it is built; SaveChanges commits it and Dispose rolls it back if
 * nothing was committed. Either way the unit reports to the owning context through the callbacks
 * it was given, and the context then drops it from its list and, for writable units, releases its
 * lock.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.PhysicalBackup.Providers.ResultStore.Interfaces;
using System;
using System.Data;

namespace Lannoto.PhysicalBackup.Providers.ResultStore
{
    public class ResultsUow : IResultStoreUow
    {
        /// <summary>
        /// Working copy of Transaction that is cleared after commit or rollback, so a second commit
        /// or rollback does not run; the public property keeps the original reference.
        /// </summary>
        private IDbTransaction transaction;
        private readonly Action<ResultsUow> rolledBack;
        private readonly Action<ResultsUow> committed;
        private readonly bool readOnly;

        protected IRepositoryProvider<IResultStoreUow> RepositoryProvider { get; set; }

        /// <summary>
        /// Gets the current transaction associated with this Unit of Work
        /// </summary>
        public IDbTransaction Transaction { get; private set; }

        public bool ReadOnly { get; private set; }

        public IResults Results => this.GetRepo<IResults>();


        public ResultsUow(
            IRepositoryProvider<IResultStoreUow> repositoryProvider,
            IDbConnection connection,
            Action<ResultsUow> rolledBack,
            Action<ResultsUow> committed,
            bool readOnly)
        {
            this.RepositoryProvider = repositoryProvider ?? throw new ArgumentNullException(nameof(repositoryProvider));
            ReadOnly = readOnly;
            if (!readOnly)
            {
                // Read-only units have no transaction, so Transaction stays null for them.
                this.Transaction = connection.BeginTransaction();
            }
            this.transaction = this.Transaction;
            this.rolledBack = rolledBack;
            this.committed = committed;
            this.readOnly = readOnly;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void SaveChanges()
        {
            // Null for a read-only unit, or once SaveChanges has run, so saving twice throws.
            if (this.transaction == null)
            {
                throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");
            }

            this.transaction.Commit();
            // Lets the context drop this unit and release its lock; the field is cleared next so a
            // later Dispose returns early.
            this.committed.Invoke(this);
            this.transaction = null;
        }

        private T GetRepo<T>() where T : class
        {
            return this.RepositoryProvider.GetRepository<T>();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // A writable unit that was already committed or rolled back has nothing left to undo.
            if (this.transaction == null && !this.readOnly)
            {
                return;
            }

            if (!this.readOnly)
            {
                this.transaction.Rollback();
                this.transaction.Dispose();
                this.rolledBack.Invoke(this);
                this.transaction = null;
            }
            else
            {
                // A read-only unit has no transaction, so it only reports back to be removed from
                // the context's list.
                this.rolledBack.Invoke(this);
            }
        }
    }
}
