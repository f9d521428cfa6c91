using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Databases.Blocks;

namespace Lannoto.Store.Databases
{
	/// <summary>
	/// Base class for all versions of the mapping database.
	/// </summary>
	public abstract class BaseMappingDatabase : Database
	{
		/// <summary>
		/// String constants for the keys in key-value pairs in the database. 
		/// </summary>
		public const string KeyVersionUtc = "VersionUTC", // history
		                    KeyVersionLocal = "VersionLocal", // readable
		                    KeyTimeZone = "TimeZone",
		                    KeyLocationType = "LocationType";

		/// <summary>
		/// Constructs an instance that will operate on the database at the given path.
		/// </summary>
		protected BaseMappingDatabase(string path)
		    : base(path)
		{ }

		/// <summary>
		/// Writes a plaintext source file block to the mapping database.
		/// </summary>
		public abstract void InsertBlock(long fileId, BlockInfo block);

		/// <summary>
		/// The backup database schema version.
		/// </summary>
		protected override uint GetSchemaVersion()
		{
			return 1;
		}

		/// <summary>
		/// Gets the backup version (UTC) in the form of a KVP string (e.g. for meta backup identification).
		/// </summary>
		public string GetUtcBackupVersionKvp()
		{
			return this[KeyVersionUtc];
		}

		/// <summary>
		/// Gets the backup version (local time) in the form of a KVP string (e.g. for meta backup identification).
		/// </summary>
		public string GetLocalTimeBackupVersionKvp()
		{
			return this[KeyVersionLocal];
		}

		/// <summary>
		/// Gets the backup version timezone in in the form of a KVP string (e.g. for meta backup identification).
		/// </summary>
		public string GetBackupVersionTimeZoneKvp()
		{
			return this[KeyTimeZone];
		}

		/// <summary>
		/// Retrieves the UTC version identifier (date and time) of this backup database.
		/// You can a) rely on the returned DateTime to be in UTC and b) use it as a unique identifier.
		/// </summary>
		public DateTime GetBackupVersion()
		{
			// Only the UTC entry is used as the identifier. The local-time and time-zone entries
			// are not read back here.
			DateTime? version = GetDateFormKvp(KeyVersionUtc);
			if (!version.HasValue)
			{
				Tracer.Fatal("KVP entry not found: VersionUTC", this, "GetBackupVersion");
				throw new StoreDatabaseException("DatabaseKvpNotFound");
			}
			return version.Value;
		}

		/// <summary>
		/// Sets the UTC version identifier (date and time) of this backup database.
		/// </summary>
		public void SetBackupVersion(DateTime version)
		{
			SetDateToKvp(KeyVersionUtc, version);

			// The local time and zone name come from the machine's zone at the time of the call,
			// not the zone where the version was made. Readers should treat them as display values
			// only.
			var versionLocalTime = version.ToLocalTime();
			this[KeyVersionLocal] = versionLocalTime.ToString(InternalVersionFormat);

			TimeZoneInfo currentTimeZone = TimeZoneInfo.Local;
			// The zone name is the daylight or standard name depending on whether DST applied at
			// the version time. For example, a summer version in a DST zone stores the daylight
			// name.
			this[KeyTimeZone] = currentTimeZone.IsDaylightSavingTime(versionLocalTime) ? currentTimeZone.DaylightName : currentTimeZone.StandardName;
		}

		BackupLocationType? cachedBackupLocationType;

		/// <summary>
		/// Gets or sets the type of backup location. The value is cached for faster subsequent accesses.
		/// </summary>
		public BackupLocationType LocationType {
			get {
				if (!cachedBackupLocationType.HasValue) {
					var strLocType = this[KeyLocationType];
					// A missing key yields Unknown. A stored value that is not a
					// BackupLocationType name makes Enum.Parse throw, and nothing is cached in
					// that case.
					cachedBackupLocationType = strLocType == null ? BackupLocationType.Unknown : (BackupLocationType) Enum.Parse(typeof (BackupLocationType), strLocType);
				}

				return cachedBackupLocationType.Value;
			}
			set {
				// The write is skipped only when the cache already holds the same value. Before
				// the first read, a set always writes even if the stored value matches.
				if (!cachedBackupLocationType.HasValue || cachedBackupLocationType.Value != value) {
					this[KeyLocationType] = value.ToString();
					cachedBackupLocationType = value;
				}
			}
		}

