/*
 * Unit of work over the shared connection. A write unit begins a transaction when it is built,
 * SaveChanges commits it and calls the committed callback, and Dispose rolls it back if it was
 * never committed. A read-only unit has no transaction, so SaveChanges throws for it, and Dispose
 * only calls rolledBack. Repositories come from the repository provider.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces;
using System;
using System.Data;

namespace Lannoto.EndPointBackup.Providers.StorageHistory
{
    public class StorageHistoryUow : IStorageHistoryUow
    {

        public bool ReadOnly { get; private set; }
        public IDbTransaction Transaction { get; private set; }


        /// <summary>
        /// Resolved from the repository provider on each access.
        /// </summary>
        public IResults Results => GetRepo<IResults>();

        protected IRepositoryProvider<IStorageHistoryUow> RepositoryProvider { get; set; }

        private readonly Action<StorageHistoryUow> committed;
        private readonly Action<StorageHistoryUow> rolledBack;

        /// <summary>
        /// A working copy that is cleared after commit or rollback, so Dispose after SaveChanges
        /// does nothing; the Transaction property keeps the object.
        /// </summary>
        private IDbTransaction transaction;

        public StorageHistoryUow(IRepositoryProvider<IStorageHistoryUow> repositoryProvider, IDbConnection connection, Action<StorageHistoryUow> rolledBack, Action<StorageHistoryUow> committed, bool readOnly)
        {
            ReadOnly = readOnly;
            RepositoryProvider = repositoryProvider;

            if (!ReadOnly)
                Transaction = connection.BeginTransaction();

            transaction = Transaction;
            this.committed = committed;
            this.rolledBack = rolledBack;
        }

        /// <summary>
        /// Throws for a read-only unit and for a second call, since both leave transaction null.
        /// </summary>
        public void SaveChanges()
        {
            if (transaction == null)
                throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");

            transaction.Commit();

            // Runs after the commit succeeds; in StorageHistoryContext this removes the unit and
            // releases its lock.
            committed(this);

            transaction = null;
        }

        private T GetRepo<T>() where T : class
        {
            return RepositoryProvider.GetRepository<T>();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// An uncommitted write unit is rolled back here. For a read-only unit, transaction is
        /// always null, so it skips the early return and only rolledBack is called.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            // A write unit that was already committed stops here, so its callback is not called a
            // second time.
            if (transaction == null && !ReadOnly)
            {
                return;
            }
            if (!ReadOnly)
            {
                transaction.Rollback();
                transaction.Dispose();
                rolledBack(this);
                transaction = null;
            }
            else
            {
                rolledBack(this);
            }
        }
    }
}
