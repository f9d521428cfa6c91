namespace Lannoto.Providers.Deduplication.Stores.Databases
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SQLite;
	using System.Globalization;
	using System.Reflection;

	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Providers.Deduplication.Contracts;

	/// <summary>
	/// Base of the mapping and interim databases: the 'file' table that gives each source file its
	/// ID, the backup version kept as key-value pairs, and the path of the lifetime database that
	/// the block queries of the subclasses attach.
	/// </summary>
	public abstract class BaseMappingDatabase : Database
	{
		/// <summary>
		/// Keys of the backup version in the key-value table.
		/// </summary>
		public const string KeyVersionUtc = "VersionUTC",
		                    KeyVersionLocal = "VersionLocal",
		                    KeyTimeZone = "TimeZone";

		/// <summary>
		/// Checksum slot of an inactive block: both fields are -1.
		/// </summary>
		public static readonly Lannoto.Contracts.Data.DataStructures.LannotoTuple<long, long> InactiveBlockChecksum = new Lannoto.Contracts.Data.DataStructures.LannotoTuple<long, long>(-1L, -1L);

		/// <summary>
		/// Checksum slot of a zero block: both fields are 0.
		/// </summary>
		public static readonly Lannoto.Contracts.Data.DataStructures.LannotoTuple<long, long> ZeroBlockChecksum = new Lannoto.Contracts.Data.DataStructures.LannotoTuple<long, long>(0L, 0L);

		/// <summary>
		/// One row of the 'file' table: a source file, its ID in the blockmap table names and its
		/// size. Its fields and their binary form (the mapping data sent to restore clients) are
		/// those of Lannoto.Store.Contracts.SourceFile.
		/// </summary>
		public class SourceFile : Lannoto.Store.Contracts.SourceFile
		{
		}

		/// <summary>
		/// Null when the database was opened without lifetime blocks.
		/// </summary>
		protected readonly string lifetimePath;

		protected BaseMappingDatabase(string path, string lifetimePath, ILogProvider logger)
			: base(path, logger)
		{
			this.lifetimePath = lifetimePath;
		}

		protected BaseMappingDatabase(string path, ILogProvider logger)
			: this(path, null, logger)
		{
		}

		/// <summary>
		/// Writes a plaintext source file block.
		/// </summary>
		public abstract void InsertBlock(long fileId, BlockSource block);

		protected override uint GetSchemaVersion()
		{
			return 1;
		}

		/// <summary>
		/// The file table's Id is an INTEGER PRIMARY KEY, so SQLite assigns it when InsertFile is
		/// given no ID.
		/// </summary>
		protected override DatabaseSchemaItem[] GetSchemaItems()
		{
			return new[]
			{
				new DatabaseSchemaItem("file", "file", DatabaseSchemaItemType.Table,
					"CREATE TABLE file (Id INTEGER PRIMARY KEY, Path TEXT NOT NULL UNIQUE, Size INTEGER NOT NULL)"),
			};
		}

		public string GetUtcBackupVersionKvp()
		{
			return this[KeyVersionUtc];
		}

		public string GetLocalTimeBackupVersionKvp()
		{
			return this[KeyVersionLocal];
		}

		public string GetBackupVersionTimeZoneKvp()
		{
			return this[KeyTimeZone];
		}

		/// <summary>
		/// The UTC version of this backup, which identifies it.
		/// </summary>
		public DateTime GetBackupVersion()
		{
			DateTime? version = GetDateFormKvp(KeyVersionUtc);
			if (!version.HasValue)
			{
				throw new InvalidOperationException("KVP entry not found: " + KeyVersionUtc);
			}
			return version.Value;
		}

		/// <summary>
		/// Sets the UTC version and, for display, the local time and the zone name of this machine.
		/// </summary>
		public void SetBackupVersion(DateTime version)
		{
			SetDateToKvp(KeyVersionUtc, version);

			var versionLocalTime = version.ToLocalTime();
			this[KeyVersionLocal] = versionLocalTime.ToString(InternalVersionFormat);

			TimeZoneInfo currentTimeZone = TimeZoneInfo.Local;
			this[KeyTimeZone] = currentTimeZone.IsDaylightSavingTime(versionLocalTime) ? currentTimeZone.DaylightName : currentTimeZone.StandardName;
		}

		/// <summary>
		/// The size of the given file ID, or -1 when no file has that ID.
		/// </summary>
		public long GetFileSize(long fileId)
		{
			using (var rdr = PrepareSql("SELECT Size FROM file WHERE Id = @A",
				new SqlParameter("@A", DbType.Int64, fileId)).ExecuteReader())
			{
				while (rdr.Read())
					return rdr.GetInt64(0);
			}
			return -1;
		}

		/// <summary>
		/// Adds a source file and returns its ID; a given sourceFileId is kept as is.
		/// </summary>
		public virtual long InsertFile(string originalFilename, long sourceSize, long? sourceFileId = null)
		{
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Adding source file " + originalFilename + ", size " + sourceSize.ToString(CultureInfo.InvariantCulture));

			var cmd = PrepareSql("INSERT INTO file (Id, Path, Size) VALUES (@A, @B, @C)",
				new SqlParameter("@A", DbType.Int64, sourceFileId != null ? (object)sourceFileId.Value : DBNull.Value),
				new SqlParameter("@B", DbType.String, originalFilename),
				new SqlParameter("@C", DbType.Int64, sourceSize));

			int rowsAffected = cmd.ExecuteNonQuery();
			if (rowsAffected != 1)
				throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");

			return cmd.Connection.LastInsertRowId;
		}

		/// <summary>
		/// Removes a source file's row.
		/// </summary>
		public virtual void DeleteFile(long sourceFileId)
		{
			int rowsAffected = PrepareSql("DELETE FROM file WHERE Id = @A",
				new SqlParameter("@A", DbType.Int64, sourceFileId)).ExecuteNonQuery();
			if (rowsAffected != 1)
				throw new InvalidOperationException($"DELETE affected {rowsAffected} rows instead of 1");
		}

		/// <summary>
		/// Sets the size of an existing file; false when no file has that ID.
		/// </summary>
		public bool UpdateFileSize(long sourceFileId, long size)
		{
			int rowsAffected = PrepareSql("UPDATE file SET Size = @S WHERE Id = @I",
				new SqlParameter("@I", DbType.Int64, sourceFileId),
				new SqlParameter("@S", DbType.Int64, size)).ExecuteNonQuery();
			return rowsAffected > 0;
		}

		/// <summary>
		/// The file of that path, compared without regard to case; null when there is none.
		/// </summary>
		public SourceFile FindFileByOriginalFilename(string originalFilename)
		{
			using (var rdr = PrepareSql("SELECT Id, Size, Path FROM file WHERE Path = @P COLLATE NOCASE",
				new SqlParameter("@P", DbType.String, originalFilename)).ExecuteReader())
			{
				if (!rdr.Read())
					return null;

				var result = new SourceFile
				{
					Id = rdr.GetInt64(0),
					Size = rdr.GetInt64(1),
					Filename = rdr.GetString(2)
				};

				if (rdr.Read())
					throw new InvalidOperationException($"Original file path appears multiple times in mapping database: {originalFilename}");

				return result;
			}
		}

		/// <summary>
		/// All source files, in ID order.
		/// </summary>
		public IEnumerable<SourceFile> GetSourceFiles()
		{
			var result = new List<SourceFile>();
			using (var rdr = PrepareSql("SELECT Id, Size, Path FROM file ORDER BY Id").ExecuteReader())
			{
				while (rdr.Read())
				{
					result.Add(new SourceFile
					{
						Id = rdr.GetInt64(0),
						Size = rdr.GetInt64(1),
						Filename = rdr.GetString(2)
					});
				}
			}
			return result;
		}
	}
}
