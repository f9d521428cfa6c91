/*
 * Wraps a database connection as a unit of work: unless read-only, it opens a transaction when
 * built, serves the key vault repository through the provider, commits on SaveChanges and rolls
 * back on Dispose, reporting each outcome through the callbacks.
 */
using System;
using System.Data;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault
{
	public class KeyVaultUow : IKeyVaultUow
	{
		private readonly Action<KeyVaultUow> committed;
		private readonly Action<KeyVaultUow> rolledBack;
		private readonly bool readOnly;

		public bool ReadOnly { get; private set; }

		public IDbTransaction Transaction
		{
			get;
			private set;
		}

		private IDbTransaction transaction;

		public IKeyVault KeyVault => GetRepo<IKeyVault>();

		protected IRepositoryProvider<IKeyVaultUow> RepositoryProvider { get; set; }

		public KeyVaultUow(
			IRepositoryProvider<IKeyVaultUow> repositoryProvider
			, IDbConnection connection, Action<
			KeyVaultUow> rolledBack
			, Action<KeyVaultUow> committed, bool readOnly)
		{
			RepositoryProvider = repositoryProvider ?? throw new ArgumentNullException(nameof(repositoryProvider));
			ReadOnly = readOnly;
			if (!ReadOnly)
			{
				Transaction = connection.BeginTransaction();
			}

			// A private copy that SaveChanges and Dispose clear while the public property keeps
			// its value; null when read-only.
			transaction = Transaction;

			this.committed = committed;
			this.rolledBack = rolledBack;
			this.readOnly = readOnly;
		}

		public void SaveChanges()
		{
			if (transaction == null)
			{
				// Reached when read-only or after an earlier commit, since both leave the field
				// null.
				throw new InvalidOperationException("ALTERR_CONFIGCONTEXT_001");
			}

			transaction.Commit();
			committed(this);

			// Makes a later Dispose return early, so a committed transaction is never rolled back.
			transaction = null;
		}

		private T GetRepo<T>() where T : class
		{
			Func<IBaseContext<IKeyVaultUow>, IDatabase, object> _ = null;
			return RepositoryProvider.GetRepository<T>(_);
		}

		public void Dispose() => Dispose(true);

		protected virtual void Dispose(bool disposing)
		{
			if (!disposing)
			{
				return;
			}

			if (transaction == null && !readOnly)
			{
				return;
			}

			if (!readOnly)
			{
				transaction.Rollback();
				transaction.Dispose();
				rolledBack(this);
				transaction = null;
				return;
			}

			// Read-only units hold no transaction but still report rollback on each Dispose.
			rolledBack(this);
		}
	}
}
