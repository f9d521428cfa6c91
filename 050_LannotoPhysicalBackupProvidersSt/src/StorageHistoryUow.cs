using Lannoto.Common.Database.Contract.Interface;

namespace Lannoto.PhysicalBackup.Providers.StorageHistory
{
    #region Namespaces

    using System;
    using System.Data;
    using Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces;

    #endregion

    /// <summary>
    ///     Defines the <see cref="StorageHistoryUow" />.
    /// </summary>
    public class StorageHistoryUow : IStorageHistoryUow
    {
        #region Fields

        /// <summary>
        ///     Defines the committed.
        /// </summary>
        private readonly Action<StorageHistoryUow> committed;

        /// <summary>
        ///     Defines the rolledBack.
        /// </summary>
        private readonly Action<StorageHistoryUow> rolledBack;

        /// <summary>
        ///     Defines the transaction.
        /// </summary>
        private IDbTransaction transaction;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="StorageHistoryUow" /> class.
        /// </summary>
        /// <param name="repositoryProvider">The <see cref="IRepositoryProvider{IStorageHistoryUow}" />.</param>
        /// <param name="connection">The <see cref="IDbConnection" />.</param>
        /// <param name="rolledBack">The <see cref="Action{StorageHistoryUow}" />.</param>
        /// <param name="committed">The <see cref="Action{StorageHistoryUow}" />.</param>
        /// <param name="readOnly">The <see cref="bool" />.</param>
        public StorageHistoryUow(IRepositoryProvider<IStorageHistoryUow> repositoryProvider, IDbConnection connection, Action<StorageHistoryUow> rolledBack, Action<StorageHistoryUow> committed, bool readOnly)
        {
            this.ReadOnly = readOnly;
            this.RepositoryProvider = repositoryProvider;

            // Read-only units of work open no transaction, so Transaction stays null for them.
            if (!this.ReadOnly)
            {
                this.Transaction = connection.BeginTransaction();
            }

            // The property keeps the transaction for CreateCommand, while this field is cleared
            // after commit or rollback and marks whether there is still work to finish.
            this.transaction = this.Transaction;
            this.committed = committed;
            this.rolledBack = rolledBack;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets a value indicating whether ReadOnly
        /// </summary>
        public bool ReadOnly { get; private set; }

        /// <summary>
        ///     Gets the Transaction
        /// </summary>
        public IDbTransaction Transaction { get; private set; }

        public IResults Results => this.GetRepo<IResults>();

        /// <summary>
        ///     Gets or sets the RepositoryProvider
        /// </summary>
        protected IRepositoryProvider<IStorageHistoryUow> RepositoryProvider { get; set; }

        #endregion

        #region Interface

        /// <summary>
        ///     The SaveChanges.
        /// </summary>
        public void SaveChanges()
        {
            // A read-only unit of work, or one already committed, has no transaction to commit and
            // throws here.
            if (this.transaction == null)
            {
                throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");
            }

            this.transaction.Commit();
            // The callback releases the context's writer lock, so it must run after Commit; the
            // field is then cleared so a later Dispose does not roll back.
            this.committed(this);
            this.transaction = null;
        }

        /// <summary>
        /// Disposes the unit of work.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Gets the repo.
        /// </summary>
        /// <typeparam name="T">.</typeparam>
        /// <returns>The repository.</returns>
        private T GetRepo<T>() where T : class
        {
            return this.RepositoryProvider.GetRepository<T>();
        }

        /// <summary>
        ///     Disposes the IDisposable object's resources.
        /// </summary>
        /// <param name="disposing">Whether the object is disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // After SaveChanges the field is null, so disposing a committed writer does nothing
            // more; its lock was already released by the commit callback.
            if (this.transaction == null && !this.ReadOnly)
            {
                return;
            }

            if (!this.ReadOnly)
            {
                // An uncommitted writer is rolled back before the callback releases the writer
                // lock, so no other writer sees its partial changes.
                this.transaction.Rollback();
                this.transaction.Dispose();
                this.rolledBack(this);
                this.transaction = null;
            }
            else
            {
                // A read-only unit of work never has a transaction, so the callback only removes
                // it from the context's list.
                this.rolledBack(this);
            }
        }

        #endregion
    }
}