		/// <summary>
		/// Returns the size of the given file ID.
		/// </summary>
		public long GetFileSize(long fileId)
		{
			try {
				// The cache key includes the file id, so one command is built and cached for each
				// id queried, not one shared command.
				var cmd = GetCachedCommand("getfilesize" + fileId.ToString(CultureInfo.InvariantCulture));
				if(cmd == null) {
					cmd = new SQLiteCommand("select `Size` from `file` where `Id`=@A");
					// The parameter is declared Int32, but the value bound below is a long.
					cmd.Parameters.Add(new SQLiteParameter("@A", System.Data.DbType.Int32));
					CacheCommand("getfilesize" + fileId.ToString(CultureInfo.InvariantCulture), cmd);
				}
				cmd.Parameters["@A"].Value = fileId;
				using(var rdr = cmd.ExecuteReader())
				{
					while(rdr.Read())
						return rdr.GetInt64(0);
				}
				// -1 means no file row has this id. Callers must check for it before using the
				// result as a size.
				return -1;
			} catch(Exception ex) {
				throw new StoreDatabaseException("RetrievingFileSizeFailed", ex);
			}
		}
		
		/// <summary>
		/// Checksum of an inactive block: both fields are -1.
		/// </summary>
		public static readonly Tuple<long, long> InactiveBlockChecksum = Tuple.Create<long, long>(-1L, -1L);

		/// <summary>
		/// Both fields must be zero for such a block
		/// </summary>
		public static readonly Tuple<long, long> ZeroBlockChecksum = Tuple.Create<long, long>(0, 0);

		/// <summary>
		/// Creates a block location with the given parameters.
		/// </summary>
		public new BlockLocation ConstructBlockLocation(byte[] plaintextChecksum, int ppfId, byte[] address)
		{
			return new PPFBlockLocation() { PPFId = ppfId, PlaintextChecksum = plaintextChecksum, Address = BlockAddressSerializer.Deserialize(address) };
		}

		/// <summary>
		/// Inserts and retrieves the ID for a new file that was added to the backup.
		/// </summary>
		public virtual long InsertFile(string originalFilename, long sourceSize, long? sourceFileId = null)
		{
			int rowsAffected;
			long fileId;
			try {
				Tracer.Info(
					"Adding source file to database:" +
						"\r\n" +
						"\tpath:         \"" + originalFilename + '\"' + "\r\n" +
						"\tsize:         " + sourceSize.ToString(CultureInfo.InvariantCulture) + "\r\n" +
						"\tsourceFileId: " + (sourceFileId?.ToString(CultureInfo.InvariantCulture) ?? "-")
						, this, "InsertFile");

				// A null sourceFileId binds DBNull to Id, and SQLite then picks the next rowid. A
				// given id is kept as is, and a duplicate id or path makes the insert fail and
				// surfaces as a StoreDatabaseException.
				string sqlInsert = "INSERT INTO file (Id, Path, Size) VALUES (@A, @B, @C)";
				var sqlInsertCmd = PrepareSql(sqlInsert,
					new SqlParameter("@A", DbType.Int64, sourceFileId != null ? (object) sourceFileId.Value : DBNull.Value), // file ID
					new SqlParameter("@B", DbType.String, originalFilename), // filename
					new SqlParameter("@C", DbType.Int64, sourceSize) // file size
				);

				rowsAffected = sqlInsertCmd.ExecuteNonQuery();
				if (rowsAffected != 1)
					throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");

				// LastInsertRowId holds the caller's id when one was given, otherwise the
				// generated one. Either way it identifies the inserted row.
				fileId = sqlInsertCmd.Connection.LastInsertRowId;
			} catch(Exception ex) {
				throw new StoreDatabaseException("AddingFileToTheBackupFailed", ex);
			}

			return fileId;
		}

		/// <summary>
		/// Deletes a source file from the database.
		/// </summary>
		public virtual void DeleteFile(long sourceFileId)
		{
			try {
				Tracer.Info("Deleting file ID " + sourceFileId, this, "DeleteFile");
				var sqlDeleteCmd = PrepareSql("DELETE FROM file WHERE Id = @A",
					new SqlParameter("@A", DbType.Int64, sourceFileId));

				int rowsAffected = sqlDeleteCmd.ExecuteNonQuery();
				if (rowsAffected != 1)
					throw new InvalidOperationException($"DELETE affected {rowsAffected} rows instead of 1");

			} catch (Exception ex) {
				throw new StoreDatabaseException("MapDbDeleteFileFailed", ex);
			}
		}

