namespace Lannoto.EndPointBackup.Providers.ResultStore
{
    using System;
    using System.Data;
    using Lannoto.Common.Database.Contract.Interface;
    using Interfaces;

    /// <summary>
    ///   Defines the <see cref="ResultsUow" />
    /// </summary>
    public class ResultsUow : IResultStoreUow
    {

        /// <summary>
        /// Defines the rolledBack
        /// </summary>
        private readonly Action<ResultsUow> rolledBack;

        /// <summary>
        /// Defines the committed
        /// </summary>
        private readonly Action<ResultsUow> committed;

        private readonly bool readOnly;

        /// <summary>
        /// Defines the transaction
        /// </summary>
        private IDbTransaction transaction;

        /// <summary>
        /// Gets or sets the RepositoryProvider
        /// </summary>
        protected IRepositoryProvider<IResultStoreUow> RepositoryProvider { get; set; }

        /// <summary>
        /// Gets the Transaction
        /// </summary>
        public IDbTransaction Transaction { get; private set; }

        /// <summary>
        /// Gets a value indicating whether ReadOnly
        /// </summary>
        public bool ReadOnly { get; private set; }

        /// <summary>
        /// The Results
        /// </summary>
        public IResults Results => GetRepo<IResults>();

        /// <summary>
        ///Initializes a new instance of the <see cref="ResultsUow" /> class.
        /// </summary>
        /// <param name="repositoryProvider">The repositoryProvider<see cref="IRepositoryProvider{IResultStoreUow}"/></param>
        /// <param name="connection">The connection<see cref="IDbConnection"/></param>
        /// <param name="rolledBack">The rolledBack<see cref="Action{ResultsUow}"/></param>
        /// <param name="committed">The committed<see cref="Action{ResultsUow}"/></param>
        /// <param name="readOnly">The readOnly<see cref="bool"/></param>
        public ResultsUow(IRepositoryProvider<IResultStoreUow> repositoryProvider, IDbConnection connection,
            Action<ResultsUow> rolledBack, Action<ResultsUow> committed, bool readOnly)
        {
            // The connection is not null-checked; a read-only unit of work never touches it.
            this.RepositoryProvider = repositoryProvider ?? throw new ArgumentNullException(nameof(repositoryProvider));
            ReadOnly = readOnly;
            if (!readOnly)
            {
                // Only writable units of work open a transaction; read-only ones keep Transaction
                // null.
                Transaction = connection.BeginTransaction();
            }

            // Save and dispose work on this copy, so clearing it after commit or rollback leaves
            // the public Transaction property unchanged.
            this.transaction = Transaction;
            this.rolledBack = rolledBack;
            this.committed = committed;
            this.readOnly = readOnly;
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The SaveChanges
        /// </summary>
        public void SaveChanges()
        {
            // A read-only unit of work, or one already committed, has no transaction to commit.
            if (transaction == null)
            {
                throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");
            }

            // The committed callback runs only after a successful commit; if Commit throws, the
            // transaction stays set and Dispose will roll it back.
            transaction.Commit();
            committed(this);
            // Clearing the field makes a later Dispose a no-op instead of a rollback.
            transaction = null;
        }

        /// <summary>
        /// The GetRepo
        /// </summary>
        /// <typeparam name="T">The <see cref="T"/></typeparam>
        /// <returns>The <see cref="T"/></returns>
        private T GetRepo<T>()
            where T : class
        {
            // Every access to Results asks the provider again, passing null as the argument.
            return RepositoryProvider.GetRepository<T>(null);
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool"/></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing == false)
            {
                return;
            }

            // Reached after a commit or an earlier dispose, so the rolledBack callback fires at
            // most once per transaction.
            if (transaction == null && !readOnly)
            {
                return;
            }

            // Writable units of work undo any uncommitted changes before releasing the
            // transaction.
            if (!readOnly)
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
