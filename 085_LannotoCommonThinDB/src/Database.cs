/*
 * Base class for SQLite-backed stores whose subclasses supply a list of schema items and a schema
 * version number. Open either builds a new file (key/value table, stored version, last-vacuum
 * stamp, then the subclass items) or checks an existing one, calling the upgrade or downgrade hook
 * when the stored version differs from the code's. The key/value table holds internal entries
 * under keys starting with "__" and user entries through the indexer. Prepared commands are cached
 * by name or SQL text and are bound to the connection that was open when they were cached. Open
 * must succeed before any other call, and Release disposes the cached commands and closes the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Utils = Lannoto.Common.Utils;
using System.Data.SQLite;
using System.Globalization;
using Lannoto.Common.Utils;

namespace Lannoto.Common.ThinDB
{
    /// <summary>
    /// Subclasses must implement GetSchemaItems and GetSchemaVersion. They may override the
    /// upgrade, downgrade, verification and post-open hooks, which CreateOrVerify and Open call in
    /// a fixed order.
    /// </summary>
    public abstract class Database : Utils::Releasable, IDatabase
    {
        /// <summary>
        /// Used as the SQLite DataSource and in trace messages; the constructor rejects null.
        /// </summary>
        public readonly string Path;
        /// <summary>
        /// Null until Open succeeds, and null again after a failed Open or after Release;
        /// CheckConnectionState treats null as "not open".
        /// </summary>
        protected SQLiteConnection DbConnection;
        /// <summary>
        /// Holds the single implicit transaction opened by BeginTransaction, and is null when none
        /// is open. StartTransaction does not use this field.
        /// </summary>
        IUnitOfWork transaction;
        /// <summary>
        /// Begins with "__", so the public indexer setter and KvpDelete refuse it; only
        /// SetLastVacuum writes it.
        /// </summary>
        const string LastVacuumKey = "__last_vacuum__";

        /// <summary>
        /// Round-trip format with seven fractional digits; K writes "Z" for a UTC DateTime and an
        /// offset such as "+02:00" for a DateTimeOffset or local DateTime.
        /// </summary>
        public const string InternalVersionFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK";

        /// <summary>
        /// Must not return null, or CreateOrVerify throws. Items are created in array order, and
        /// each one is later verified against the exact SQL text that SQLite stored.
        /// </summary>
        protected abstract DatabaseSchemaItem[] GetSchemaItems();
        /// <summary>
        /// The code's current schema version; CreateOrVerify compares it with the version stored in
        /// the file to pick upgrade, downgrade or neither.
        /// </summary>
        protected abstract uint GetSchemaVersion();

        /// <summary>
        /// VerifySchemaItem maps each member to the type string SQLite writes in sqlite_master:
        /// "table", "index" or "view".
        /// </summary>
        protected enum DatabaseSchemaItemType
        {
            Table,
            Index,
            View
        }

        /// <summary>
        /// One schema object. CreateStatement must match character for character the sql text that
        /// SQLite keeps in sqlite_master, because verification compares that text directly.
        /// </summary>
        protected class DatabaseSchemaItem
        {
            public readonly string CreateStatement;
            public readonly string Name;
            public readonly DatabaseSchemaItemType Type;
            /// <summary>
            /// Matched against sqlite_master.tbl_name: the object's own name for a table or view,
            /// and the indexed table's name for an index.
            /// </summary>
            public readonly string TableName;

            public DatabaseSchemaItem(string name,
                                      string tableName,
                                      DatabaseSchemaItemType type,
                                      string createStatement)
            {
                // Rejects values outside the enum, such as an integer cast to the enum type,
                // before any field is set.
                if (!Enum.IsDefined(typeof(DatabaseSchemaItemType), type)) throw new ArgumentNullException("type");
                Name = name ?? throw new ArgumentNullException("name");
                TableName = tableName ?? throw new ArgumentNullException("tableName");
                Type = type;
                CreateStatement = createStatement ?? throw new ArgumentNullException("createStatement");
            }

            /// <summary>
            /// Shorthand for tables and views, whose tbl_name equals their own name.
            /// </summary>
            public DatabaseSchemaItem(string name,
                                      DatabaseSchemaItemType type,
                                      string createStatement)
                : this(name, name, type, createStatement)
            {
            }
        }

        /// <summary>
        /// Key/value entry that holds the stored schema version as a decimal string.
        /// </summary>
        public const string SchemaVersionKey = "__database_version__";
        /// <summary>
        /// Cached parsed stored version, filled lazily by InternalOptionalSchemaVersion and cleared
        /// when Open fails, so the next Open reads it again.
        /// </summary>
        protected uint? _schemaVersion = null;
        /// <summary>
        /// Version found in an existing file at Open; it stays null when Open created the schema,
        /// which is what WasSchemaCreated checks.
        /// </summary>
        protected uint? _initialSchemaVersion = null;

        /// <summary>
        /// Keyed either by a fixed name or by the SQL text itself, so both share one key space.
        /// Each command is bound to the connection that was open when it was cached.
        /// </summary>
        readonly Dictionary<string, SQLiteCommand> commands = new Dictionary<string, SQLiteCommand>();

        /// <summary>
        /// Called by CreateOrVerify with the stored version when it is lower than GetSchemaVersion.
        /// After it returns, the stored version is set to the current one and every item is
        /// verified, so the hook must leave the schema exactly as GetSchemaItems describes it. The
        /// default refuses every upgrade.
        /// </summary>
        protected virtual void UpgradeSchema(uint presentVersion)
        {
            throw new NotSupportedException(string.Format("Upgrading schema from version {0} to {1} is not supported", presentVersion, GetSchemaVersion()));
        }

        /// <summary>
        /// Called when the file's stored version is higher than the code's; the default refuses, so
        /// Open fails.
        /// </summary>
        protected virtual void DowngradeSchema(uint presentVersion)
        {
            throw new DatabaseException("DatabaseWasCreatedByAMoreRecentVersion");
        }

        /// <summary>
        /// Runs only on existing files, after schema verification; returning false makes Open fail
        /// with MalformedDatabaseError.
        /// </summary>
        protected virtual bool VerifyDataConstraints()
        {
            return true;
        }

        /// <summary>
        /// Runs once, after all default and subclass items have been created in a new file and
        /// before PostOpenInitialization.
        /// </summary>
        protected virtual void PostCreateInitialization()
        {
        }

        /// <summary>
        /// Runs after create or verify on every successful Open; if it throws, Open disposes the
        /// connection and fails.
        /// </summary>
        protected virtual void PostOpenInitialization()
        {
        }

        /// <summary>
        /// Called after the implicit transaction has been rolled back and disposed, but before the
        /// transaction field is cleared.
        /// </summary>
        protected virtual void PostRollbackTransaction()
        {
        }

        /// <summary>
        /// Only stores the path; no file access happens until Open.
        /// </summary>
        protected Database(string path)
        {
            Path = path ?? throw new ArgumentNullException("path");
        }

        /// <summary>
        /// Runs the item's statement as written on the open connection; a failure here during
        /// creation makes Open fail.
        /// </summary>
        protected void CreateSchemaItem(DatabaseSchemaItem item)
        {
            Tracer.Debug(string.Format("Creating {0} {1}", item.Type, item.Name), this);
            using (var cmd = new SQLiteCommand(item.CreateStatement, DbConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Passes only when exactly one sqlite_master row matches type, name, table name and sql
        /// text. Because the text is compared exactly, a statement that differs only in whitespace
        /// or case fails, and the method logs and returns false instead of throwing.
        /// </summary>
        protected bool VerifySchemaItem(DatabaseSchemaItem item)
        {
            Tracer.Debug(string.Format("Verifying {0} {1}", item.Type, item.Name), this);
            using (var cmd = new SQLiteCommand("select count(*) from sqlite_master where type = @A and name = @B and tbl_name = @C and sql =@D", DbConnection))
            {
                string type;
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
                        // Items built through the constructor always hold a defined type, so they
                        // do not reach this branch.
                        return false;
                }
                cmd.Parameters.AddWithValue("@A", type);
                cmd.Parameters.AddWithValue("@B", item.Name);
                cmd.Parameters.AddWithValue("@C", item.TableName);
                cmd.Parameters.AddWithValue("@D", item.CreateStatement);
                // SQLite returns count(*) as a 64-bit integer, so the result is unboxed as long.
                if ((long)cmd.ExecuteScalar() == 1)
                {
                    return true;
                }
                Tracer.Error(string.Format("Could not verify {0} {1}", item.Type, item.Name), this);
                return false;
            }
        }

        /// <summary>
        /// Returns at once if a connection already exists, whatever the mode. Open needs an
        /// existing file with a schema, CreateNew needs the file to be absent, and OpenOrCreate
        /// accepts either. Every failure, including an unsupported mode, comes out as
        /// DatabaseException "OpeningOrCreateDatabaseError".
        /// </summary>
        public void Open(FileMode mode)
        {
            if (DbConnection != null) return;
            try
            {
                if ((mode != FileMode.Open) && (mode != FileMode.CreateNew) && (mode != FileMode.OpenOrCreate))
                {
                    throw new ArgumentException("Unsupported mode: " + mode, "mode");
                }
                // These checks run before connecting, because opening a SQLite connection on a
                // missing path creates the file.
                if ((mode == FileMode.Open) && (!File.Exists(Path)))
                {
                    throw new FileNotFoundException("File not found: " + Path);
                }
                if ((mode == FileMode.CreateNew) && (File.Exists(Path)))
                {
                    throw new IOException("File already exists: " + Path);
                }
                // Creates the parent folder for the create modes; for a bare file name
                // GetDirectoryName returns an empty string, so this is skipped.
                if ((mode == FileMode.CreateNew) || (mode == FileMode.OpenOrCreate))
                {
                    var directory = System.IO.Path.GetDirectoryName(Path);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                }
                // Any failure after this point undoes the partial open, so a later Open call
                // starts again from nothing.
                try
                {
                    // Foreign key enforcement is a per-connection setting in SQLite, so it is
                    // enabled here for every connection.
                    var connectionStringBuilder = new SQLiteConnectionStringBuilder
                    {
                        DataSource = Path,
                        ForeignKeys = true,
                        // Under Mono a transaction scope that WCF leaves on the thread would take the
                        // connection in and roll its writes back: connections do not enlist there.
                        Enlist = Type.GetType("Mono.Runtime") == null
                    };
                    // Called after the defaults are set, so a subclass can change or override any
                    // of them.
                    BuildConnectionString(connectionStringBuilder);
                    DbConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString)
                    {
                        ParseViaFramework = true
                    };
                    DbConnection.ParseViaFramework = true;
                    DbConnection.Open();
                    // Only FileMode.Open treats a blank file as an error. OpenOrCreate builds the
                    // schema in an empty existing file, and CreateNew always starts from a new
                    // file.
                    CreateOrVerify(mode == FileMode.Open);
                    PostOpenInitialization();
                }
                catch (Exception)
                {
                    // Cached commands are bound to the failed connection, so they are disposed
                    // first, and the version cache is cleared so the next Open reads it from the
                    // new file.
                    ResetCommandCache();
                    _schemaVersion = null;
                    DbConnection?.Dispose();
                    DbConnection = null;
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Wraps both the mode and file checks above and the rethrown failure from the
                // inner block.
                throw new DatabaseException("OpeningOrCreateDatabaseError", ex);
            }
        }

        /// <summary>
        /// Hook for subclasses to adjust connection settings; the default adds nothing.
        /// </summary>
        protected virtual void BuildConnectionString(SQLiteConnectionStringBuilder connectionStringBuilder)
        {
        }

        /// <summary>
        /// Returns true only when the chosen check reports a single "ok" row and, if requested,
        /// foreign_key_check reports no violations. Any error, including an unopened database, is
        /// wrapped as "DatabaseIntegrityCheckError".
        /// </summary>
        public bool PerformIntegrityCheck(bool full, bool checkForeignKeys)
        {
            try
            {
                CheckConnectionState();
                // See "Pragma PRAGMA quick_check"
                if (full)
                {
                    using (var cmd = new SQLiteCommand("PRAGMA integrity_check", DbConnection))
                    using (var reader = cmd.ExecuteReader())
                    {
                        // SQLite reports a single "ok" row when it finds no problems, and one row
                        // per problem otherwise. A first row other than "ok" returns false, and so
                        // does any second row.
                        var firstRecord = true;
                        while (reader.Read())
                        {
                            var val = reader.GetValue(0);
                            if (val is DBNull)
                            {
                                // We got result: `null: database disk image is malformed`
                                // from Sqlite version 3.29. - re-opening the database worked
                                // The Sqlite release notes for 3.30.0 (https://sqlite.org/releaselog/3_30_0.html)
                                // indicate that the integrity check algoritm changed and corrected some cases
                                // which was previously producing false possitives.
                                return false;
                            }
                            if (firstRecord)
                            {
                                if ((string)val != "ok") return false;
                                firstRecord = false;
                                continue;
                            }
                            return false;
                        }
                    }
                }
                else
                {
                    // Read the same way as the full check: a single "ok" row passes, and anything
                    // else returns false.
                    using (var cmd = new SQLiteCommand("PRAGMA quick_check", DbConnection))
                    using (var reader = cmd.ExecuteReader())
                    {
                        var firstRecord = true;
                        while (reader.Read())
                        {
                            var val = reader.GetValue(0);
                            if (val is DBNull)
                            {
                                return false;
                            }
                            if (firstRecord)
                            {
                                if ((string)val != "ok") return false;
                                firstRecord = false;
                                continue;
                            }
                            return false;
                        }
                    }
                }

                // foreign_key_check returns one row per violating row, so reading any row at all
                // means the check failed.
                if (checkForeignKeys)
                {
                    using (var cmd = new SQLiteCommand("PRAGMA foreign_key_check", DbConnection))
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("DatabaseIntegrityCheckError", ex);
            }
        }

        /// <summary>
        /// Independent of the implicit transaction field: the caller owns the returned unit, and
        /// disposing it without Commit rolls it back.
        /// </summary>
        public IUnitOfWork StartTransaction()
        {
            CheckConnectionState();
            return new UnitOfWork(DbConnection.BeginTransaction());
        }

        /// <summary>
        /// Allows at most one implicit transaction at a time; a second call before commit or
        /// rollback throws, and the error is wrapped as "DatabaseTransactionCreationError".
        /// </summary>
        public void BeginTransaction()
        {
            try
            {
                CheckConnectionState();
                if (transaction != null)
                {
                    Tracer.Fatal("Transaction already opened for " + Path, this);
                    throw new InvalidOperationException("Transaction already opened");
                }
                transaction = StartTransaction();
            }
            catch (Exception ex)
            {
                throw new DatabaseException("DatabaseTransactionCreationError", ex);
            }
        }

        /// <summary>
        /// With failIfNoTransaction false, a missing transaction is only logged and the call
        /// returns. Otherwise the missing transaction throws, and like commit failures it is
        /// wrapped as "SaveFileError".
        /// </summary>
        public void CommitTransaction(bool failIfNoTransaction = true)
        {
            try
            {
                CheckConnectionState();
                if (transaction == null)
                {
                    if (failIfNoTransaction)
                    {
                        Tracer.Fatal("Failing because transaction is not open for " + Path, this);
                        throw new InvalidOperationException("Transaction is not open");
                    }
                    Tracer.Info("Transaction is not open for " + Path, this);
                    return;
                }
                transaction.Commit();
                // After Commit the unit holds no transaction, so the rollback inside Dispose does
                // nothing.
                transaction.Dispose();
                transaction = null;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("SaveFileError", ex);
            }
        }

        /// <summary>
        /// Throws, wrapped as "RollBackDatabaseTransactionError", when no implicit transaction is
        /// open. Otherwise it rolls back, disposes, runs the hook and then clears the field.
        /// </summary>
        public void RollbackTransaction()
        {
            try
            {
                CheckConnectionState();
                if (transaction == null)
                {
                    Tracer.Fatal("Transaction is not open for " + Path, this);
                    throw new InvalidOperationException("transaction is not open");
                }
                transaction.Rollback();
                transaction.Dispose();
                PostRollbackTransaction();
                transaction = null;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("RollBackDatabaseTransactionError", ex);
            }
        }

        /// <summary>
        /// Binds the command to the current connection, prepares it and stores it. Dictionary.Add
        /// throws on a name that is already cached, so callers look the name up first.
        /// </summary>
        protected void CacheCommand(string name, SQLiteCommand cmd)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (cmd == null) throw new ArgumentNullException("cmd");
            cmd.Connection = DbConnection;
            cmd.Prepare();
            commands.Add(name, cmd);
        }

        /// <summary>
        /// Disposes each cached command before emptying the dictionary.
        /// </summary>
        protected void ResetCommandCache()
        {
            foreach (var i in commands)
            {
                i.Value.Dispose();
            }
            commands.Clear();
        }

        /// <summary>
        /// Returns null for an unknown name; callers then build, cache and return a new command.
        /// </summary>
        protected SQLiteCommand GetCachedCommand(string name)
        {
            SQLiteCommand cmd;
            if (commands.TryGetValue(name, out cmd)) return cmd;
            return null;
        }

        /// <summary>
        /// "insert or replace" on the primary key makes this an upsert: writing an existing key
        /// replaces its value and its lastUpdated together.
        /// </summary>
        SQLiteCommand GetKvpSetCommand()
        {
            SQLiteCommand command = GetCachedCommand("lannoto_kvp_set");
            if (command != null) return command;
            command = new SQLiteCommand("insert or replace into `lannoto_kvp` (`key`, `value`, `lastUpdated`) values (@A, @B, @C)");
            command.Parameters.Add("@A", DbType.String);
            command.Parameters.Add("@B", DbType.String);
            command.Parameters.Add("@C", DbType.Int64);
            CacheCommand("lannoto_kvp_set", command);
            return command;
        }

        /// <summary>
        /// Skips the reserved-key check, since it writes the "__" key on purpose. The stamp keeps
        /// the local offset in its text.
        /// </summary>
        void SetLastVacuum(DateTimeOffset lastVacuum)
        {
            CheckConnectionState();
            var cmd = GetKvpSetCommand();
            cmd.Parameters["@A"].Value = LastVacuumKey;
            cmd.Parameters["@B"].Value = lastVacuum.ToString(InternalVersionFormat);
            // lastUpdated is stored as UTC ticks, and KvpLastUpdatedUtc turns it back into a UTC
            // DateTime.
            cmd.Parameters["@C"].Value = DateTime.UtcNow.Ticks;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// No reserved-key check, so internal entries such as the schema version go through here. A
        /// null value is stored as NULL, which the getter reads back as null.
        /// </summary>
        protected void InternalSetKvp(string key, string value)
        {
            if (key == null) throw new ArgumentNullException("key");
            CheckConnectionState();
            var cmd = GetKvpSetCommand();
            cmd.Parameters["@A"].Value = key;
            cmd.Parameters["@B"].Value = value;
            cmd.Parameters["@C"].Value = DateTime.UtcNow.Ticks;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads any key, reserved ones included, and returns null both for a missing key and for a
        /// NULL value. Writes reject keys that begin with "__".
        /// </summary>
        public string this[string key]
        {
            get
            {
                CheckConnectionState();
                SQLiteCommand cmd = GetCachedCommand("lannoto_kvp_get");
                if (cmd == null)
                {
                    cmd = new SQLiteCommand("select value from `lannoto_kvp` where `key` = @A");
                    cmd.Parameters.Add("@A", DbType.String);
                    CacheCommand("lannoto_kvp_get", cmd);
                }
                cmd.Parameters["@A"].Value = key ?? throw new ArgumentNullException("key");
                // The key is the primary key, so at most one row can come back.
                using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
                {
                    if (!reader.Read()) return null;
                    if (reader.GetValue(0) is DBNull) return null;
                    return reader.GetString(0);
                }
            }
            set
            {
                if (key == null) throw new ArgumentNullException("key");
                // The "__" prefix is kept for internal entries such as SchemaVersionKey and
                // LastVacuumKey. A null value stores NULL; it does not delete the entry.
                if (key.StartsWith("__")) throw new DatabaseException("ReservedKeyError");
                InternalSetKvp(key, value);
            }
        }

        /// <summary>
        /// Returns default(DateTime), with zero ticks and Unspecified kind, when the key is absent.
        /// </summary>
        public DateTime KvpLastUpdatedUtc(string key)
        {
            CheckConnectionState();
            SQLiteCommand cmd = GetCachedCommand("lannoto_kvp_lastupdated");
            if (cmd == null)
            {
                cmd = new SQLiteCommand("select `lastUpdated` from `lannoto_kvp` where `key` = @A");
                cmd.Parameters.Add("@A", DbType.String);
                CacheCommand("lannoto_kvp_lastupdated", cmd);
            }
            cmd.Parameters["@A"].Value = key ?? throw new ArgumentNullException("key");
            using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
                return reader.Read() ? new DateTime(reader.GetInt64(0), DateTimeKind.Utc) : default(DateTime);
        }

        /// <summary>
        /// Deleting a key that does not exist affects no rows and raises no error.
        /// </summary>
        public void KvpDelete(string key)
        {
            CheckConnectionState();
            if (key == null) throw new ArgumentNullException("key");
            if (key.StartsWith("__")) throw new DatabaseException("ReservedKeyError");
            SQLiteCommand cmd = GetCachedCommand("lannoto_kvp_delete");
            if (cmd == null)
            {
                cmd = new SQLiteCommand("delete from `lannoto_kvp` where key = @A");
                cmd.Parameters.Add("@A", DbType.String);
                CacheCommand("lannoto_kvp_delete", cmd);
            }
            cmd.Parameters["@A"].Value = key;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Missing keys give null. With RoundtripKind, text ending in "Z" parses as Utc kind, while
        /// text with an offset such as "+02:00" parses as Local and is rejected below. Text that
        /// does not match the format makes ParseExact throw.
        /// </summary>
        protected DateTime? GetDateFormKvp(string key)
        {
            var val = this[key];
            if (val == null) return null;
            var realDate = DateTime.ParseExact(val, InternalVersionFormat, null, DateTimeStyles.RoundtripKind);
            if (realDate.Kind != DateTimeKind.Utc)
            {
                Tracer.Fatal("Database date for key '" + key + "' is not in UTC: " + val, this);
                throw new DatabaseException("DatabaseDateNotUtc");
            }
            return realDate;
        }

        /// <summary>
        /// Null deletes the entry. A value must have Utc kind so the stored text ends in "Z" and
        /// GetDateFormKvp accepts it. Writing goes through the indexer, so reserved keys are
        /// refused.
        /// </summary>
        public void SetDateToKvp(string key, DateTime? date)
        {
            if (date.HasValue)
            {
                if (date.Value.Kind != DateTimeKind.Utc) throw new ArgumentException("Date must be in UTC");
                this[key] = date.Value.ToString(InternalVersionFormat);
            }
            else
            {
                KvpDelete(key);
            }
        }

        /// <summary>
        /// Goes through the indexer, so "__" keys are refused and a null value is stored as NULL.
        /// </summary>
        public void SetStringToKvp(string key, string backupEntityIdentifier)
        {
            this[key] = backupEntityIdentifier;
        }

        /// <summary>
        /// Parsed once and then cached. NumberStyles.None accepts digits only: "12" parses, but "
        /// 12", "+3", "-1" and values above uint.MaxValue fail and throw
        /// "DatabaseVersionNumberIsCorrupt". A missing entry returns null and is not cached.
        /// </summary>
        protected uint? InternalOptionalSchemaVersion
        {
            get
            {
                if (_schemaVersion == null)
                {
                    var val = this[SchemaVersionKey];
                    if (val == null) return null;
                    uint schemaVersion;
                    if (!uint.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out schemaVersion))
                    {
                        Tracer.Error("Schema version is invalid: " + val, this);
                        throw new DatabaseException("DatabaseVersionNumberIsCorrupt");
                    }
                    _schemaVersion = schemaVersion;
                }
                return _schemaVersion;
            }
            set
            {
                // Writes only when the value differs from the cached one; null is stored as NULL.
                if (_schemaVersion != value)
                {
                    var realValue = value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;
                    Tracer.Debug("Setting schema version to " + realValue, this);
                    InternalSetKvp(SchemaVersionKey, realValue);
                    _schemaVersion = value;
                }
            }
        }

        /// <summary>
        /// Same as the optional form, but a missing version throws "SchemaVersionNumberNotFound".
        /// </summary>
        protected uint InternalSchemaVersion
        {
            get
            {
                var val = InternalOptionalSchemaVersion;
                if (val == null)
                {
                    Tracer.Error("Schema version is null", this);
                    throw new DatabaseException("SchemaVersionNumberNotFound");
                }
                return val.Value;
            }
            set
            {
                InternalOptionalSchemaVersion = value;
            }
        }

        /// <summary>
        /// The code's version from GetSchemaVersion, not the one stored in the file.
        /// </summary>
        public uint SchemaVersion { get { return GetSchemaVersion(); } }

        public uint? InitialSchemaVersion { get { return _initialSchemaVersion; } }

        /// <summary>
        /// True after Open created the schema, and also before any Open, since the field starts
        /// null.
        /// </summary>
        public bool WasSchemaCreated { get { return !_initialSchemaVersion.HasValue; } }

        /// <summary>
        /// Example: a stored version of 3 with GetSchemaVersion returning 4 gives true; a newly
        /// created file gives false.
        /// </summary>
        public bool WasSchemaChanged { get { return _initialSchemaVersion.HasValue && (_initialSchemaVersion != GetSchemaVersion()); } }

        /// <summary>
        /// Only checks that a connection object exists. The IOException is thrown and caught so
        /// that callers always get an InvalidOperationException with it as the inner exception.
        /// </summary>
        protected void CheckConnectionState()
        {
            try
            {
                if (DbConnection == null) throw new IOException("Database is not open");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Database not in a usable state", ex);
            }
        }

        /// <summary>
        /// The key/value table. It is created first in every new file and verified in every
        /// existing one, so this text must match the stored sql exactly.
        /// </summary>
        static readonly DatabaseSchemaItem[] DefaultSchemaItems = new DatabaseSchemaItem[] {
            new DatabaseSchemaItem("lannoto_kvp", "lannoto_kvp", DatabaseSchemaItemType.Table,
            "CREATE TABLE `lannoto_kvp` (`key` TEXT NOT NULL PRIMARY KEY, `value` TEXT, `lastUpdated` INTEGER NOT NULL)")};

        /// <summary>
        /// Decides between building and checking by counting all rows in sqlite_master: zero means
        /// a blank file.
        /// </summary>
        private void CreateOrVerify(bool opening)
        {
            var mainSchemaItems = GetSchemaItems();
            if (mainSchemaItems == null)
                throw new FormatException("subclass does not define a schema");

            long rows;
            using (var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master", DbConnection))
                rows = (long)cmd.ExecuteScalar();

            // The key/value table must be created before the version and the vacuum stamp can be
            // written into it.
            if (rows == 0)
            {
                Tracer.Debug("Found a blank database", this);
                if (opening) throw new FormatException("found empty schema while opening db");

                Tracer.Debug("Creating default schema items", this);
                foreach (var i in DefaultSchemaItems)
                {
                    CreateSchemaItem(i);
                }
                Tracer.Debug("Default schema items created", this);

                var version = GetSchemaVersion();
                // _initialSchemaVersion stays null on this path, which makes WasSchemaCreated
                // true.
                InternalOptionalSchemaVersion = version;

                var currentDate = DateTimeOffset.Now;
                Tracer.Debug("Setting database last vacuum to " + currentDate.ToString(InternalVersionFormat), this);
                // Stamping the creation time makes PerformPeriodicVacuum measure its first
                // interval from creation.
                SetLastVacuum(currentDate);

                Tracer.Debug("Creating application schema items", this);
                foreach (var i in mainSchemaItems)
                {
                    CreateSchemaItem(i);
                }
                Tracer.Debug("Application schema items created", this);

                PostCreateInitialization();

                Tracer.Debug("Database created", this);
            }
            else
            {
                Tracer.Debug("database schema is not empty. Verifying default items", this);
                // Any stops at the first item that fails; VerifySchemaItem already logs which one
                // it was.
                if (DefaultSchemaItems.Any(item => !VerifySchemaItem(item)))
                {
                    Tracer.Fatal("default schema items verification failed", this);
                    throw new DatabaseException("MalformedDatabaseError");
                }
                // Throws when the stored version is missing or cannot be parsed, so Open fails
                // before any hook runs.
                _initialSchemaVersion = InternalSchemaVersion;
                Tracer.Debug(string.Format("Schema version {0}", _initialSchemaVersion), this);
                uint currentDefinitionSchemaVersion = GetSchemaVersion();

                if (_initialSchemaVersion > currentDefinitionSchemaVersion)
                {
                    Tracer.Debug(string.Format("Schema version {0} > {1}, downgrading", _initialSchemaVersion, currentDefinitionSchemaVersion), this);
                    DowngradeSchema(_initialSchemaVersion.Value);
                    Tracer.Debug("Schema downgrade complete", this);
                    // Written only after the hook returns; if the hook throws, the stored version
                    // stays as it was and Open fails.
                    InternalSchemaVersion = currentDefinitionSchemaVersion;
                }
                else if (_initialSchemaVersion < currentDefinitionSchemaVersion)
                {
                    Tracer.Debug(string.Format("Schema version {0} < {1}, upgrading", _initialSchemaVersion, currentDefinitionSchemaVersion), this);
                    UpgradeSchema(_initialSchemaVersion.Value);
                    Tracer.Debug("Schema upgrade complete", this);
                    InternalSchemaVersion = currentDefinitionSchemaVersion;
                }
                Tracer.Info("Verifying schema items", this);
                // Runs after any upgrade or downgrade, so the reshaped schema must match the
                // current item definitions exactly.
                if (mainSchemaItems.Any(item => !VerifySchemaItem(item)))
                {
                    Tracer.Error("user schema items verification failed", this);
                    throw new DatabaseException("MalformedDatabaseError");
                }
                Tracer.Debug("Verifying user data constraints", this);
                if (!VerifyDataConstraints())
                {
                    Tracer.Error("User data constraints verification failed", this);
                    throw new DatabaseException("MalformedDatabaseError");
                }
                Tracer.Info("Database verified", this);
            }
        }

        /// <summary>
        /// Disposes the cached commands, then clears the field before closing the connection, so
        /// CheckConnectionState fails from this point on. A second call finds nothing left to
        /// close, and Open can be called again afterwards.
        /// </summary>
        public override void Release()
        {
            foreach (var i in commands)
            {
                i.Value.Dispose();
            }
            commands.Clear();
            var connection = DbConnection;
            DbConnection = null;
            connection?.Close();
        }

        /// <summary>
        /// Builds a command that is not cached; the caller owns it and must dispose it. A null
        /// parameter list adds nothing.
        /// </summary>
        protected SQLiteCommand CreateCommand(string sql, IEnumerable<SQLiteParameter> parameters)
        {
            var command = new SQLiteCommand(sql, DbConnection);
            if (parameters != null)
            {
                foreach (var i in parameters)
                {
                    command.Parameters.Add(i);
                }
            }
            return command;
        }

        /// <summary>
        /// A null params array is passed on as null, so no parameters are added.
        /// </summary>
        protected SQLiteCommand CreateCommand(string sql, params SQLiteParameter[] parameters)
        {
            return CreateCommand(sql, parameters != null ? (IEnumerable<SQLiteParameter>)parameters : null);
        }

        /// <summary>
        /// Cached under the SQL text itself. The initializer runs only on the first call for that
        /// text; later calls return the cached command with its parameters as they were, so callers
        /// set the values themselves.
        /// </summary>
        protected SQLiteCommand PrepareSql(string sql, Action<SQLiteParameterCollection> paramsInitializer = null)
        {
            var cmd = GetCachedCommand(sql);
            if (cmd != null) return cmd;
            cmd = new SQLiteCommand(sql);
            if (paramsInitializer != null)
                paramsInitializer(cmd.Parameters);
            CacheCommand(sql, cmd);
            return cmd;
        }

        protected SQLiteCommand PrepareSql(string sql, IEnumerable<SQLiteParameter> parameters)
        {
            return PrepareSql(sql, parameters.ToArray());
        }

        protected SQLiteCommand PrepareSql(string sql, params SQLiteParameter[] parameters)
        {
            var cmd = GetCachedCommand(sql);
            if (cmd == null)
            {
                cmd = new SQLiteCommand(sql);
                if (parameters != null)
                {
                    foreach (var i in parameters)
                        cmd.Parameters.Add(i);
                }
                CacheCommand(sql, cmd);
            }
            else if (parameters != null)
            {
                foreach (var i in parameters)
                    cmd.Parameters[i.ParameterName].Value = i.Value;
            }
            return cmd;
        }

        /// <summary>
        /// Does not update the last-vacuum stamp; PerformPeriodicVacuum does that after calling it.
        /// </summary>
        public void Vacuum()
        {
            PrepareSql("VACUUM").ExecuteNonQuery();
        }

        /// <summary>
        /// On the first call against a file with no stamp, it only writes the stamp. An unparseable
        /// stamp is overwritten and no vacuum runs. Otherwise it vacuums when stamp plus interval
        /// is at or before now: a stamp of 10:00 with a one-hour interval is due from 11:00.
        /// DateTimeOffset compares instants, so stamps written under a different offset still
        /// compare correctly.
        /// </summary>
        public virtual void PerformPeriodicVacuum(TimeSpan vacuumInterval)
        {
            var lastVacuum = this[LastVacuumKey];
            if (lastVacuum == null)
            {
                SetLastVacuum(DateTimeOffset.Now);
                Tracer.Verbose("LastVacuum kvp set as it was not before", this);
                return;
            }
            DateTimeOffset lastVacuumTime;
            if (!DateTimeOffset.TryParseExact(lastVacuum, InternalVersionFormat, null, DateTimeStyles.RoundtripKind,out lastVacuumTime))
            {
                lastVacuumTime = DateTimeOffset.Now;
                Tracer.Warn(string.Format("Could not parse {0} from kvp. Overwriting value with {1} and skipping check.", lastVacuum, lastVacuumTime), this);
                SetLastVacuum(lastVacuumTime);
                return;
            }
            if ((lastVacuumTime + vacuumInterval) <= DateTimeOffset.Now)
            {
                Tracer.Debug(string.Format("Performing Vacuum on {0} as it has been more than {1} since last vacuum.", DbConnection.DataSource, vacuumInterval), this);
                Vacuum();
                SetLastVacuum(DateTimeOffset.Now);
                return;
            }
            Tracer.Debug(string.Format("No need to perform vacuum as it has been less than {0} since last vacuum.", vacuumInterval), this);
        }

        /// <summary>
        /// Rebinds a command to the connection that is open now, for example one built before the
        /// current Open.
        /// </summary>
        internal void AttachCommand(SQLiteCommand cmd)
        {
            cmd.Connection = DbConnection;
        }

        /// <summary>
        /// Name, table and columns are joined into the SQL text, so ("ix", "t", "a", "b") gives
        /// "CREATE INDEX ix ON t (a, b)". Disposing the returned object drops the index. Both
        /// statements are cached by their text and reused when the same index is created again.
        /// </summary>
        public IReleasable CreateTemporaryIndex(string indexName, string tableName, params string[] columns)
        {
            var methodInfo = System.Reflection.MethodBase.GetCurrentMethod();
            Tracer.Debug("Creating temporary index: " + tableName + "." + indexName, this);
            var sql = "CREATE INDEX " + indexName + " ON " + tableName + " (" + string.Join(", ", columns) + ")";
            try
            {
                PrepareSql(sql).ExecuteNonQuery();
                Tracer.Debug("Created", this);
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed creating temporary index: " + sql, ex, this);
                throw;
            }
            return new ReleasableAction(() =>
            {
                Tracer.Debug("Dropping temporary index: " + tableName + "." + indexName, this);
                PrepareSql("DROP INDEX " + indexName).ExecuteNonQuery();
                Tracer.Debug("Dropped", this);
            }, true);
        }

        public IReleasable AttachDatabase(string databasePath, string databaseName)
        {
            var methodInfo = System.Reflection.MethodBase.GetCurrentMethod();
            Tracer.Debug("Attaching database : " + databasePath + " with database name: " + databaseName, this);

            // The path is bound as a parameter, but the alias is part of the text, so each alias
            // gets its own cached command. A later attach under the same alias reuses it with the
            // new path copied into @D.
            var sql = "ATTACH DATABASE @D AS " + databaseName;
            try
            {
                // SqlParameter converts implicitly to SQLiteParameter, so it can fill the params
                // array.
                PrepareSql(sql, new SqlParameter("@D", System.Data.DbType.String, databasePath)).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed to attach database" + sql, ex, this);
                throw;
            }

            return new ReleasableAction(() =>
            {
                Tracer.Debug("De-attaching database " + databasePath, this);
                PrepareSql("DETACH DATABASE " + databaseName).ExecuteNonQuery();
                Tracer.Debug("Detached", this);
            }, true);
        }

        /// <summary>
        /// Builds a typed SQLiteParameter with its value in one expression; the implicit conversion
        /// lets it be passed wherever a SQLiteParameter is expected.
        /// </summary>
        protected class SqlParameter
        {
            public SQLiteParameter Parameter;

            public SqlParameter(string paramName, DbType paramType, object paramValue)
            {
                Parameter = new SQLiteParameter(paramName, paramType) {
                    Value = paramValue
                };
            }

            public static implicit operator SQLiteParameter(SqlParameter source)
            {
                return source.Parameter;
            }
        }

        /// <summary>
        /// Wraps one SQLiteTransaction. After Commit or Rollback the reference is cleared, so later
        /// calls do nothing. Dispose rolls back whatever was not committed and logs a failure
        /// instead of throwing it.
        /// </summary>
        class UnitOfWork : IUnitOfWork
        {
            private SQLiteTransaction transaction;

            public UnitOfWork(SQLiteTransaction transaction)
            {
                this.transaction = transaction;
            }

            public void Dispose()
            {
                try
                {
                    Rollback();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Rollback failed", ex, this);
                }
            }

            public void Commit()
            {
                if (transaction != null)
                {
                    transaction.Commit();
                    // Cleared only after Commit returns; if Commit throws, the reference stays, so
                    // Dispose still tries a rollback.
                    transaction = null;
                }
            }

            public void Rollback()
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                    transaction = null;
                }
            }
        }
    }
}