		/// <summary>
		/// Sets the stated file size for an already existing file here.
		/// Used in file update plug-ins for PPFs if a destination file is altered.
		/// </summary>
		/// <returns>True, if the update succeeded.</returns>
		public bool UpdateFileSize(long sourceFileId, long size)
		{
			try {
				Tracer.Info($"Updating file ID {sourceFileId} size to {size}", this, "UpdateFileSize");
				var sqlDeleteCmd = PrepareSql("UPDATE file SET Size = @S WHERE Id = @I",
					new SqlParameter("@I", DbType.Int64, sourceFileId),
					new SqlParameter("@S", DbType.Int64, size));

				int rowsAffected = sqlDeleteCmd.ExecuteNonQuery();
				// Id is the primary key, so at most one row can match. A result of 0 means the
				// file does not exist and returns false instead of throwing.
				if (rowsAffected < 0 || rowsAffected > 1)
					throw new InvalidOperationException($"UPDATE affected {rowsAffected} rows instead of 0 or 1");

				return rowsAffected > 0;

			} catch (Exception ex) {
				throw new StoreDatabaseException("MapDbInsertBlocksFailed", ex);
			}
		}

		/// <summary>
		/// For incremental source file updating internal usage, in backup engines.
		/// In order to find an already existing source file.
		/// </summary>
		/// <param name="originalFilename"></param>
		public SourceFile FindFileByOriginalFilename(string originalFilename)
		{
			try {
				// COLLATE NOCASE lets paths differing only in case both match here, even though
				// the table accepts both. That is why a second matching row is checked for below.
				using (var rdr = PrepareSql("SELECT Id, Size, Path FROM file WHERE Path = @P COLLATE NOCASE", new SqlParameter("@P", DbType.String, originalFilename)).ExecuteReader()) {
					if (!rdr.Read())
						throw new StoreDatabaseException("PrevFileNotFound", originalFilename);

					var result = new SourceFile {
						Id = rdr.GetInt64(0),
						Size = rdr.GetInt64(1),
						Filename = rdr.GetString(2)
					};

					// More than one match is reported rather than quietly taking the first row.
					if (rdr.Read())
						throw new InvalidOperationException($"Original file path appears multiple times in mapping database: {originalFilename}");

					return result;
				}

			} catch (StoreDatabaseException) {
				throw;
			} catch (Exception ex) {
				throw new StoreDatabaseException("LookingUpFileInTheBackupFailed", ex);
			}

		}

		/// <summary>
		/// Enumerates all known file paths and the internal IDs they map to
		/// </summary>
		public IEnumerable<Tuple<string, int>> GetAllFilePaths()
		{
			var cmd = GetCachedCommand("getallfilepaths");
			if (cmd == null)
			{
				cmd = new SQLiteCommand("select Id, Path from file order by Id");
				CacheCommand("getallfilepaths", cmd);
			}

			// The reader opens only when enumeration starts and closes when it ends or is
			// disposed, so callers must finish or dispose the enumeration.
			using (var rdr = cmd.ExecuteReader())
				while (rdr.Read())
					yield return new Tuple<string, int>(rdr.GetString(1), rdr.GetInt32(0));
		}

		/// <summary>
		/// Retrieves all source files from the database
		/// </summary>
		public IEnumerable<SourceFile> GetSourceFiles()
		{
			// No ORDER BY is given, so row order is whatever SQLite returns.
			var sql = PrepareSql("SELECT Id, Size, Path FROM File");
			using (var rdr = sql.ExecuteReader())
				while (rdr.Read()) {
					yield return new SourceFile {
						Id = rdr.GetInt64(0),
						Size = rdr.GetInt64(1),
						Filename = rdr.GetString(2)
					};
				}

		}

		/// <summary>
		/// The file table's Id is an INTEGER PRIMARY KEY, so SQLite assigns it when InsertFile
		/// passes null. Path is UNIQUE with the default case-sensitive collation, while
		/// FindFileByOriginalFilename matches case-insensitively.
		/// </summary>
		protected override DatabaseSchemaItem[] GetSchemaItems()
		{
			return new DatabaseSchemaItem[] {
				new DatabaseSchemaItem("file", "file", DatabaseSchemaItemType.Table,
				 "CREATE TABLE file (Id INTEGER PRIMARY KEY, Path TEXT NOT NULL UNIQUE, Size INTEGER NOT NULL)"),
			};
		}
	}
}
