using Lannoto.Common.Database.Contract.Interface;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces;
using System;
using System.Data;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue
{
    /// <summary>
    /// Context unit of work for catalogue store.
    /// </summary>
    public class CatalogueUow : ICatalogueStoreUow
    {
        protected IRepositoryProvider<ICatalogueStoreUow> RepositoryProvider { get; set; }
        public IDbTransaction Transaction { get; private set; }
        public bool ReadOnly { get; private set; }
        private IDbTransaction transaction;
        private readonly Action<CatalogueUow> rolledBack;
        private readonly Action<CatalogueUow> committed;
        private readonly bool readOnly;

        /// <summary>
        /// Initializes a new instance of the <see cref="CatalogueUow"/> class.
        /// </summary>
        /// <param name="repositoryProvider">The repository provider.</param>
        /// <param name="connection">The connection.</param>
        /// <exception cref="ArgumentNullException">repositoryProvider</exception>
        public CatalogueUow(IRepositoryProvider<ICatalogueStoreUow> repositoryProvider, IDbConnection connection, Action<CatalogueUow> rolledBack, Action<CatalogueUow> committed, bool readOnly)
        {
            RepositoryProvider = repositoryProvider ?? throw new ArgumentNullException(nameof(repositoryProvider));
            ReadOnly = readOnly;
            // Only writable units of work hold a transaction; a read-only one has none, so
            // SaveChanges on it throws.
            if (!readOnly)
                Transaction = connection.BeginTransaction();
            else
                Transaction = null;

            // The private field is cleared after commit or rollback, while the public Transaction
            // keeps the old object.
            transaction = Transaction;
            this.rolledBack = rolledBack;
            this.committed = committed;
            this.readOnly = readOnly;
        }

        public ICatalogue Catalogue => GetRepo<ICatalogue>();

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Saves the changes.
        /// </summary>
        /// <exception cref="InvalidOperationException">ALTERR_CONFIGCONTEXT_001</exception>
        public void SaveChanges()
        {
            if (transaction == null)
            {
                throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");
            }
            // The callback runs after the commit, releasing the context's write lock; the field is
            // then cleared so Dispose does not roll back or release it again.
            transaction.Commit();
            committed.Invoke(this);
            transaction = null;
        }

        /// <summary>
        /// Gets the repo.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private T GetRepo<T>() where T : class
        {
            return RepositoryProvider.GetRepository<T>();
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <param name="disposing">To clean up?</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            // After SaveChanges the callback has already run, so it is skipped here; a read-only
            // unit of work always has a null field and goes on to release its hold below.
            if (transaction == null && !readOnly) return;
            if (!readOnly)
            {
                transaction.Rollback();
                transaction.Dispose();
                rolledBack.Invoke(this);
                transaction = null;
            }
            else
                rolledBack.Invoke(this);
        }
    }
}
