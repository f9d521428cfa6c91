/*
 * Wraps one SQLite file as a base for stores whose schema a subclass supplies. Open connects, then
 * CreateOrVerify does one of two things: it builds a fresh schema (the key-value table, the
 * version row, then the subclass items), or it checks an existing schema and upgrades it first
 * when the stored version is older. State is shared across calls: the single connection, a
 * name-keyed cache of prepared commands, and at most one tracked transaction, held either as an
 * SQLiteTransaction or as a flag for a raw BEGIN IMMEDIATE. Open must succeed before any other
 * call. The cache must be reset whenever the schema changes.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SqlParam = System.Data.SQLite.SQLiteParameter;


namespace Lannoto.Providers.Deduplication.Stores.Databases
{
	/// <summary>
	/// Subclasses must provide a non-null schema array and a version number. Any objects created
	/// outside GetSchemaItems are neither verified nor dropped by Reset.
	/// </summary>
	public abstract class Database : IDisposable, IDedupDatabase
	{
		protected enum DatabaseSchemaItemType
		{
			Table,
			Index,
			View
		}

		/// <summary>
		/// Describes one schema object together with its exact CREATE text. Verification compares
		/// that text with the text SQLite recorded in sqlite_master, so editing CreateStatement
		/// without an upgrade makes an existing database fail as malformed.
		/// </summary>
		protected class DatabaseSchemaItem
		{
			public readonly string CreateStatement;
			public readonly string Name;
			public readonly DatabaseSchemaItemType Type;
			public readonly string TableName;
			/// <summary>
			/// False unless the second constructor sets it. When true, VerifySchemaItem reports
			/// success without querying.
			/// </summary>
			public readonly bool SkipVerification;

			public DatabaseSchemaItem(string name, string tableName, DatabaseSchemaItemType type, string createStatement)
			{
				if (createStatement == null) { throw new ArgumentNullException(nameof(createStatement)); }
				if (tableName == null) { throw new ArgumentNullException(nameof(tableName)); }
				if (name == null) { throw new ArgumentNullException(nameof(name)); }
				// Rejects values outside Table, Index and View, such as a cast like
				// (DatabaseSchemaItemType)5.
				if (!Enum.IsDefined(typeof(DatabaseSchemaItemType), type)) { throw new ArgumentNullException(nameof(type)); }
				CreateStatement = createStatement;
				Name = name;
				Type = type;
				TableName = tableName;
			}

			public DatabaseSchemaItem(string name, string tableName, DatabaseSchemaItemType type, string createStatement, bool skipVerification)
				: this(name, tableName, type, createStatement)
			{
				SkipVerification = skipVerification;
			}
		}

		/// <summary>
		/// Once set, Open refuses to run and a second Dispose does nothing.
		/// </summary>
		private bool disposed;
		public readonly string Path;
		protected readonly ILogProvider Logger;
		/// <summary>
		/// Null means closed, and CheckConnectionState relies on that. Only Open assigns it; a
		/// failed Open and Dispose set it back to null.
		/// </summary>
		protected SQLiteConnection DbConnection;
		/// <summary>
		/// Keys are chosen names, or for PrepareSql the SQL text itself. Every entry is bound to
		/// DbConnection and prepared, and this class disposes them all.
		/// </summary>
		private readonly Dictionary<string, SQLiteCommand> commands = new Dictionary<string, SQLiteCommand>();
		/// <summary>
		/// At most one of transaction and immediateTransactionStarted is active, because both Begin
		/// methods refuse while either is set.
		/// </summary>
		private SQLiteTransaction transaction;
		/// <summary>
		/// Created before the subclass items and dropped after them. lastUpdated holds
		/// DateTime.UtcNow.Ticks.
		/// </summary>
		private static readonly DatabaseSchemaItem[] DefaultSchemaItems = new[]
		{
			new DatabaseSchemaItem("lannoto_kvp", "lannoto_kvp", DatabaseSchemaItemType.Table, "CREATE TABLE `lannoto_kvp` (`key` TEXT NOT NULL PRIMARY KEY, `value` TEXT, `lastUpdated` INTEGER NOT NULL)"),
		};

		/// <summary>
		/// Stored as a decimal string. The "__" prefix keeps it out of reach of the public setter,
		/// KvpDelete and KvpCompareExchange.
		/// </summary>
		private const string DatabaseVersionKey = "__database_version__";

		/// <summary>
		/// Only stores its arguments; the file is not touched until Open. A null logger is replaced
		/// so that Logger is never null.
		/// </summary>
		protected Database(string path, ILogProvider logger)
		{
			if (path == null)
				throw new ArgumentNullException();
			this.Path = path;
			this.Logger = logger ?? BlankLogProvider.Instance;
		}

		/// <summary>
		/// Compared with the stored version. SetDatabaseVersion rejects equal or smaller values, so
		/// each schema change needs a larger number.
		/// </summary>
		protected abstract uint GetSchemaVersion();
		/// <summary>
		/// Items are created in array order and dropped in reverse by Reset, so an index must come
		/// after its table. A null return makes CreateOrVerify throw.
		/// </summary>
		protected abstract DatabaseSchemaItem[] GetSchemaItems();

		/// <summary>
		/// Called with the stored, older version number. The default throws, so any subclass that
		/// raises its version must override this.
		/// </summary>
		protected virtual void UpgradeSchema(uint previousVersion)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Last check on an existing database; false is reported as a malformed database. It is not
		/// run after fresh creation.
		/// </summary>
		protected virtual bool VerifyDataConstraints()
		{
			return true;
		}

		/// <summary>
		/// Runs once after a fresh schema is built. Open and Reset then also call
		/// PostOpenInitialization.
		/// </summary>
		protected virtual void PostCreateInitialization()
		{
		}

		protected virtual void PostOpenInitialization()
		{
		}

		/// <summary>
		/// Runs after either kind of transaction has been rolled back, before the tracking field or
		/// flag is cleared.
		/// </summary>
		protected virtual void PostRollbackTransaction()
		{
		}

		/// <summary>
		/// Uses a one-off command that is not cached, since CREATE statements run only once.
		/// </summary>
		protected void CreateSchemaItem(DatabaseSchemaItem item)
		{
			using (var cmd = new SQLiteCommand(item.CreateStatement, DbConnection))
				cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Builds, for example, "DROP TABLE IF EXISTS `lannoto_kvp`". IF EXISTS lets Reset run
		/// against a schema that was only partly created.
		/// </summary>
		protected void DropSchemaItem(DatabaseSchemaItem item)
		{
			using (var cmd = new SQLiteCommand("DROP " + item.Type.ToString().ToUpperInvariant() + " IF EXISTS `" + item.Name + "`", DbConnection))
				cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Counts sqlite_master rows that match type, name, owning table and exact SQL. Success
		/// requires exactly one match.
		/// </summary>
		private bool VerifySchemaItem(DatabaseSchemaItem item)
		{
			if (item.SkipVerification)
				return true;
			using (var cmd = new SQLiteCommand("select count(*) from sqlite_master where type = @A and name = @B and tbl_name = @C and sql =@D", DbConnection))
			{
				string type;
				// Maps the enum to the lowercase names used in sqlite_master's type column. Any
				// other value fails verification.
				switch (item.Type)
				{
					case DatabaseSchemaItemType.Index:
						type = "index";
						break;
					case DatabaseSchemaItemType.Table:
						type = "table";
						break;
					case DatabaseSchemaItemType.View:
						type = "view";
						break;
					default:
						return false;
				}
				cmd.Parameters.AddWithValue("@A", type);
				cmd.Parameters.AddWithValue("@B", item.Name);
				cmd.Parameters.AddWithValue("@C", item.TableName);
				cmd.Parameters.AddWithValue("@D", item.CreateStatement);
				return (long)cmd.ExecuteScalar() == 1;
			}
		}

		/// <summary>
		/// opening is true only for FileMode.Open, where the file must already hold a schema.
		/// </summary>
		private void CreateOrVerify(bool opening)
		{
			var schemaItems = GetSchemaItems();
			if (schemaItems == null)
				throw new FormatException("subclass does not define a schema");
			// Counts every schema object. Zero means a new or fully emptied file.
			var myCount = 0L;
			using (var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master", DbConnection))
				myCount = (long)cmd.ExecuteScalar();

			if (myCount == 0)
			{
				// In Open mode an empty file is rejected instead of being initialized.
				if (opening) throw new FormatException("found empty schema while opening db");
				// first create default items
				foreach (var defaultItem in DefaultSchemaItems)
					CreateSchemaItem(defaultItem);
				// then create version (because we do a db reset when opening to restore schema)
				SetDatabaseVersion(GetSchemaVersion());
				// reset command cache, because the version check does a kvp get
				ResetCommandCache();
				// then create all subclassed schema items
				foreach (var schemaItem in schemaItems)
					CreateSchemaItem(schemaItem);
				// initialize
				PostCreateInitialization();
				// A freshly built schema skips item verification and VerifyDataConstraints.
				return;
			}

			// verify the schema
			if (DefaultSchemaItems.Any(item => !VerifySchemaItem(item)))
				throw new Exception("malformed database");
			// Read through the indexer, which caches its get command. A missing row or non-numeric
			// text aborts the open.
			var dbVersion = this[DatabaseVersionKey];
			if (dbVersion == null)
				throw new Exception("schema version number not found");
			uint dbVersionInt;
			if (!uint.TryParse(dbVersion, out dbVersionInt))
				throw new Exception("database version number is corrupt");
			// Example with a stored version of 3 and a schema version of 2: this throws. With 2
			// stored and a schema version of 3, UpgradeSchema(2) runs, the cache is reset and "3"
			// is written.
			if (dbVersionInt > GetSchemaVersion())
				throw new Exception("Database was created by a more recent version");
			if (dbVersionInt < GetSchemaVersion())
			{
				UpgradeSchema(dbVersionInt);
				// reset command cache, because VerifySchemaItem will run select queries which are unaffected by UpgradeSchema
				// hence the database engine will not return the correct result because it has cached a select statement referring to an old table
				// this needs to be done BEFORE SetDatabaseVersion, because we do a KVP get internally there
				ResetCommandCache();
				// set the new version
				SetDatabaseVersion(GetSchemaVersion());
			}
			// Runs after any upgrade, so UpgradeSchema must leave every item matching its current
			// CreateStatement.
			if (schemaItems.Any(item => !VerifySchemaItem(item)))
				throw new Exception("malformed database");
			if (!VerifyDataConstraints())
				throw new Exception("malformed database");
		}

		/// <summary>
		/// Drops everything inside one immediate transaction: subclass items in reverse, then the
		/// key-value table, so the version row disappears too. CreateOrVerify(false) then finds an
		/// empty schema and rebuilds it outside that transaction. It fails if a transaction is
		/// already open.
		/// </summary>
		public void Reset()
		{
			PerformImmediateTransaction(() =>
			{
				foreach (var schemaItem in Enumerable.Reverse(GetSchemaItems()).Concat(Enumerable.Reverse(DefaultSchemaItems)))
					DropSchemaItem(schemaItem);
				// Cached commands refer to dropped objects. This also discards the cached BEGIN
				// IMMEDIATE, so the commit inside PerformImmediateTransaction prepares a new
				// COMMIT.
				ResetCommandCache();
			});
			// recreate everything
			CreateOrVerify(false);
			// initialize
			PostOpenInitialization();
		}

		/// <summary>
		/// Accepts only CreateNew, Open and OpenOrCreate. A call on an already open instance
		/// returns without checking mode.
		/// </summary>
		public void Open(FileMode mode)
		{
			if (disposed)
				throw new ObjectDisposedException("Database");
			if (DbConnection != null) return;

			try
			{
				// For CreateNew the missing-file requirement is checked here, before SQLite would
				// create the file.
				if (mode != FileMode.CreateNew &&
					mode != FileMode.Open &&
					mode != FileMode.OpenOrCreate)
					throw new ArgumentException("Unsupported mode: " + mode, nameof(mode));
				if (mode == FileMode.Open && !FileOp.Exists(Path))
					throw new FileNotFoundException("File not found: " + Path);
				if (mode == FileMode.CreateNew && FileOp.Exists(Path))
					throw new IOException("File already exists: " + Path);
				// A bare file name has an empty directory name, so no folder is created.
				if ((mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate) && !string.IsNullOrEmpty(Paths.GetDirectoryName(Path)))
					FolderOp.Create(Paths.GetDirectoryName(Path)); // create in case it doesn't exist

				try
				{
					var builder = new SQLiteConnectionStringBuilder
					{
						DataSource = Path,
						// As in ThinDB: under Mono connections do not enlist in WCF's leftover transaction scope.
						Enlist = Type.GetType("Mono.Runtime") == null,
					};
					// Subclass hook to add connection options before the connection is built.
					BuildConnectionString(builder);

					DbConnection = new SQLiteConnection(builder.ConnectionString){ ParseViaFramework = true };

					DbConnection.ParseViaFramework = true;
					DbConnection.Open();

					// With CreateNew or OpenOrCreate an empty file gets the full schema. With Open
					// it must already be valid.
					CreateOrVerify(mode == FileMode.Open);
					PostOpenInitialization();
				}
				catch
				{
					// On any failure the cache and connection are discarded, so DbConnection is
					// null again and a later Open can retry.
					ResetCommandCache();
					if (DbConnection != null)
						DbConnection.Dispose();
					DbConnection = null;
					throw;
				}
			}
			catch (Exception ex)
			{
				// Every failure, including bad mode and file errors, is rethrown with a fixed code
				// message and the original as InnerException.
				throw new Exception("ALTERR_DEDUP_DB_001", ex);
			}
		}
		protected virtual void BuildConnectionString(SQLiteConnectionStringBuilder builder)
		{
		}

		/// <summary>
		/// Runs quick_check when full is false and integrity_check otherwise. A pass needs a single
		/// "ok" row: "ok" passes, but a problem row or "ok" followed by another row fails. An empty
		/// result also passes, because the loop never runs.
		/// </summary>
		public bool PerformIntegrityCheck(bool full, bool checkForeignKeys)
		{
			try
			{
				CheckConnectionState();

				if (!full)
				{
					using (var cmd = new SQLiteCommand("PRAGMA quick_check", DbConnection))
					using (var reader = cmd.ExecuteReader())
					{
						var foundOk = false;
						while (reader.Read())
						{
							var obj = reader.GetValue(0);
							if (obj is DBNull)
								return false;
							var msg = (string)obj;
							if (!foundOk)
							{
								if (msg == "ok")
									foundOk = true;
								else
									return false;
							}
							else
							{
								return false;
							}
						}
					}
				}
				else
				{
					using (var cmd = new SQLiteCommand("PRAGMA integrity_check", DbConnection))
					using (var reader = cmd.ExecuteReader())
					{
						var foundOk = false;
						while (reader.Read())
						{
							var obj = reader.GetValue(0);
							if (obj is DBNull)
								return false;
							var msg = (string)obj;
							if (!foundOk)
							{
								if (msg == "ok")
									foundOk = true;
								else
									return false;
							}
							else
							{
								return false;
							}
						}
					}
				}

				// foreign_key_check returns one row per violation, so any row means failure.
				if (!checkForeignKeys) return true;

				using (var cmd = new SQLiteCommand("PRAGMA foreign_key_check", DbConnection))
				using (var reader = cmd.ExecuteReader())
					return !reader.Read();
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_DEDUP_DB_002", ex);
			}
		}

		/// <summary>
		/// Runs action inside BEGIN IMMEDIATE and commits if it returns normally. If it throws,
		/// this runs preRollbackAction, rolls back, runs postRollbackAction, and lets the original
		/// exception propagate. Transactions cannot nest. postCommitAction runs after the commit,
		/// so its failure cannot undo the data.
		/// </summary>
		public void PerformImmediateTransaction(Action action = null, Action postCommitAction = null, Action preRollbackAction = null, Action postRollbackAction = null)
		{
			CheckConnectionState();
			var mi = MethodBase.GetCurrentMethod();
			// Set only after action returns, so the finally block can tell success from an
			// exception without catching it.
			var commit = false;
			BeginTransactionImmediate();
			try
			{
				Logger.Trace(this, mi, "transaction started");
				action?.Invoke();
				commit = true;
			}
			finally
			{
				if (commit)
				{
					Logger.Trace(this, mi, "committing transaction");
					CommitTransaction();
					Logger.Trace(this, mi, "committed");

					if (postCommitAction != null)
					{
						Logger.Trace(this, mi, "executing post-commit");
						postCommitAction();
					}
				}
				else
				{
					// If preRollbackAction throws, the inner finally still rolls back. Its
					// exception then replaces the action's, and postRollbackAction is skipped.
					try
					{
						if (preRollbackAction != null)
						{
							Logger.Trace(this, mi, "executing pre rollback");
							preRollbackAction();
						}
					}
					catch (Exception exp)
					{
						Logger.Trace(this, mi, "an error occurred while executing pre-rollback", exp);
						throw;
					}
					finally
					{
						Logger.Trace(this, mi, "rolling back transaction");
						RollbackTransaction();
						Logger.Trace(this, mi, "rolled back");
					}

					if (postRollbackAction != null)
					{
						Logger.Trace(this, mi, "executing post-rollback");
						postRollbackAction();
					}
				}
			}
		}

		/// <summary>
		/// True from a successful BEGIN IMMEDIATE until the matching COMMIT or ROLLBACK issued
		/// through cached commands.
		/// </summary>
		private bool immediateTransactionStarted = false;

		/// <summary>
		/// Takes the write lock when the transaction starts. limit runs from 9 to 0, giving ten
		/// attempts; a busy error on the first nine sleeps 200 ms, so about 1.8 s of waiting passes
		/// before the last error propagates wrapped.
		/// </summary>
		public void BeginTransactionImmediate()
		{
			try
			{
				CheckConnectionState();
				if (transaction != null || immediateTransactionStarted)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Transaction already opened for " + Path);
					throw new InvalidOperationException("transaction already opened");
				}
				// Cached under the method name, so repeated transactions reuse one prepared
				// statement.
				var command = GetOrCreateCachedCommand(nameof(BeginTransactionImmediate), cmd => cmd.CommandText = "BEGIN IMMEDIATE");
				for (var limit = 9; limit >= 0; limit--)
					try
					{
						command.ExecuteNonQuery();
						immediateTransactionStarted = true;
						break;
					}
					catch (SQLiteException ex)
					{
						if (limit > 0 && ex.ErrorCode == 5/*database is locked*/)
							Thread.Sleep(200);
						else throw;
					}
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_DEDUP_DB_003", ex);
			}
		}

		/// <summary>
		/// The returned unit owns its ADO.NET transaction. The transaction field and flag are left
		/// untouched, so CommitTransaction, RollbackTransaction and the Begin checks do not see it.
		/// </summary>
		public IUnitOfWork StartTransaction()
		{
			CheckConnectionState();
			return new UnitOfWork(DbConnection.BeginTransaction(), Logger);
		}

		/// <summary>
		/// Tracks the ADO.NET transaction object in transaction; commit and rollback then go
		/// through its methods instead of raw SQL.
		/// </summary>
		public void BeginTransaction()
		{
			try
			{
				CheckConnectionState();
				if (transaction != null || immediateTransactionStarted)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Transaction already opened for " + Path);
					throw new InvalidOperationException("transaction already opened");
				}
				transaction = DbConnection.BeginTransaction(); // SQLite by default locks the database on writes
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_DEDUP_DB_003", ex);
			}
		}

		/// <summary>
		/// Commit and Rollback act once each and then null the reference, so later calls, including
		/// Dispose after Commit, do nothing. Dispose without Commit rolls back and logs a failure
		/// instead of throwing.
		/// </summary>
		private class UnitOfWork : IUnitOfWork
		{
			private SQLiteTransaction transaction;
			private readonly ILogProvider logger;

			public UnitOfWork(SQLiteTransaction transaction, ILogProvider logger)
			{
				this.transaction = transaction;
				this.logger = logger;
			}

			public void Dispose()
			{
				try
				{
					Rollback();
				}
				catch (Exception ex)
				{
					logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Rollback failed", ex);
				}
			}

			public void Commit()
			{
				if (transaction == null) return;

				transaction.Commit();
				transaction = null;
			}

			public void Rollback()
			{
				if (transaction == null) return;

				transaction.Rollback();
				transaction = null;
			}
		}

		/// <summary>
		/// The immediate flag is checked first. With failIfNoTransaction false, a missing
		/// transaction is only traced. State is cleared only after the commit succeeds, so a failed
		/// commit leaves it set for a rollback.
		/// </summary>
		public void CommitTransaction(bool failIfNoTransaction = true)
		{
			try
			{
				CheckConnectionState();
				if (immediateTransactionStarted)
				{
					var command = GetOrCreateCachedCommand(nameof(CommitTransaction), cmd => cmd.CommandText = "COMMIT");
					command.ExecuteNonQuery();
					immediateTransactionStarted = false;
				}
				else if (transaction != null)
				{
					transaction.Commit();
					transaction.Dispose();
					transaction = null;
				}
				else
				{
					if (failIfNoTransaction)
					{
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failing because transaction is not open for " + Path);
						throw new InvalidOperationException("transaction is not open");
					}

					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Transaction is not open for " + Path);
				}
			}
			catch (Exception ex)
			{
				// The message carries the path after a separator, after the code.
				throw new Exception("ALTERR_DEDUP_DB_004|^|" + Path, ex);
			}
		}

		/// <summary>
		/// Checks the ADO.NET transaction first. Unlike CommitTransaction, it has no lenient mode,
		/// so a missing transaction always throws.
		/// </summary>
		public void RollbackTransaction()
		{
			try
			{
				CheckConnectionState();
				if (transaction != null)
				{
					transaction.Rollback();
					transaction.Dispose();
					PostRollbackTransaction();
					transaction = null;
				}
				else if (immediateTransactionStarted)
				{
					var command = GetOrCreateCachedCommand(nameof(RollbackTransaction), cmd => cmd.CommandText = "ROLLBACK");
					command.ExecuteNonQuery();
					PostRollbackTransaction();
					immediateTransactionStarted = false;
				}
				else
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Transaction is not open for " + Path);
					throw new InvalidOperationException("transaction is not open");
				}
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_DEDUP_DB_005", ex);
			}
		}

		/// <summary>
		/// Binds the command to the current connection and prepares it. Dictionary.Add throws on a
		/// duplicate name, so callers look up the cache first.
		/// </summary>
		protected void CacheCommand(string name, SQLiteCommand cmd)
		{
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (cmd == null) throw new ArgumentNullException(nameof(cmd));
			cmd.Connection = DbConnection;
			cmd.Prepare(); // make sure to prepare asap
			commands.Add(name, cmd);
		}

		/// <summary>
		/// After this, every cached command is rebuilt and re-prepared on next use, against the
		/// current schema.
		/// </summary>
		protected void ResetCommandCache()
		{
			foreach (var cmd in commands)
				cmd.Value.Dispose();
			commands.Clear();
		}

		/// <summary>
		/// Returns null when the name is not cached.
		/// </summary>
		protected SQLiteCommand GetCachedCommand(string name)
		{
			SQLiteCommand cmd;
			commands.TryGetValue(name, out cmd);
			return cmd;
		}

		/// <summary>
		/// createAction runs only on a cache miss, so it should set the text and parameters; values
		/// are set by the caller on each use.
		/// </summary>
		protected SQLiteCommand GetOrCreateCachedCommand(string name, Action<SQLiteCommand> createAction)
		{
			var cmd = GetCachedCommand(name);
			if (cmd == null)
			{
				cmd = new SQLiteCommand();
				createAction(cmd);
				cmd.Connection = DbConnection;
				cmd.Prepare();
				CacheCommand(name, cmd);
			}
			return cmd;
		}

		/// <summary>
		/// "insert or replace" overwrites an existing key's value and timestamp. SetDatabaseVersion
		/// and InternalSetKvp share this command.
		/// </summary>
		private SQLiteCommand GetKvpSetCommand()
		{
			var cmd = GetCachedCommand("lannoto_kvp_set");
			if (cmd != null) return cmd;
			cmd = new SQLiteCommand("insert or replace into `lannoto_kvp` (`key`, `value`, `lastUpdated`) values (@A, @B, @C)");
			cmd.Parameters.Add("@A", DbType.String);
			cmd.Parameters.Add("@B", DbType.String);
			cmd.Parameters.Add("@C", DbType.Int64);
			CacheCommand("lannoto_kvp_set", cmd);
			return cmd;
		}

		/// <summary>
		/// Example: with "2" stored, version 3 writes "3" and version 2 throws. On a fresh database
		/// no row exists yet, so the check is skipped. The invariant culture keeps the text
		/// parseable by uint.TryParse.
		/// </summary>
		private void SetDatabaseVersion(uint version)
		{
			CheckConnectionState();
			var prevVersion = this[DatabaseVersionKey];
			if (prevVersion != null)
			{
				var prevVersionUint = uint.Parse(prevVersion);
				if (version <= prevVersionUint) throw new Exception("new database version number must be larger than the current version number");
			}
			var command = GetKvpSetCommand();
			command.Parameters["@A"].Value = DatabaseVersionKey;
			command.Parameters["@B"].Value = version.ToString(CultureInfo.InvariantCulture);
			command.Parameters["@C"].Value = DateTime.UtcNow.Ticks;
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Meant for subclasses. Only the version key is blocked, so other "__" keys that the
		/// public setter rejects can be written here.
		/// </summary>
		protected void InternalSetKvp(string key, string value)
		{
			CheckConnectionState();
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (key == DatabaseVersionKey) throw new Exception("reserved key");

			var command = GetKvpSetCommand();
			command.Parameters["@A"].Value = key;
			command.Parameters["@B"].Value = value;
			command.Parameters["@C"].Value = DateTime.UtcNow.Ticks;
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// The getter returns null for both a missing key and a NULL value, so the two look alike;
		/// it reads any key, including reserved ones. The setter rejects "__" keys.
		/// </summary>
		public string this[string key]
		{
			get
			{
				CheckConnectionState();
				if (key == null) throw new ArgumentNullException(nameof(key));
				// do not check in '__' for compatibility with v. 4.3

				var command = GetCachedCommand("lannoto_kvp_get");
				if (command == null)
				{
					command = new SQLiteCommand("select value from `lannoto_kvp` where `key` = @A");
					command.Parameters.Add("@A", DbType.String);
					CacheCommand("lannoto_kvp_get", command);
				}

				command.Parameters["@A"].Value = key;
				using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
				{
					if (!reader.Read())
						return null;
					if (reader.GetValue(0) is DBNull)
						return null;
					return reader.GetString(0);
				}
			}
			set
			{
				if (key == null) throw new ArgumentNullException(nameof(key));
				if (key.StartsWith("__")) throw new Exception("reserved key");
				InternalSetKvp(key, value);
			}
		}

		/// <summary>
		/// Updates only when the stored value equals oldValue. A missing key is not inserted and
		/// returns false. A null oldValue never matches, because SQL "=" with NULL is never true.
		/// Parameters are set by position, in the order they were added.
		/// </summary>
		protected bool KvpCompareExchangeInternal(string key, string value, string oldValue)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (key == DatabaseVersionKey) throw new Exception("reserved key");
			
			var command = GetOrCreateCachedCommand(nameof(KvpCompareExchange), cmd => {
				cmd.CommandText = "update `lannoto_kvp` set `value` = @A, `lastUpdated` = @B where `key` = @C and `value` = @D";
				cmd.Parameters.Add("@A", DbType.String);
				cmd.Parameters.Add("@B", DbType.Int64);
				cmd.Parameters.Add("@C", DbType.String);
				cmd.Parameters.Add("@D", DbType.String);
			});
			command.Parameters[0].Value = value;
			command.Parameters[1].Value = DateTime.UtcNow.Ticks;
			command.Parameters[2].Value = key;
			command.Parameters[3].Value = oldValue;
			// Success means exactly one row matched the key and the old value and was updated.
			return command.ExecuteNonQuery() == 1;
		}

		public bool KvpCompareExchange(string key, string value, string oldValue)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (key.StartsWith("__")) throw new Exception("reserved key");
			return KvpCompareExchangeInternal(key, value, oldValue);
		}

		/// <summary>
		/// Converts the stored ticks into a UTC DateTime. A missing key yields default(DateTime),
		/// that is 0 ticks.
		/// </summary>
		public DateTime KvpLastUpdatedUtc(string key)
		{
			CheckConnectionState();
			if (key == null) throw new ArgumentNullException(nameof(key));

			var command = GetCachedCommand("lannoto_kvp_lastupdated");
			if (command == null)
			{
				command = new SQLiteCommand("select `lastUpdated` from `lannoto_kvp` where `key` = @A");
				command.Parameters.Add("@A", DbType.String);
				CacheCommand("lannoto_kvp_lastupdated", command);
			}

			command.Parameters["@A"].Value = key;
			using (var reader = command.ExecuteReader(CommandBehavior.SingleResult))
				return reader.Read() ? new DateTime(reader.GetInt64(0), DateTimeKind.Utc) : default(DateTime);
		}

		/// <summary>
		/// Deleting a missing key affects no rows and raises no error.
		/// </summary>
		public void KvpDelete(string key)
		{
			CheckConnectionState();
			if (key == null) throw new ArgumentNullException(nameof(key));
			if (key.StartsWith("__")) throw new Exception("reserved key");

			var command = GetCachedCommand("lannoto_kvp_delete");
			if (command == null)
			{
				command = new SQLiteCommand("delete from `lannoto_kvp` where key = @A");
				command.Parameters.Add("@A", DbType.String);
				CacheCommand("lannoto_kvp_delete", command);
			}

			command.Parameters["@A"].Value = key;
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Parses with InternalVersionFormat and round-trip kind. Only text ending in "Z" comes
		/// back as Utc; an offset or no designator gives another kind, which is rejected as
		/// malformed.
		/// </summary>
		protected DateTime? GetDateFormKvp(string key)
		{
			var dateString = this[key];
			if (dateString == null)
				return null;
			var date = DateTime.ParseExact(dateString, InternalVersionFormat, null, DateTimeStyles.RoundtripKind);
			if (date.Kind != DateTimeKind.Utc)
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Database date for key '" + key + "' is not in UTC: " + dateString);
				throw new DedupException(DedupException.Codes.MalformedDataStore);
			}
			return date;
		}

		/// <summary>
		/// A null date deletes the key. Writes go through the public indexer, so "__" keys are
		/// rejected.
		/// </summary>
		public void SetDateToKvp(string key, DateTime? date)
		{
			if (date.HasValue)
			{
				if (date.Value.Kind != DateTimeKind.Utc)
					throw new ArgumentException("Date must be in UTC");
				this[key] = date.Value.ToString(InternalVersionFormat);
			}
			else
				KvpDelete(key);
		}

		/// <summary>
		/// Seven fraction digits keep full tick precision. K writes "Z" for UTC values.
		/// </summary>
		public const string InternalVersionFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK";

		/// <summary>
		/// Signals a closed database with IOException, which Open also treats as a failure.
		/// </summary>
		protected void CheckConnectionState()
		{
			if (DbConnection == null)
				throw new IOException("database is not open");
		}

		/// <summary>
		/// Rolls back any transaction this class tracks, and only traces a rollback failure. It
		/// then disposes the cached commands and the connection. Repeated calls return at once.
		/// </summary>
		public virtual void Dispose()
		{
			if (disposed)
				return;

			try
			{
				if (transaction != null || immediateTransactionStarted)
					RollbackTransaction();
			}
			catch (Exception ex)
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Rollback failed", ex);
			}

			foreach (var cmd in commands)
				cmd.Value.Dispose();
			if (DbConnection != null)
				DbConnection.Dispose();
			DbConnection = null;
			disposed = true;
		}

		/// <summary>
		/// The implicit conversion lets an instance be passed wherever a SQLiteParameter is
		/// expected, for example to the params overload of PrepareSql.
		/// </summary>
		protected class SqlParameter
		{
			public SQLiteParameter Parameter;

			public SqlParameter(string paramName, DbType paramType, object paramValue)
			{
				Parameter = new SQLiteParameter(paramName, paramType) { Value = paramValue };
			}

			public static implicit operator SQLiteParameter(SqlParameter source)
			{
				return source.Parameter;
			}
		}

		/// <summary>
		/// Use this instead of creating a new command so that your commands are automatically cached between calls.
		/// </summary>
		/// <param name="sql">SQL</param>
		/// <param name="paramsInitializer">Parameter initlaizer</param>
		/// <returns>SQLiteCommand</returns>
		protected SQLiteCommand PrepareSql(string sql, Action<SQLiteParameterCollection> paramsInitializer = null)
		{
			// The SQL text is the cache key. The initializer runs only on the first call, so
			// callers set parameter values on the returned command each time.
			var cmd = GetCachedCommand(sql);
			if (cmd == null)
			{
				cmd = new SQLiteCommand(sql);
				paramsInitializer?.Invoke(cmd.Parameters);
				CacheCommand(sql, cmd);
			}
			return cmd;
		}

		/// <summary>
		/// Materializes the sequence and defers to the array overload.
		/// </summary>
		protected SQLiteCommand PrepareSql(string sql, IEnumerable<SqlParam> parameters)
		{
			return PrepareSql(sql, parameters.ToArray());
		}

		/// <summary>
		/// The first call adds the given parameter objects. Later calls only copy values by name
		/// into the cached parameters, so they must reuse the same names.
		/// </summary>
		protected SQLiteCommand PrepareSql(string sql, params SqlParam[] parameters)
		{
			var cmd = GetCachedCommand(sql);
			if (cmd == null)
			{
				cmd = new SQLiteCommand(sql);
				if (parameters != null)
				{
					foreach (var param in parameters)
						cmd.Parameters.Add(param);
				}
				CacheCommand(sql, cmd);
			}
			else if (parameters != null)
			{
				// update the parameter values
				foreach (var param in parameters)
					cmd.Parameters[param.ParameterName].Value = param.Value;
			}
			return cmd;
		}

		/// <summary>
		/// Binds an outside command to the current connection; it must be reattached after a
		/// reopen.
		/// </summary>
		internal void AttachCommand(SQLiteCommand cmd)
		{
			cmd.Connection = DbConnection;
		}

		/// <summary>
		/// Names and columns are joined into the SQL unquoted, so they must be valid identifiers.
		/// Creation failures are traced and rethrown. The drop action is handed to CleanupHelper in
		/// the returned object.
		/// </summary>
		public ILocked CreateTemporaryIndex(string indexName, string tableName, params string[] columns)
		{
			var method = MethodBase.GetCurrentMethod();

			Logger.Trace(this, method, "Creating temporary index: " + tableName + "." + indexName);

			// Example: ("ix_a", "items", "x", "y") gives "CREATE INDEX ix_a ON items (x, y)".
			var sql = "CREATE INDEX " + indexName + " ON " + tableName + " (" + string.Join(", ", columns) + ")";
			try
			{
				PrepareSql(sql).ExecuteNonQuery();
				Logger.Trace(this, method, "Created");
			}
			catch (Exception exp)
			{
				Logger.Trace(this, method, "Failed creating temporary index: " + sql, exp);
				throw;
			}

			return new CleanupHelper(() =>
			{
				Logger.Trace(this, method, "Dropping temporary index: " + tableName + "." + indexName);
				// Also cached by its text, so dropping and recreating the same index reuses the
				// prepared commands.
				PrepareSql("DROP INDEX " + indexName).ExecuteNonQuery();
				Logger.Trace(this, method, "Dropped");
			}, Logger, true);
		}
	}
}
