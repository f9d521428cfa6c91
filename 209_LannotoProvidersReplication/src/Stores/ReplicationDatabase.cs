/*
 * Keeps the replication catalogue of one VM folder in an SQLite database, with four tables.
 * Versions holds timestamped backups, Files holds file chains that each span a start and end
 * version, FileMappings records which chain each version uses and the file's length there, and
 * Mappings is a small standalone table; settings and a lock record live in the base class
 * key/value store. AddVersion inserts a version as uncommitted and starts or extends chains, and
 * FullyCommit later marks it committed. Pruning goes through ChooseVersionToDelete,
 * MarkVersionDeleted or MarkVersionDeletedWithInstructions, then DeleteVersion, which trims chain
 * bounds and returns per-file delete instructions. The lock record is changed only through
 * compare-and-exchange retry loops, and all timestamps are stored as UTC DateTime ticks.
 */
namespace Lannoto.Providers.Replication.Stores
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SQLite;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Threading;
	using Lannoto.Contracts;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
	using Lannoto.Providers.Deduplication.Stores.Databases;
	using Lannoto.Providers.Replication.Data;
	using Lannoto.Providers.Replication.Providers.Target.Base;
	using Lannoto.Store.Contracts;

	/// <summary>
	/// Every version-level method takes UTC DateTime values and rejects default(DateTime).
	/// Timestamps are stored as their Ticks, so reading them back rebuilds them with
	/// DateTimeKind.Utc. File ids must be positive: 0 is rejected wherever an id is taken, and the
	/// counter starts at 1 in PostCreateInitialization.
	/// </summary>
	internal class ReplicationDatabase : Database
	{
		/// <summary>
		/// Keys in the base class key/value store. Every value is a string: numbers are stored as
		/// uppercase hex, flags as "0" or "1", and details objects as JSON.
		/// </summary>
		private const string FileCounterKey = "__FileCounter";
		private const string StateKey = "__state";
		private const string LengthKey = "__length";
		private const string DetachTypeKey = "__detachType";
		private const string AttachGuidKey = "__attachGuid";
		private const string AttachNameKey = "__attachName";
		private const string AttachExtraDetailsKey = "__attachExtraDetails";
		private const string AttachFolderKey = "__attachFolder";
		private const string VolatileLiveFolderKey = "__volatileLiveFolder";
		private const string VolatileLiveFolderCustomerNameKey = "__volatileLiveFolderCustomerName";
		private const string VolatileLiveFolderVmNameKey = "__volatileLiveFolderVmName";
		private const string LockKey = "__lock";
		private const string OSExtraInfoKey = "__osExtraInfo";
		private const string TempOSExtraInfoKey = "__tempOsExtraInfo";
		private const string ExtraDetailsKey = "__extraDetails";
		private const string TempExtraDetailsKey = "__extraDetails_temp";
		private const string DeltaKey = "__delta";
		private const string AttachRecoveryKey = "__attachRecovery";
		private const string IsVmwareKey = "__vmware";
		private const string VmwareRemoteGuidKey = "__vmware_remote_vm_guid";
		private const string VmwareDirtyRemoteVmKey = "__vmware_dirty_remote_vm";
		private const string DestroyedKey = "__destroyed";

		/// <summary>
		/// Fixed by the public constructor and compared in PostOpenInitialization against the
		/// stored __delta and __vmware flags, so a database created in one mode cannot be opened in
		/// the other.
		/// </summary>
		private readonly bool deltaMode;
		private readonly bool vmwareMode;

		/// <summary>
		/// True only for instances made by the private constructor. In this class it is read only
		/// by PostOpenInitialization, where it turns off the mode mismatch checks so the file can
		/// be opened without knowing its mode.
		/// </summary>
		private readonly bool readOnlyMode;

		/// <summary>
		/// Delta and VMware modes cannot be combined; asking for both throws before either field is
		/// set.
		/// </summary>
		public ReplicationDatabase(string path, bool deltaMode, bool vmwareMode, ILogProvider logger)
			: base(path, logger)
		{
			if (deltaMode && vmwareMode)
			{
				throw new Exception();
			}

			this.deltaMode = deltaMode;
			this.vmwareMode = vmwareMode;
		}

		/// <summary>
		/// Used by GetExtraDetails. The two mode fields stay false and readOnlyMode makes
		/// PostOpenInitialization skip the mismatch checks; nothing else in this class consults the
		/// flag.
		/// </summary>
		private ReplicationDatabase(string path, ILogProvider logger)
			: base(path, logger)
		{
			this.readOnlyMode = true;
		}

		/// <summary>
		/// One FileMappings row as read back for a version. The constructor rejects a negative size
		/// and a zero file id, so a corrupt row makes enumeration throw instead of producing a bad
		/// entry.
		/// </summary>
		private struct FileMapping
		{
			public readonly ulong FileId;
			public readonly bool FullCopy;
			public readonly long Size;
			public readonly Guid VhdGuidIdentifier;

			public FileMapping(
				ulong fileId,
				bool fullCopy,
				long size,
				Guid vhdGuidIdentifier)
			{
				if (size < 0)
				{
					throw new ArgumentOutOfRangeException("size");
				}

				if (fileId == 0)
				{
					throw new ArgumentOutOfRangeException("fileId");
				}

				this.Size = size;
				this.FileId = fileId;
				this.FullCopy = fullCopy;
				this.VhdGuidIdentifier = vhdGuidIdentifier;
			}
		}

		/// <summary>
		/// Yields every version oldest first. The query runs lazily: the reader opens on the first
		/// MoveNext and closes when enumeration ends or the enumerator is disposed. For that reason
		/// callers such as ChooseVersionToDelete and UpgradeSchema copy the list with ToArray
		/// before working on it.
		/// </summary>
		public IEnumerable<ReplicationVersion> Versions
		{
			get
			{
				using (SQLiteDataReader reader = this.GetOrCreateCachedCommand(
					"Versions",
					x =>
					{
						// The fragments are joined without spaces; the backquoted identifiers are
						// what keep the tokens apart for SQLite.
						x.CommandText =
							@"select" +
							@"`Timestamp`," +
							@"`Milestone`," +
							@"`CrashConsistent`," +
							@"`FullyCommitted`," +
							@"`Locked`," +
							@"`Deleted`," +
							@"`ConfigurationVersion`" +
							@"from" +
							@"`Versions`" +
							@"order by" +
							@"`Timestamp`" +
							@"asc";
					}).ExecuteReader())
				{
					while (reader.Read())
					{
						// Columns are read by position, so the select list must stay in the order
						// of the ReplicationVersion constructor arguments: ticks, then five flags,
						// then the configuration version text.
						yield return new ReplicationVersion(
							new DateTime(reader.GetInt64(0), DateTimeKind.Utc),
							reader.GetBoolean(1),
							reader.GetBoolean(2),
							reader.GetBoolean(3),
							reader.GetBoolean(4),
							reader.GetBoolean(5),
							reader.GetString(6));
					}
				}
			}
		}

		/// <summary>
		/// Lists the Mappings table, a catalogue of timestamps with a milestone flag. Its rows have
		/// no foreign key to Versions, so they can exist without a matching version row.
		/// </summary>
		public IEnumerable<MappingFileDetails> Mappings
		{
			get
			{
				using (SQLiteDataReader reader = this.GetOrCreateCachedCommand(
					"Mappings",
					x =>
					{
						x.CommandText =
							@"select" +
							@"`Timestamp`," +
							@"`Milestone`" +
							@"from" +
							@"`Mappings`" +
							@"order by" +
							@"`Timestamp`" +
							@"asc";
					}).ExecuteReader())
				{
					while (reader.Read())
					{
						yield return new MappingFileDetails(
							new DateTime(reader.GetInt64(0), DateTimeKind.Utc),
							reader.GetBoolean(1));
					}
				}
			}
		}

		/// <summary>
		/// Removes every Mappings row strictly older than the argument; a row exactly at
		/// lastMilestoneVersion is kept. Example: with rows at t1 &lt; t2 &lt; t3 and argument t2,
		/// rows t2 and t3 remain.
		/// </summary>
		public void DeleteEarlyMappingDatabases(DateTime lastMilestoneVersion)
		{
			if (lastMilestoneVersion == default(DateTime) || lastMilestoneVersion.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("lastMilestoneVersion");
			}

			// The command is built once under its cache key and then reused. The lambda runs only
			// on first use, so per-call values are written into the parameters afterwards,
			// addressed by index in the order they were added.
			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"DeleteEarlyMappingDatabases",
				x =>
				{
					x.CommandText =
						@"delete from" +
						@"`Mappings`" +
						@"where" +
						@"`Timestamp`" +
						@"<" +
						@"@A";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
				});

			command.Parameters[0].Value = lastMilestoneVersion.Ticks;

			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Empties the Mappings table unconditionally; Versions, Files and FileMappings are
		/// untouched.
		/// </summary>
		public void ClearMappingDatabases()
		{
			this.GetOrCreateCachedCommand(
				"ClearMappingDatabases",
				x =>
				{
					x.CommandText =
						@"delete from" +
						@"`Mappings`";
				}).ExecuteNonQuery();
		}

		/// <summary>
		/// Deletes the Mappings row with exactly this timestamp. The affected row count is not
		/// checked, so deleting a timestamp that has no row is silently accepted.
		/// </summary>
		public void DeleteMappingDatabase(DateTime version)
		{
			if (version == default(DateTime) || version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("version");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"DeleteMappingDatabase",
				x =>
				{
					x.CommandText =
						@"delete from" +
						@"`Mappings`" +
						@"where" +
						@"`Timestamp`" +
						@"=" +
						@"@A";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
				});

			command.Parameters[0].Value = version.Ticks;

			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Timestamp is the primary key of Mappings, so adding the same timestamp twice fails with
		/// a constraint error from SQLite.
		/// </summary>
		public void AddMappingDatabase(DateTime version, bool milestone)
		{
			if (version == default(DateTime) || version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("version");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"AddMappingDatabase",
				x =>
				{
					x.CommandText =
						@"insert into" +
						@"`Mappings`" +
						@"(" +
						@"`Timestamp`," +
						@"`Milestone`" +
						@")" +
						@"values" +
						@"(" +
						@"@A," +
						@"@B" +
						@")";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@B", DbType.Boolean));
				});

			command.Parameters[0].Value = version.Ticks;
			command.Parameters[1].Value = milestone;

			command.ExecuteNonQuery();
		}

		/// <summary>
		/// True while any version is uncommitted or flagged deleted, which are the two states
		/// VersionToRollback looks for. ChooseVersionToDelete refuses to run while this is true.
		/// </summary>
		public bool IsRollbackNeeded
		{
			get
			{
				return (long)this.GetOrCreateCachedCommand(
					"IsRollbackNeeded",
					x =>
					{
						// count(*) always yields exactly one row, so the scalar is never null;
						// uncommitted and deleted rows are counted together.
						x.CommandText = "select count(*) from `Versions` where `FullyCommitted` = 0 or `Deleted` = 1";
					}).ExecuteScalar() != 0;
			}
		}

		/// <summary>
		/// count() returns a long even when nothing matches. Because Timestamp is unique, the
		/// result can only be 0 or 1.
		/// </summary>
		public bool VersionExists(DateTime version)
		{
			if (version == default(DateTime) || version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("version");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"VersionExists",
				x =>
				{
					x.CommandText =
						@"select count(`Timestamp`)" +
						@"from`Versions`" +
						@"where`Timestamp`=?";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			command.Parameters[0].Value = version.Ticks;

			return (long)command.ExecuteScalar() != 0;
		}

		/// <summary>
		/// Returns the first version of the chain that the file id belongs to. A missing Files row
		/// throws rather than returning a default value.
		/// </summary>
		public DateTime FileStartVersion(ulong fileId)
		{
			if (fileId == 0)
			{
				throw new ArgumentOutOfRangeException("fileId");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"FileStartVersion",
				x =>
				{
					x.CommandText =
						@"select `StartVersion` from `Files` where `FileId`=?";
					x.Parameters.Add(new SQLiteParameter(DbType.UInt64));
				});
			command.Parameters[0].Value = fileId;

			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new Exception(string.Format("File {0} does not exist", fileId));
				}

				return new DateTime(reader.GetInt64(0), DateTimeKind.Utc);
			}
		}

		/// <summary>
		/// Reads the recorded length of one file in one version. The pair (Version, File) is the
		/// primary key of FileMappings, so at most one row can match; none throws.
		/// </summary>
		public long FileLength(DateTime version, ulong fileId)
		{
			if (version == default(DateTime) || version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("version");
			}

			if (fileId == 0)
			{
				throw new ArgumentOutOfRangeException("fileId");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"FileLength",
				x =>
				{
					x.CommandText = "select `Length` from `FileMappings` where `Version` = @A and `File` = @B";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@B", DbType.UInt64));
				});
			command.Parameters[0].Value = version.Ticks;
			command.Parameters[1].Value = fileId;

			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new Exception("could not find file mapping");
				}

				return reader.GetInt64(0);
			}
		}

		/// <summary>
		/// Returns the stored Identifier, which AddVersion uses to match files across versions.
		/// </summary>
		public string FileName(ulong fileId)
		{
			if (fileId == 0)
			{
				throw new ArgumentOutOfRangeException("fileId");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"FileName",
				x =>
				{
					x.CommandText =
						@"select`Identifier`" +
						@"from`Files`" +
						@"where`FileId`=?";
					x.Parameters.Add(new SQLiteParameter(DbType.UInt64));
				});
			command.Parameters[0].Value = fileId;

			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new Exception(string.Format("File {0} does not exist", fileId));
				}

				return reader.GetString(0);
			}
		}

		/// <summary>
		/// True when the chain's start and end versions are equal, meaning the chain so far covers
		/// a single version, as for a fresh full copy that has not been extended yet.
		/// </summary>
		public bool IsFileFirstVersionInChain(ulong fileId)
		{
			if (fileId == 0)
			{
				throw new ArgumentOutOfRangeException("fileId");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"IsFileFirstVersionInChain",
				x =>
				{
					x.CommandText =
						@"select" +
						@"`StartVersion`," +
						@"`EndVersion`" +
						@"from" +
						@"`Files`" +
						@"where" +
						@"`FileId`=?";
					x.Parameters.Add(new SQLiteParameter(DbType.UInt64));
				});
			command.Parameters[0].Value = fileId;

			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new Exception(string.Format("File {0} does not exist", fileId));
				}

				return reader.GetInt64(0) == reader.GetInt64(1);
			}
		}

		/// <summary>
		/// Expects exactly one version that is deleted or uncommitted. Finding none throws "nothing
		/// to rollback", and finding more than one throws "invalid db state".
		/// </summary>
		public ReplicationVersion VersionToRollback
		{
			get
			{
				ReplicationVersion[] versions = this.Versions.Where(x => x.Deleted || !x.FullyCommitted).ToArray();
				if (versions.Length == 0)
				{
					throw new Exception("nothing to rollback");
				}

				if (versions.Length > 1)
				{
					throw new Exception("invalid db state");
				}

				return versions[0];
			}
		}

		/// <summary>
		/// Finds the single version with FullyCommitted = 0 and reads its milestone flag. Finding
		/// no such row, or a second one, throws; FullyCommit depends on this so that its update
		/// touches exactly one row.
		/// </summary>
		public void UncommittedVersion(out DateTime version, out bool isMilestone)
		{
			using (SQLiteDataReader reader = this.GetOrCreateCachedCommand(
				"UncommittedVersion",
				x =>
				{
					x.CommandText =
						@"select `Timestamp`,`Milestone` from `Versions` where `FullyCommitted` = 0";
				}).ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new Exception("uncommitted version not found");
				}

				version = new DateTime(reader.GetInt64(0), DateTimeKind.Utc);
				isMilestone = reader.GetBoolean(1);

				if (reader.Read())
				{
					throw new Exception("more than one uncommitted version found");
				}
			}
		}

		/// <summary>
		/// Records a new, not yet committed version and returns each file identifier mapped to its
		/// internal file id. All descriptors are validated first, and the new timestamp must be at
		/// least one second after the latest committed version. Each file then either starts a new
		/// chain (full copy) or extends the chain that the same identifier had in the latest
		/// committed version. Rows are written in foreign key order: the Versions row, then Files
		/// inserts or EndVersion updates, then one FileMappings row per file. The method opens no
		/// transaction of its own.
		/// </summary>
		public Dictionary<string, ulong> AddVersion(
			Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication.ReplicationFileDescriptor[] fileDescriptors,
			DateTime versionTimestamp,
			bool isMilestone,
			bool isAppConsistent,
			string configurationVersion)
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			this.Logger.Trace(this, methodBase, "adding new version to db");

			if (fileDescriptors == null)
			{
				throw new ArgumentNullException("fileDescriptors");
			}

			this.Logger.Trace(this, methodBase, "listing fileDescriptors");
			// Every descriptor must be non-null and have a FileIdentifier and a SourceFilePath;
			// the first bad one aborts the call before anything is written.
			foreach (Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication.ReplicationFileDescriptor rfd in fileDescriptors)
			{
				if (rfd == null)
				{
					this.Logger.Trace(this, methodBase, "null filedescriptor found");
					throw new ArgumentException("fileDescriptors");
				}

				// The trace text lists each change range as a key - value pair, both right-aligned
				// in 19 characters, one pair per line.
				this.Logger.Trace(
					this,
					methodBase,
					string.Format(
						"fileDescriptor:\nidentifier: {0}\nsource path: {1}\nsize:          {2}\nblock size:    {3}\nsector size:   {4}\nfull copy:     {5}\nactive areas:  {6}\ncbt:           {7}\n{8}",
						rfd.FileIdentifier,
						rfd.SourceFilePath,
						rfd.Size,
						rfd.BlockSize,
						rfd.SectorSize,
						rfd.IsFullCopy,
						rfd.ActiveAreas,
						rfd.Cbt,
						rfd.ChangeRanges.Aggregate(
							new StringBuilder("change ranges: "),
							(x, y) => x.Append("\n").AppendFormat("{0,19}", y.Key).Append(" - ").AppendFormat("{0,19}", y.Value))
							));

				if (rfd.FileIdentifier == null)
				{
					throw new ArgumentException("FileIdentifier");
				}

				if (rfd.SourceFilePath == null)
				{
					throw new ArgumentException("SourceFilePath");
				}
			}

			this.Logger.Trace(this, methodBase, "version found: " + ReplicationRepositoryPathProvider.FormatDateTime(versionTimestamp));
			// default(DateTime) counts as a missing timestamp and is reported as a null argument.
			if (versionTimestamp == default(DateTime))
			{
				throw new ArgumentNullException("versionTimestamp");
			}

			if (versionTimestamp.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("versionTimestamp");
			}

			// A row still flagged Deleted blocks adding, as the exception text says, until a
			// rollback clears it.
			if (this.DeletedVersionsCount != 0)
			{
				throw new Exception("versions marked as deleted found in database. Cannot add new version until rollback is performed");
			}

			var latestVersion = new DateTime();
			this.Logger.Trace(this, methodBase, "getting latest version");
			// LatestCommittedVersion unboxes its scalar directly, which needs at least one
			// committed row, so it is read only when the count is nonzero. Otherwise latestVersion
			// stays default and this becomes the first version.
			if (this.CommittedVersionsCount != 0)
			{
				latestVersion = this.LatestCommittedVersion;
			}

			ReplicationFile[] latestVersionFiles;

			if (latestVersion != default(DateTime))
			{
				this.Logger.Trace(this, methodBase, "latest version found: " + ReplicationRepositoryPathProvider.FormatDateTime(latestVersion));
				// The gap is measured against the latest committed version only. Example: a latest
				// version at 12:00:00.000 and a new one at 12:00:00.900 is a 0.9 s gap and throws,
				// while 12:00:01.000 is accepted. An earlier timestamp gives a negative gap and
				// also throws.
				if ((versionTimestamp - latestVersion) < TimeSpan.FromSeconds(1))
				{
					throw new Exception("new version timestamp is older than the latest version");
				}

				this.Logger.Trace(this, methodBase, "fetching latest version files");
				// The files of the latest committed version are the only chains an incremental
				// descriptor can extend.
				latestVersionFiles = this.Files(latestVersion).ToArray();
				this.Logger.Trace(this, methodBase, "latest version files retrieved");

				foreach (var file in latestVersionFiles)
				{
					this.Logger.Trace(
						this,
						methodBase,
						string.Format(
							"latest version file:\nfile id:       {0}\nname:          {1}\nstart version: {2}\nend version:   {3}\nsize:          {4}\nfull copy:     {5}",
							file.FileId,
							file.Identifier,
							ReplicationRepositoryPathProvider.FormatDateTime(file.StartVersion),
							ReplicationRepositoryPathProvider.FormatDateTime(file.EndVersion),
							file.Size,
							file.FullCopy));
				}

				this.Logger.Trace(this, methodBase, "latest version files listed");
			}
			else
			{
				this.Logger.Trace(this, methodBase, "latest version not found. This is the first version");
				latestVersionFiles = new ReplicationFile[0];
			}

			ReplicationFile[] filesArray = new ReplicationFile[fileDescriptors.Length];
			bool[] newChains = new bool[fileDescriptors.Length];

			for (int n = 0; n < fileDescriptors.Length; ++n)
			{
				var descriptor = fileDescriptors[n];
				// Only the descriptor side is trimmed for the lookup. The comparison is ordinal
				// and case-insensitive, so "Disk.vhdx " matches a stored "disk.vhdx".
				var trimmedPath = descriptor.FileIdentifier.Trim();

				this.Logger.Trace(this, methodBase, "processing file " + trimmedPath);
				this.Logger.Trace(this, methodBase, "finding previous file");
				ReplicationFile previousFile = Array.Find(
					latestVersionFiles,
					x => string.Equals(x.Identifier, trimmedPath, StringComparison.OrdinalIgnoreCase));

				// A full copy always starts a new chain, even when a file with the same identifier
				// existed before. The old chain is not closed here; its EndVersion simply stays
				// where it was.
				if (descriptor.IsFullCopy)
				{
					this.Logger.Trace(this, methodBase, "file is a full copy");
					// The post-increment reads the counter, writes counter + 1 through the setter
					// and returns the old value. Example: a fresh database holds 1, so the first
					// full copy gets id 1 and the stored counter becomes 2.
					var chainId = this.FileCounter++;
					this.Logger.Trace(this, methodBase, string.Format("new chain id: {0:X16} - {0}", chainId));

					// In VMware mode the caller's descriptor object is changed: its SourceFilePath
					// is replaced with a new hyphenated GUID, and that value is what gets stored
					// for the chain.
					if (this.IsVmware)
					{
						descriptor.SourceFilePath = Guid.NewGuid().ToString("d");
					}

					// Start and end version are both the new timestamp, so the chain covers just
					// this version. newChains[n] is assigned inline and the same true value is
					// passed as the FullCopy flag.
					filesArray[n] = new ReplicationFile(
						chainId,
						descriptor.FileIdentifier,
						descriptor.SourceFilePath,
						versionTimestamp,
						versionTimestamp,
						newChains[n] = true,
						descriptor.Size,
						descriptor.VhdGuidIdentifier);
				}
				else if (previousFile != default(ReplicationFile))
				{
					// An incremental file keeps the previous chain's id, identifier, source path
					// and start version; only the end version moves to the new timestamp. Size and
					// virtual disk id come from the descriptor because they belong to this
					// version's mapping.
					this.Logger.Trace(this, methodBase, string.Format("file is not a full copy and a previous version of the file was found with id: {0:X16} - {0}", previousFile.FileId));
					filesArray[n] = new ReplicationFile(
						previousFile.FileId,
						previousFile.Identifier,
						previousFile.FileSourcePath,
						previousFile.StartVersion,
						versionTimestamp,
						false,
						descriptor.Size,
						descriptor.VhdGuidIdentifier);
				}
				else
				{
					// An incremental descriptor with no chain to extend is rejected before the
					// database is touched. This includes any incremental file in the very first
					// version.
					this.Logger.Trace(this, methodBase, "file is not a full copy and does not have a previous version");
					throw new Exception(
						$"File \"{trimmedPath}\" is not a full copy and does not have a previous version");
				}
			}

			this.Logger.Trace(this, methodBase, "adding version record to database");
			// The version is inserted with FullyCommitted, Locked and Deleted all 0, so
			// IsRollbackNeeded stays true until FullyCommit runs. CrashConsistent is stored as the
			// inverse of isAppConsistent.
			SQLiteCommand versionCommand = this.GetOrCreateCachedCommand(
				"AddVersion-version",
				x =>
				{
					x.CommandText =
						@"insert into" +
						@"`Versions`" +
						@"(" +
						@"`Timestamp`," +
						@"`Milestone`," +
						@"`CrashConsistent`," +
						@"`FullyCommitted`," +
						@"`Locked`," +
						@"`Deleted`," +
						@"`ConfigurationVersion`" +
						@")" +
						@"values" +
						@"(" +
						@"@A," +
						@"@B," +
						@"@C," +
						@"0," +
						@"0," +
						@"0," +
						@"@D" +
						@")";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@B", DbType.Boolean));
					x.Parameters.Add(new SQLiteParameter("@C", DbType.Boolean));
					x.Parameters.Add(new SQLiteParameter("@D", DbType.String));
				});
			versionCommand.Parameters[0].Value = versionTimestamp.Ticks;
			versionCommand.Parameters[1].Value = isMilestone;
			versionCommand.Parameters[2].Value = !isAppConsistent;
			// configurationVersion is trimmed before it is stored, so a null value fails here with
			// a NullReferenceException.
			versionCommand.Parameters[3].Value = configurationVersion.Trim();
			if (versionCommand.ExecuteNonQuery() != 1)
			{
				throw new Exception("could not add version record");
			}

			this.Logger.Trace(this, methodBase, "version record added");

			this.Logger.Trace(this, methodBase, "creating and/or updating file records");
			// Files rows must exist before FileMappings rows because of FileMappings_File_FK. The
			// Versions row had to be inserted first because Files.StartVersion and EndVersion
			// reference it.
			for (int n = 0; n < filesArray.Length; ++n)
			{
				var file = filesArray[n];

				this.Logger.Trace(this, methodBase, string.Format("processing file: {0:X16} - {0} - {1}", file.FileId, file.Identifier));
				// A new chain inserts a Files row. FileId is the primary key, so an id already in
				// use makes the insert fail.
				if (newChains[n])
				{
					this.Logger.Trace(this, methodBase, "file is a full copy. creating new file record");

					SQLiteCommand fileCommand = this.GetOrCreateCachedCommand(
						"AddVersion-new-file",
						x =>
						{
							x.CommandText =
								@"insert into" +
								@"`Files`" +
								@"(" +
								@"`FileId`," +
								@"`Identifier`," +
								@"`SourcePath`," +
								@"`StartVersion`," +
								@"`EndVersion`" +
								@")" +
								@"values" +
								@"(" +
								@"@A," +
								@"@B," +
								@"@C," +
								@"@D," +
								@"@E" +
								@")";
							x.Parameters.Add(new SQLiteParameter("@A", DbType.UInt64));
							x.Parameters.Add(new SQLiteParameter("@B", DbType.String));
							x.Parameters.Add(new SQLiteParameter("@C", DbType.String));
							x.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
							x.Parameters.Add(new SQLiteParameter("@E", DbType.Int64));
						});
					fileCommand.Parameters[0].Value = file.FileId;
					fileCommand.Parameters[1].Value = file.Identifier;
					fileCommand.Parameters[2].Value = file.FileSourcePath;
					fileCommand.Parameters[3].Value = file.StartVersion.Ticks;
					fileCommand.Parameters[4].Value = file.EndVersion.Ticks;

					if (fileCommand.ExecuteNonQuery() != 1)
					{
						throw new Exception("could not add file record");
					}

					this.Logger.Trace(this, methodBase, "file record created");
				}
				else
				{
					this.Logger.Trace(this, methodBase, "file is not a full copy. updating existing file record");

					// Extending a chain only moves EndVersion. The check EndVersion >=
					// StartVersion still holds because the new timestamp is later than the chain's
					// earlier versions.
					SQLiteCommand fileCommand = this.GetOrCreateCachedCommand(
						"AddVersion-update-file",
						x =>
						{
							x.CommandText =
								@"update `Files` set `EndVersion` = @A where `FileId` = @B";
							x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
							x.Parameters.Add(new SQLiteParameter("@B", DbType.UInt64));
						});
					fileCommand.Parameters[0].Value = file.EndVersion.Ticks;
					fileCommand.Parameters[1].Value = file.FileId;

					if (fileCommand.ExecuteNonQuery() != 1)
					{
						throw new Exception("could not update file record");
					}

					this.Logger.Trace(this, methodBase, "file record updated");
				}
			}

			this.Logger.Trace(this, methodBase, "file records created/updated");

			this.Logger.Trace(this, methodBase, "inserting file mappings");
			SQLiteCommand mappingCommand = this.GetOrCreateCachedCommand(
				"AddVersion-filemapping",
				x =>
				{
					x.CommandText =
						@"insert into" +
						@"`FileMappings`" +
						@"(" +
						@"`Version`," +
						@"`File`," +
						@"`FullCopy`," +
						@"`Length`," +
						@"`VirtualDiskId`" +
						@")" +
						@"values" +
						@"(" +
						@"@A," +
						@"@B," +
						@"@C," +
						@"@D," +
						@"@E" +
						@")";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@B", DbType.UInt64));
					x.Parameters.Add(new SQLiteParameter("@C", DbType.Boolean));
					x.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@E", DbType.String));
				});
			// The version parameter is set once outside the loop because every mapping written by
			// this call shares it; the other four parameters change per file.
			mappingCommand.Parameters[0].Value = versionTimestamp.Ticks;
			for (int n = 0; n < filesArray.Length; ++n)
			{
				var file = filesArray[n];

				this.Logger.Trace(this, methodBase, string.Format("processing file: {0:X16} - {0} - {1}", file.FileId, file.Identifier));
				mappingCommand.Parameters[1].Value = file.FileId;
				mappingCommand.Parameters[2].Value = newChains[n];
				mappingCommand.Parameters[3].Value = file.Size;
				// The disk id is stored as 32 hex digits without hyphens, the "N" format that
				// FileMappings parses back.
				mappingCommand.Parameters[4].Value = file.VhdGuidIdentifier.ToString("N");

				if (mappingCommand.ExecuteNonQuery() != 1)
				{
					throw new Exception("could not add file mapping");
				}

				this.Logger.Trace(this, methodBase, "file mapping added");
			}

			this.Logger.Trace(this, methodBase, "version successfully added to database");
			// ToDictionary uses the default ordinal string comparer and throws when two
			// descriptors carry the same FileIdentifier.
			return filesArray.ToDictionary(x => x.Identifier, x => x.FileId);
		}

		/// <summary>
		/// Reads the mappings of one version ordered by file id. Because this is an iterator, the
		/// existence check runs on the first MoveNext, not when the method is called.
		/// </summary>
		private IEnumerable<FileMapping> FileMappings(DateTime version)
		{
			if (!this.VersionExists(version))
			{
				throw new Exception("Version does not exist");
			}

			var command = this.GetOrCreateCachedCommand(
				"FileMappings",
				x =>
				{
					x.CommandText =
						@"select" +
						@"`File`," +
						@"`FullCopy`," +
						@"`Length`," +
						@"`VirtualDiskId`" +
						@"from" +
						@"`FileMappings`" +
						@"where" +
						@"`Version`=?" +
						@" order by " +
						@"`File`";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			command.Parameters[0].Value = version.Ticks;
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					// File ids are written through a UInt64 parameter and read back with GetInt64,
					// then cast to ulong. A zero id or a negative length makes the FileMapping
					// constructor throw at this point.
					yield return new FileMapping(
						(ulong)reader.GetInt64(0),
						reader.GetBoolean(1),
						reader.GetInt64(2),
						Guid.ParseExact(reader.GetString(3), "N"));
				}
			}
		}

		/// <summary>
		/// Joins each mapping of the version with its Files row to build ReplicationFile values.
		/// The id, size, full-copy flag and disk id come from the mapping, while the identifier,
		/// source path and chain bounds come from the file row. A mapping whose file row is missing
		/// throws. The cached Files command is executed once per mapping while the mappings reader
		/// is still open.
		/// </summary>
		public IEnumerable<ReplicationFile> Files(DateTime version)
		{
			SQLiteCommand cmd = this.GetOrCreateCachedCommand(
				"Files",
				x =>
				{
					x.CommandText =
						@"select" +
						@"`Identifier`," +
						@"`SourcePath`," +
						@"`StartVersion`," +
						@"`EndVersion`" +
						@"from" +
						@"`Files`" +
						@"where" +
						@"`FileId`=?" +
						@" order by " +
						@"`FileId`";
					x.Parameters.Add(new SQLiteParameter(DbType.UInt64));
				});

			foreach (var filemap in this.FileMappings(version))
			{
				cmd.Parameters[0].Value = filemap.FileId;
				using (var reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						yield return new ReplicationFile(
							filemap.FileId,
							reader.GetString(0),
							reader.GetString(1),
							new DateTime(reader.GetInt64(2), DateTimeKind.Utc),
							new DateTime(reader.GetInt64(3), DateTimeKind.Utc),
							filemap.FullCopy,
							filemap.Size,
							filemap.VhdGuidIdentifier);
					}
					else
					{
						throw new Exception("could not read file record");
					}
				}
			}
		}

		/// <summary>
		/// Counts versions currently flagged Deleted; AddVersion refuses to proceed while this is
		/// nonzero.
		/// </summary>
		public long DeletedVersionsCount =>
			(long)this.GetOrCreateCachedCommand(
				"DeletedVersionsCount",
				x =>
				{
					x.CommandText =
						@"select count(`Timestamp`)" +
						@"from`Versions`" +
						@"where`Deleted` = 1";
				}).ExecuteScalar();

		/// <summary>
		/// Counts committed versions; AddVersion checks it before reading LatestCommittedVersion.
		/// </summary>
		public long CommittedVersionsCount =>
			(long)this.GetOrCreateCachedCommand(
				"CommittedVersionsCount",
				x =>
				{
					x.CommandText =
						@"select count(`Timestamp`)" +
						@"from`Versions`" +
						@"where`FullyCommitted`=1";
				}).ExecuteScalar();

		/// <summary>
		/// Returns the newest committed timestamp. With no committed rows the scalar is null and
		/// the unboxing cast throws, so it must only be read when at least one committed version
		/// exists.
		/// </summary>
		public DateTime LatestCommittedVersion =>
			new DateTime(
				(long)this.GetOrCreateCachedCommand(
					"LatestCommittedVersion",
					x =>
					{
						x.CommandText =
							@"select" +
							@"`Timestamp`" +
							@"from" +
							@"`Versions`" +
							@"where `FullyCommitted`=1" +
							@" order by `Timestamp` desc" +
							@" limit 1";
					}).ExecuteScalar(),
				DateTimeKind.Utc);

		/// <summary>
		/// Holds the next internal file id as 16 uppercase hex digits under __FileCounter. A
		/// missing or zero value means the database was never initialised, and reading it throws.
		/// </summary>
		private ulong FileCounter
		{
			get
			{
				var value = this[FileCounterKey];
				if (value == null)
				{
					throw new Exception("Malformed database");
				}

				// Convert.ToUInt64 with base 16 parses the stored digits; for example
				// "0000000000000002" gives 2.
				var x = Convert.ToUInt64(value, 16);
				if (x == 0)
				{
					throw new Exception("Malformed database");
				}

				return x;
			}

			set
			{
				// The counter may stay the same or grow but never decrease, so an id handed out
				// once is not handed out again through this setter. Example: at ulong.MaxValue,
				// the post-increment in AddVersion wraps to 0 in the default unchecked context,
				// and this check then throws.
				if (value < this.FileCounter)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				this.InternalSetKvp(FileCounterKey, value.ToString("X16"));
			}
		}

		/// <summary>
		/// Picks the oldest version that may be pruned, or returns default(DateTime) when nothing
		/// should go. Pruning starts only when unlocked versions outnumber ChainLength. The newest
		/// version, the newest milestone, locked versions and versions whose successor is locked
		/// are never chosen. The root version has an extra rule about consistency.
		/// </summary>
		internal DateTime ChooseVersionToDelete()
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			this.Logger.Trace(this, methodBase, "choosing version to delete");

			if (this.IsRollbackNeeded)
			{
				throw new Exception("rollback is needed");
			}

			ReplicationVersion[] versions = this.Versions.ToArray();
			if (versions.Length == 0)
			{
				this.Logger.Trace(this, methodBase, "no versions found. nothing to delete");
				return default(DateTime);
			}

			this.Logger.Trace(this, methodBase, string.Format("{0} versions retrieved", versions.Length));

			long chainLength = this.ChainLength;
			this.Logger.Trace(this, methodBase, string.Format("chain length is currently set to {0}", chainLength));
			// Example: with ChainLength 10 and 10 unlocked versions, nothing is deleted; an 11th
			// unlocked version makes one version eligible. Locked versions do not count toward the
			// limit.
			if (versions.Count(x => !x.Locked) <= chainLength)
			{
				this.Logger.Trace(this, methodBase, "maximum chain length > number of unlocked versions. no need to delete anything");
				return default(DateTime);
			}

			this.Logger.Trace(this, methodBase, "finding latest milestone version");
			// Scans backwards for the newest milestone. When there is none the index ends at -1,
			// which no n in the loop below can equal.
			int lastVersionIndex = versions.Length - 1;
			int mostRecentMilestoneVersionIndex = lastVersionIndex;
			for (; mostRecentMilestoneVersionIndex >= 0; --mostRecentMilestoneVersionIndex)
			{
				if (versions[mostRecentMilestoneVersionIndex].Milestone)
				{
					break;
				}
			}

			this.Logger.Trace(this, methodBase, mostRecentMilestoneVersionIndex == -1 ? "there are no milestone versions" : "last milestone version: " + ReplicationRepositoryPathProvider.FormatDateTime(versions[mostRecentMilestoneVersionIndex].Version));

			// The loop stops before the last index, so the newest version is never chosen and
			// versions[n + 1] always exists inside it.
			for (int n = 0; n < lastVersionIndex; ++n)
			{
				this.Logger.Trace(this, methodBase, "checking version: " + ReplicationRepositoryPathProvider.FormatDateTime(versions[n].Version));
				if (n == mostRecentMilestoneVersionIndex)
				{
					this.Logger.Trace(this, methodBase, "version is the most recent milestone. Cannot delete");
				}
				else if (versions[n].Locked)
				{
					this.Logger.Trace(this, methodBase, "version is locked. Cannot delete");
				}
				else
				{
					// The root may go if it is crash consistent, or if it is app consistent and
					// the next version is app consistent too. An app-consistent root followed by a
					// crash-consistent version is kept. Example: for [app, crash, app], index 0 is
					// skipped and index 1 is considered next.
					if (n == 0)
					{
						if (versions[0].CrashConsistent)
						{
							this.Logger.Trace(this, methodBase, "this is the root version and it is crash consistent. can delete");
						}
						else if (!versions[1].CrashConsistent)
						{
							this.Logger.Trace(this, methodBase, "this is the root version and it is app consistent. The next version is also app consistent. Can delete");
						}
						else
						{
							this.Logger.Trace(this, methodBase, "this is the root version and it is app consistent. The next version is crash consistent. Cannot delete");

							continue;
						}
					}

					// Even an eligible version is kept when its successor is locked; the loop then
					// moves on to the next candidate.
					if (versions[n + 1].Locked)
					{
						this.Logger.Trace(this, methodBase, "this version is allowed to be deleted, but the next version is locked. Deletion cannot occur.");
					}
					else
					{
						this.Logger.Trace(this, methodBase, "choosing this version");
						return versions[n].Version;
					}
				}
			}

			return default(DateTime);
		}

		/// <summary>
		/// Returns the next timestamp after the given one across the whole Versions table, not
		/// within one chain. With no later row the scalar is null and the cast throws; the callers
		/// here use it only where the chain extends past the given version.
		/// </summary>
		private DateTime NextVersion(DateTime version)
		{
			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"NextVersion",
				x =>
				{
					x.CommandText =
						@"select" +
						@"`Timestamp`" +
						@"from" +
						@"`Versions`" +
						@"where" +
						@"`Timestamp`" +
						@">" +
						@"?" +
						@" order by " +
						@"`Timestamp` asc" +
						@" limit 1";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			command.Parameters[0].Value = version.Ticks;

			return new DateTime((long)command.ExecuteScalar(), DateTimeKind.Utc);
		}

		/// <summary>
		/// Mirror of NextVersion: the closest earlier timestamp in Versions. DeleteFileVersion
		/// calls it only when the version is a chain's end but not its start, so an earlier version
		/// exists.
		/// </summary>
		private DateTime PreviousVersion(DateTime version)
		{
			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"PreviousVersion",
				x =>
				{
					x.CommandText =
						@"select" +
						@"`Timestamp`" +
						@"from" +
						@"`Versions`" +
						@"where" +
						@"`Timestamp`" +
						@"<" +
						@"?" +
						@" order by " +
						@"`Timestamp` desc" +
						@" limit 1";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			command.Parameters[0].Value = version.Ticks;

			return new DateTime((long)command.ExecuteScalar(), DateTimeKind.Utc);
		}

		/// <summary>
		/// Clears the Deleted flag of one version. Exactly one row must change, so an unknown
		/// timestamp throws.
		/// </summary>
		internal void MarkVersionUndeleted(DateTime version)
		{
			if (version == default(DateTime))
			{
				throw new ArgumentNullException("version");
			}

			if (version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException ("version");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"MarkVersionUndeleted",
				x =>
				{
					x.CommandText =
						@"update" +
						@"`Versions`" +
						@" set `Deleted`=0 where `Timestamp` = ?";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			command.Parameters[0].Value = version.Ticks;
			if (command.ExecuteNonQuery() != 1)
			{
				throw new Exception("could not mark version as undeleted");
			}
		}

		/// <summary>
		/// Sets the Deleted flag, which makes IsRollbackNeeded true and makes AddVersion refuse new
		/// versions. Exactly one row must change, so an unknown timestamp throws.
		/// </summary>
		internal void MarkVersionDeleted(DateTime version)
		{
			if (version == default(DateTime))
			{
				throw new ArgumentNullException("version");
			}

			if (version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("version");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"MarkVersionDeleted",
				x =>
				{
					x.CommandText =
						@"update" +
						@"`Versions`" +
						@" set `Deleted`=1 where `Timestamp` = ?";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			command.Parameters[0].Value = version.Ticks;

			if (command.ExecuteNonQuery() != 1)
			{
				throw new Exception("could not mark version as deleted");
			}
		}

		/// <summary>
		/// The Deleted flag is set before BeginTransaction. The deletion itself runs between
		/// BeginTransaction and a RollbackTransaction in finally, so its row changes are discarded
		/// even when it throws, and only the returned instructions remain.
		/// </summary>
		internal DeleteInstruction[] MarkVersionDeletedWithInstructions(DateTime version)
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			this.MarkVersionDeleted(version);

			this.Logger.Trace(this, methodBase, "performing simulated deletion");
			this.BeginTransaction();
			DeleteInstruction[] deleteInstructions;
			try
			{
				deleteInstructions = this.DeleteVersion(version);
			}
			finally
			{
				this.RollbackTransaction();
			}

			this.Logger.Trace(this, methodBase, "simulated deletion complete");
			return deleteInstructions;
		}

		/// <summary>
		/// Removes one version. For each of its files, DeleteFileVersion drops the mapping and
		/// adjusts the chain, and a DeleteInstruction is recorded; the Versions row is deleted
		/// last. The version row has to go last because Files and FileMappings reference it with on
		/// delete restrict once foreign keys are on.
		/// </summary>
		internal DeleteInstruction[] DeleteVersion(DateTime version)
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			this.Logger.Trace(this, methodBase, "deleting version " + ReplicationRepositoryPathProvider.FormatDateTime(version));
			if (version == default(DateTime))
			{
				throw new ArgumentNullException("version");
			}

			if (version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("version");
			}

			var deleteInstructions = new List<DeleteInstruction>();

			this.Logger.Trace(this, methodBase, "creating delete instructions");
			// The file list is copied with ToArray before any deletion, because DeleteFileVersion
			// removes the same FileMappings rows that the lazy Files iterator reads.
			foreach (var file in this.Files(version).ToArray())
			{
				this.Logger.Trace(this, methodBase, string.Format("processing file: {0:X16} - {0} - {1}", file.FileId, file.Identifier));
				bool lastInChain;
				bool deleteChain = this.DeleteFileVersion(version, file.FileId, out lastInChain);
				if (deleteChain)
				{
					this.Logger.Trace(this, methodBase, "file version is the only one in the chain. Chain folder should be deleted");
				}

				var next = default(DateTime);
				// When the version is not the chain's end, NextVersion gives the following version
				// in the table, where the chain continues. Files that were last in their chain get
				// default(DateTime) instead.
				if (!lastInChain)
				{
					this.Logger.Trace(this, methodBase, "file version is not the last one in its chain, retrieving next version");
					next = this.NextVersion(version);
					this.Logger.Trace(this, methodBase, "next version: " + ReplicationRepositoryPathProvider.FormatDateTime(next));
				}

				deleteInstructions.Add(new DeleteInstruction(file.Identifier, file.FileId, lastInChain, deleteChain, version, next));
			}

			this.Logger.Trace(this, methodBase, "delete instructions created. deleting version record");
			SQLiteCommand delversion = this.GetOrCreateCachedCommand(
				"DeleteVersion",
				x =>
				{
					x.CommandText =
						@"delete from" +
						@"`Versions`" +
						@"where" +
						@"`Timestamp`" +
						@"=?";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			delversion.Parameters[0].Value = version.Ticks;
			// Exactly one Versions row must be deleted. With restrict foreign keys this also fails
			// if any Files or FileMappings row still points at the version.
			if (delversion.ExecuteNonQuery() != 1)
			{
				throw new Exception("could not delete version");
			}

			this.Logger.Trace(this, methodBase, "version record deleted");
			return deleteInstructions.ToArray();
		}

		/// <summary>
		/// Removes one file's mapping for one version and keeps the chain row consistent. It
		/// returns true when the chain row itself was deleted, and lastInChain reports whether the
		/// version was the chain's end. There are four cases: a single-version chain is deleted,
		/// the end moves back to the previous version, the start moves forward to the next version,
		/// or a middle version only loses its mapping.
		/// </summary>
		private bool DeleteFileVersion(DateTime version, ulong fileId, out bool lastInChain)
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			lastInChain = false;
			var deleteChain = false;
			this.Logger.Trace(this, methodBase, string.Format("deleting file {0:X16} {0} - version {1}", fileId, ReplicationRepositoryPathProvider.FormatDateTime(version)));

			if (version == default(DateTime))
			{
				throw new ArgumentNullException("version");
			}

			if (version.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("version");
			}

			if (fileId == 0)
			{
				throw new ArgumentNullException("fileId");
			}

			this.Logger.Trace(this, methodBase, "getting file start and end versions");
			SQLiteCommand getFileStartEndCommand = this.GetOrCreateCachedCommand(
				"DeleteFileVersion-file",
				x =>
				{
					x.CommandText =
						@"select" +
						@"`StartVersion`," +
						@"`EndVersion`" +
						@"from" +
						@"`Files`" +
						@"where" +
						@"`FileId`=?";
					x.Parameters.Add(new SQLiteParameter(DbType.UInt64));
				});
			getFileStartEndCommand.Parameters[0].Value = fileId;

			DateTime startVersion;
			DateTime endVersion;
			using (SQLiteDataReader reader = getFileStartEndCommand.ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new Exception(string.Format("could not find file {0}", fileId));
				}

				startVersion = new DateTime(reader.GetInt64(0), DateTimeKind.Utc);
				endVersion = new DateTime(reader.GetInt64(1), DateTimeKind.Utc);
			}

			this.Logger.Trace(this, methodBase, "start version " + ReplicationRepositoryPathProvider.FormatDateTime(startVersion));
			this.Logger.Trace(this, methodBase, "end version " + ReplicationRepositoryPathProvider.FormatDateTime(endVersion));
			// The version must lie within the chain's bounds, inclusive; outside them there is no
			// mapping to remove.
			if (version < startVersion || version > endVersion)
			{
				this.Logger.Trace(this, methodBase, "file version does not exist");
				throw new Exception("File version does not exist");
			}

			this.Logger.Trace(this, methodBase, "deleting file mapping");
			SQLiteCommand deleteFileMapping = this.GetOrCreateCachedCommand(
				"DeleteFileVersion-deletefilemapping",
				x =>
				{
					x.CommandText =
						@"delete from" +
						@"`FileMappings`" +
						@"where" +
						@"`Version`=@A " +
						@"and " +
						@"`File`=@B";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@B", DbType.UInt64));
				});
			deleteFileMapping.Parameters[0].Value = version.Ticks;
			deleteFileMapping.Parameters[1].Value = fileId;
			// The mapping is deleted first so that deleting the Files row below is not blocked by
			// FileMappings_File_FK.
			if (deleteFileMapping.ExecuteNonQuery() != 1)
			{
				throw new Exception("could not find file mapping");
			}

			this.Logger.Trace(this, methodBase, "file mapping deleted");
			// Example: a chain with start = end = t5 loses its only version, so its Files row is
			// dropped and both flags are true.
			if (startVersion == endVersion)
			{
				this.Logger.Trace(this, methodBase, "start and version are the same. Therefore we are deleting the only version in the chain. deleting file record");
				SQLiteCommand deleteFile = this.GetOrCreateCachedCommand(
					"DeleteFileVersion-deletefile",
					x =>
					{
						x.CommandText =
							@"delete from" +
							@"`Files`" +
							@"where" +
							@"`FileId`" +
							@"=?";
						x.Parameters.Add(new SQLiteParameter(DbType.UInt64));
					});
				deleteFile.Parameters[0].Value = fileId;
				if (deleteFile.ExecuteNonQuery() != 1)
				{
					throw new Exception("could not delete file record");
				}

				this.Logger.Trace(this, methodBase, "file record deleted");
				deleteChain = true;
				lastInChain = true;
			}
			else if (version == endVersion)
			{
				// Example: a chain t3..t7 that loses t7 gets as its new EndVersion the version
				// just before t7 in the Versions table, say t6. The new end comes from all
				// versions, not from the chain's own mappings.
				this.Logger.Trace(this, methodBase, "version == endVersion. retrieving previous version");
				DateTime newEnd = this.PreviousVersion(endVersion);
				this.Logger.Trace(this, methodBase, "previous version " + ReplicationRepositoryPathProvider.FormatDateTime(newEnd));

				this.Logger.Trace(this, methodBase, "updating endVersion");
				SQLiteCommand updateEndVersion = this.GetOrCreateCachedCommand(
					"DeleteFileVersion-updateendversion",
					x =>
					{
						x.CommandText =
							@"update" +
							@"`Files`" +
							@" set `EndVersion`=@A where `FileId`=@B";
						x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
						x.Parameters.Add(new SQLiteParameter("@B", DbType.UInt64));
					});
				updateEndVersion.Parameters[0].Value = newEnd.Ticks;
				updateEndVersion.Parameters[1].Value = fileId;
				if (updateEndVersion.ExecuteNonQuery() != 1)
				{
					throw new Exception("could not update file end version");
				}

				this.Logger.Trace(this, methodBase, "end version updated");

				lastInChain = true;
			}
			else if (version == startVersion)
			{
				// The start moves to the next version in the table. lastInChain stays false
				// because later versions still use the chain.
				this.Logger.Trace(this, methodBase, "version == startVersion. retrieving next version");
				DateTime newStart = this.NextVersion(startVersion);
				this.Logger.Trace(this, methodBase, "next version " + ReplicationRepositoryPathProvider.FormatDateTime(newStart));

				this.Logger.Trace(this, methodBase, "updating startVersion");
				SQLiteCommand updateStartVersion = this.GetOrCreateCachedCommand(
					"DeleteFileVersion-updatestartversion",
					x =>
					{
						x.CommandText =
							@"update" +
							@"`Files`" +
							@" set `StartVersion`=@A where `FileId`=@B";
						x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
						x.Parameters.Add(new SQLiteParameter("@B", DbType.UInt64));
					});
				updateStartVersion.Parameters[0].Value = newStart.Ticks;
				updateStartVersion.Parameters[1].Value = fileId;
				if (updateStartVersion.ExecuteNonQuery() != 1)
				{
					throw new Exception("could not update file start version");
				}

				this.Logger.Trace(this, methodBase, "start version updated");
			}

			// A version strictly between start and end reaches this point with only its mapping
			// removed and both flags false.
			this.Logger.Trace(this, methodBase, "file version deleted");
			return deleteChain;
		}

		/// <summary>
		/// Commits the single uncommitted version found by UncommittedVersion. Zero or several
		/// uncommitted versions throw there, before any update runs.
		/// </summary>
		internal void FullyCommit()
		{
			DateTime version;
			bool isMilestone;
			this.UncommittedVersion(out version, out isMilestone);
			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"FullyCommit",
				x =>
				{
					x.CommandText =
						@"update" +
						@"`Versions`" +
						@" set `FullyCommitted` = 1 where `Timestamp` = ?";
					x.Parameters.Add(new SQLiteParameter(DbType.Int64));
				});
			command.Parameters[0].Value = version.Ticks;

			if (command.ExecuteNonQuery() != 1)
			{
				throw new Exception("more than one record was updated");
			}
		}

		/// <summary>
		/// Folder state stored under __state as 8 hex digits. A missing or zero value throws as
		/// malformed; View_KVP shows the stored codes by name.
		/// </summary>
		public VmFolderState State
		{
			get
			{
				var value = this[StateKey];
				if (value == null)
				{
					throw new Exception("Malformed database");
				}

				int x = Convert.ToInt32(value, 16);
				if (x == 0)
				{
					throw new Exception("Malformed database");
				}

				return (VmFolderState)x;
			}

			set
			{
				// RESERVED, or any value that is not defined in the enum, cannot be stored.
				if (!Enum.IsDefined(typeof(VmFolderState), value) || value == VmFolderState.RESERVED)
				{
					throw new ArgumentException("value");
				}

				this.InternalSetKvp(StateKey, ((int)value).ToString("X8"));
			}
		}

		/// <summary>
		/// Maximum number of unlocked versions ChooseVersionToDelete tolerates before it prunes,
		/// stored as 16 hex digits. New databases start at 10, stored as 000000000000000A.
		/// </summary>
		public long ChainLength
		{
			get
			{
				var value = this[LengthKey];
				if (value == null)
				{
					throw new Exception("Malformed database");
				}

				var x = value == null ? 0 : Convert.ToInt64(value, 16);
				if (x == 0)
				{
					throw new Exception("Malformed database");
				}

				return x;
			}

			set
			{
				// Values below 1 and long.MaxValue are refused.
				if (value < 1 || value == long.MaxValue)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				this.InternalSetKvp(LengthKey, value.ToString("X16"));
			}
		}

		/// <summary>
		/// Only null, "delete" or "makelive" are valid. Null is written as an empty string, and an
		/// empty or missing value reads back as null; any other stored text throws.
		/// </summary>
		internal string DetachType
		{
			get
			{
				var value = this[DetachTypeKey];
				if (value == "")
				{
					value = null;
				}

				return value == null || value == "delete" || value == "makelive" ? value : throw new Exception("malformed database");
			}

			set
			{
				if (value != null && value != "delete" && value != "makelive")
				{
					throw new ArgumentOutOfRangeException("value", "value can only be null, \"delete\" or \"makelive\"");
				}

				this.InternalSetKvp(DetachTypeKey, value ?? string.Empty);
			}
		}

		/// <summary>
		/// Stored in "N" form, 32 hex digits with no hyphens; a stored value that does not parse in
		/// that form throws. New databases store default(Guid).
		/// </summary>
		internal Guid AttachGuid
		{
			get
			{
				var value = this[AttachGuidKey];
				if (value == null)
				{
					throw new Exception("malformed database");
				}

				Guid guid;
				if (!Guid.TryParseExact(value, "N", out guid))
				{
					throw new Exception("malformed database");
				}

				return guid;
			}

			set
			{
				this.InternalSetKvp(AttachGuidKey, value.ToString("N"));
			}
		}

		/// <summary>
		/// A missing key throws, while an empty string is a valid stored value and is what new
		/// databases start with.
		/// </summary>
		internal string AttachName
		{
			get
			{
				var value = this[AttachNameKey];
				return value ?? throw new Exception("malformed database");
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(value);
				}

				this.InternalSetKvp(AttachNameKey, value);
			}
		}

		/// <summary>
		/// Stored as JSON through Newtonsoft.Json. Each read deserializes a new object, so changes
		/// to the returned object are not saved until it is assigned back.
		/// </summary>
		internal ReplicationExtraDetails AttachExtraDetails
		{
			get
			{
				var value = this[AttachExtraDetailsKey];
				return value == null
					? throw new Exception("malformed database")
					: Newtonsoft.Json.JsonConvert.DeserializeObject<ReplicationExtraDetails>(value);
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				this.InternalSetKvp(AttachExtraDetailsKey, Newtonsoft.Json.JsonConvert.SerializeObject(value));
			}
		}

		internal string AttachFolder
		{
			get
			{
				var value = this[AttachFolderKey];
				return value ?? throw new Exception("malformed database");
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(value);
				}

				this.InternalSetKvp(AttachFolderKey, value);
			}
		}

		/// <summary>
		/// Same pattern as AttachName: an empty value is allowed, null is refused on write and a
		/// missing key throws on read. The two properties that follow behave the same way.
		/// </summary>
		internal string VolatileLiveFolder
		{
			get
			{
				var value = this[VolatileLiveFolderKey];
				return value ?? throw new Exception("malformed database");
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(value);
				}

				this.InternalSetKvp(VolatileLiveFolderKey, value);
			}
		}

		internal string VolatileLiveFolderCustomerName
		{
			get
			{
				var value = this[VolatileLiveFolderCustomerNameKey];
				return value ?? throw new Exception("malformed database");
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(value);
				}

				this.InternalSetKvp(VolatileLiveFolderCustomerNameKey, value);
			}
		}

		internal string VolatileLiveFolderVmName
		{
			get
			{
				var value = this[VolatileLiveFolderVmNameKey];
				return value ?? throw new Exception("malformed database");
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(value);
				}

				this.InternalSetKvp(VolatileLiveFolderVmNameKey, value);
			}
		}

		/// <summary>
		/// The lock record is converted to and from its stored string by ReplicationLockState's
		/// explicit string conversions. The setter is private and is used only at creation.
		/// Otherwise the lock methods write the record with KvpCompareExchangeInternal, passing the
		/// value they read, and retry whenever that call returns false.
		/// </summary>
		internal ReplicationLockState LockState
		{
			get
			{
				var value = this[LockKey];

				return (ReplicationLockState)(value ?? throw new Exception("malformed database"));
			}

			private set => this.InternalSetKvp(LockKey, (string)value);
		}

		/// <summary>
		/// Null is stored as an empty string, but a missing key still throws on read.
		/// TempOsExtraInfo below works the same way.
		/// </summary>
		internal string OsExtraInfo
		{
			get
			{
				var value = this[OSExtraInfoKey];

				return value ?? throw new Exception("malformed database");
			}

			set
			{
				if (value == null)
				{
					value = "";
				}

				this.InternalSetKvp(OSExtraInfoKey, value);
			}
		}

		internal string TempOsExtraInfo
		{
			get
			{
				var value = this[TempOSExtraInfoKey];

				return value ?? throw new Exception("malformed database");
			}

			set
			{
				if (value == null)
				{
					value = "";
				}

				this.InternalSetKvp(TempOSExtraInfoKey, value);
			}
		}

		/// <summary>
		/// Holds its own JSON copy, separate from TempExtraDetails; both start with the same
		/// serialized defaults.
		/// </summary>
		internal ReplicationExtraDetails ExtraDetails
		{
			get
			{
				var value = this[ExtraDetailsKey];

				return value == null
					? throw new Exception("malformed database")
					: Newtonsoft.Json.JsonConvert.DeserializeObject<ReplicationExtraDetails>(value);
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				this.InternalSetKvp(ExtraDetailsKey, Newtonsoft.Json.JsonConvert.SerializeObject(value));
			}
		}

		internal ReplicationExtraDetails TempExtraDetails
		{
			get
			{
				var value = this[TempExtraDetailsKey];

				return value == null
					? throw new Exception("malformed database")
					: Newtonsoft.Json.JsonConvert.DeserializeObject<ReplicationExtraDetails>(value);
			}

			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				this.InternalSetKvp(TempExtraDetailsKey, Newtonsoft.Json.JsonConvert.SerializeObject(value));
			}
		}

		/// <summary>
		/// Written as "1" or "0", the hex form of 1 or 0. Unlike AttachRecovery and IsVmware, a
		/// missing key is not read as false here: it throws.
		/// </summary>
		internal bool IsDelta
		{
			get
			{
				var value = this[DeltaKey];
				if (value == "0")
				{
					return false;
				}

				return value == "1" ? true : throw new Exception("malformed database");
			}

			set
			{
				this.InternalSetKvp(DeltaKey, (value ? 1 : 0).ToString("X"));
			}
		}

		/// <summary>
		/// A missing key or "0" reads as false and "1" as true; anything else throws.
		/// </summary>
		internal bool AttachRecovery
		{
			get
			{
				var value = this[AttachRecoveryKey];
				if (value == null || value == "0")
				{
					return false;
				}

				return value == "1" ? true : throw new Exception("malformed database");
			}

			set
			{
				this.InternalSetKvp(AttachRecoveryKey, (value ? "1" : "0"));
			}
		}

		internal bool IsVmware
		{
			get
			{
				var value = this[IsVmwareKey];
				if (value == null || value == "0")
				{
					return false;
				}

				return value == "1" ? true : throw new Exception("malformed database");
			}

			set
			{
				this.InternalSetKvp(IsVmwareKey, (value ? "1" : "0"));
			}
		}

		/// <summary>
		/// An empty or missing value reads as null, and null is written as an empty string.
		/// </summary>
		internal string VmwareRemoteGuid
		{
			get
			{
				var value = this[VmwareRemoteGuidKey];
				return string.IsNullOrEmpty(value) ? null : value;
			}

			set
			{
				this.InternalSetKvp(VmwareRemoteGuidKey, value ?? "");
			}
		}

		/// <summary>
		/// Any non-empty value other than "0" counts as true.
		/// </summary>
		internal bool VmwareDirtyRemoteVm
		{
			get
			{
				var value = this[VmwareDirtyRemoteVmKey];
				return !string.IsNullOrEmpty(value) && value != "0";
			}

			set
			{
				this.InternalSetKvp(VmwareDirtyRemoteVmKey, value ? "1" : "0");
			}
		}

		/// <summary>
		/// Only "1" is true; a missing key, an empty value or any other text reads as false, with
		/// no malformed check.
		/// </summary>
		internal bool Destroyed
		{
			get
			{
				var value = this[DestroyedKey] ?? string.Empty;
				return value == "1" ? true : false;
			}

			set
			{
				this.InternalSetKvp(DestroyedKey, value ? "1" : "0");
			}
		}

		/// <summary>
		/// Turns on SQLite foreign key enforcement for this connection, which is off by default.
		/// The restrict rules in the schema, and the deletion order in DeleteFileVersion and
		/// DeleteVersion, depend on it.
		/// </summary>
		protected override void PostOpenInitialization()
		{
			using (var cmd = new SQLiteCommand("PRAGMA foreign_keys = ON", this.DbConnection))
			{
				cmd.ExecuteNonQuery();
			}

			// XOR is true exactly when the stored mode and the requested mode differ; for example,
			// a stored delta flag with deltaMode false throws. IsDelta also throws by itself when
			// __delta is missing.
			if (!this.readOnlyMode && (this.IsDelta ^ this.deltaMode))
			{
				throw new Exception("database delta mode mismatch. cannot open");
			}

			if (!this.readOnlyMode && (this.IsVmware ^ this.vmwareMode))
			{
				throw new Exception("database vmware mode mismatch. cannot open");
			}
		}

		/// <summary>
		/// Writes every key once when a new database file is created, all inside one immediate
		/// transaction.
		/// </summary>
		protected override void PostCreateInitialization()
		{
			ReplicationExtraDetails extraDetails = new ReplicationExtraDetails();
			this.PerformImmediateTransaction(
				() =>
				{
					// The counter is written directly because the FileCounter setter first reads
					// the current value, and that read throws while the key is still missing.
					this.InternalSetKvp(FileCounterKey, ((ulong)1).ToString("X16"));

					this.State = VmFolderState.Clean;
					this.ChainLength = 10;
					// The same extraDetails object is serialized into three keys, so each key gets
					// its own JSON text.
					this.AttachGuid = default(Guid);
					this.AttachName = "";
					this.AttachExtraDetails = extraDetails;
					this.AttachFolder = "";
					this.VolatileLiveFolder = "";
					this.VolatileLiveFolderCustomerName = "";
					this.VolatileLiveFolderVmName = "";
					this.LockState = default(ReplicationLockState);
					this.ExtraDetails = extraDetails;
					this.TempExtraDetails = extraDetails;
					this.IsDelta = this.deltaMode;
					this.OsExtraInfo = "";
					this.TempOsExtraInfo = "";
					this.AttachRecovery = true;
					this.IsVmware = this.vmwareMode;
					this.VmwareRemoteGuid = null;
					this.VmwareDirtyRemoteVm = false;
					this.Destroyed = false;
				},
				null,
				null,
				null);
		}

		/// <summary>
		/// Version 4 schema, used for new databases. Versions is keyed on the tick timestamp. Files
		/// holds chains with EndVersion &gt;= StartVersion, both bounds referencing Versions.
		/// FileMappings is keyed on (Version, File) and references both tables. Every foreign key
		/// restricts deletes and cascades updates, and Mappings has no foreign keys at all.
		/// </summary>
		protected override DatabaseSchemaItem[] GetSchemaItems()
		{
			// The views turn ticks into dates with ticks / 10000000 - 62135596800, the number of
			// seconds between 0001-01-01 and 1970-01-01; for example, 621355968000000000 ticks
			// gives 0, shown as 1970-01-01 00:00:00. View_KVP decodes __length and __FileCounter
			// with a recursive CTE that reads the hex string from its last digit, multiplying the
			// weight by 16 at each step; for 000000000000000A the last digit adds 10 and the zeros
			// add nothing. It also splits __lock into flag characters at positions 1, 3 and 5
			// followed by four 32-digit GUIDs.
			return new[]
			{
				new DatabaseSchemaItem(
					"Versions",
					"Versions",
					DatabaseSchemaItemType.Table,
					@"CREATE TABLE `Versions`" +
					@"(" +
					@"`Timestamp`integer not null unique," +
					@"`Milestone`integer not null," +
					@"`CrashConsistent`integer not null," +
					@"`FullyCommitted`integer not null," +
					@"`Locked`integer not null," +
					@"`Deleted`integer not null, " +
					@"`ConfigurationVersion` text not null DEFAULT '0.0'," +
					@"constraint`Versions_PK`primary key(`Timestamp`)on conflict fail" +
					@")"),
				new DatabaseSchemaItem(
					"Files",
					"Files",
					DatabaseSchemaItemType.Table,
					@"CREATE TABLE `Files`" +
					@"(" +
					@"`FileId`integer not null unique," +
					@"`Identifier`text not null," +
					@"`SourcePath`text not null," +
					@"`StartVersion`integer not null," +
					@"`EndVersion`integer not null," +
					@"constraint`Files_Versions_Constraint`check(`EndVersion`>=`StartVersion`)," +
					@"constraint`Files_PK`primary key(`FileId`)on conflict fail," +
					@"constraint`Files_Start_FK`foreign key(`StartVersion`)" +
					@"references`Versions`(`Timestamp`)" +
					@"on delete restrict on update cascade," +
					@"constraint`Files_End_FK`foreign key(`EndVersion`)" +
					@"references`Versions`(`Timestamp`)" +
					@"on delete restrict on update cascade" +
					@")"),
				new DatabaseSchemaItem(
					"FileMappings",
					"FileMappings",
					DatabaseSchemaItemType.Table,
					@"CREATE TABLE `FileMappings`" +
					@"(" +
					@"`Version`integer not null," +
					@"`File`integer not null," +
					@"`FullCopy`integer not null," +
					@"`Length`integer not null, " +
					@"`VirtualDiskId`text not null default'00000000000000000000000000000000'," +
					@"constraint`FileMappings_PK`primary key(`Version`,File)on conflict fail," +
					@"constraint`FileMappings_Version_FK`foreign key(`Version`)" +
					@"references`Versions`(`Timestamp`)" +
					@"on delete restrict on update cascade," +
					@"constraint`FileMappings_File_FK`foreign key(`File`)" +
					@"references`Files`(`FileId`)" +
					@"on delete restrict on update cascade" +
					@")"),
				new DatabaseSchemaItem(
					"Mappings",
					"Mappings",
					DatabaseSchemaItemType.Table,
					@"CREATE TABLE `Mappings`" +
					@"(" +
					@"`Timestamp`integer not null primary key," +
					@"`Milestone`integer not null" +
					@")"),
				new DatabaseSchemaItem(
					"View_Versions",
					"View_Versions",
					DatabaseSchemaItemType.View,
					@"CREATE VIEW `View_Versions`" +
					@"(" +
					@"`Version Timestamp`," +
					@"`Backup Type`," +
					@"`Backup Consistency`," +
					@"`Commit State`," +
					@"`Lock State`," +
					@"`Delete State`," +
					@"`Number of Files`" +
					@")" +
					@"as " +
					@"select strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`Timestamp`/10000000-62135596800," +
					@"'unixepoch'" +
					@")as`Version Timestamp`,case`Milestone`when 0 then'interim'" +
					@"else'milestone'" +
					@"end as`Backup Type`,case`CrashConsistent`when 0 then'application'" +
					@"else'crash'" +
					@"end as`Backup Consistency`,case`FullyCommitted`when 0 then'uncommitted'" +
					@"else'committed'" +
					@"end as`Commit State`,case`Locked`when 0 then'unlocked'" +
					@"else'locked'" +
					@"end as`Lock State`,case`Deleted`when 0 then'present'" +
					@"else'deleted'" +
					@"end as`Delete State`," +
					@"(" +
					@"select count(*)" +
					@"from`Files`where`StartVersion`<=`Timestamp`" +
					@"and`EndVersion`>=`Timestamp`" +
					@")as`Number of Files`" +
					@"from`Versions`",
					true),
				new DatabaseSchemaItem(
					"View_Files",
					"View_Files",
					DatabaseSchemaItemType.View,
					@"CREATE VIEW `View_Files`" +
					@"(" +
					@"`File Internal Id`," +
					@"`File Identifier`," +
					@"`File Source Path`," +
					@"`Start Version`," +
					@"`End Version`," +
					@"`Versions using this file`" +
					@")" +
					@"as " +
					@"select`FileId`as`File Internal Id`," +
					@"`Identifier`as`File Identifier`," +
					@"`SourcePath`as`File Source Path`," +
					@"strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`StartVersion`/10000000-62135596800," +
					@"'unixepoch'" +
					@")as`Start Version`," +
					@"strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`EndVersion`/10000000-62135596800," +
					@"'unixepoch'" +
					@")as`End Version`," +
					@"(" +
					@"select count(*)" +
					@"from`Versions`where`StartVersion`<=`Timestamp`" +
					@"and`EndVersion`>=`Timestamp`" +
					@")as`Versions using this file`" +
					@"from`Files`",
					true),
				new DatabaseSchemaItem(
					"View_FileMappings",
					"View_FileMappings",
					DatabaseSchemaItemType.View,
					@"CREATE VIEW `View_FileMappings`" +
					@"(" +
					@"`Version Timestamp`," +
					@"`File Internal Id`," +
					@"`File Identifier`," +
					@"`File Source Path`," +
					@"`Length`," +
					@"`Copy Type`" +
					@")" +
					@"as " +
					@"select strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`Version`/10000000-62135596800," +
					@"'unixepoch'" +
					@")as`Version Timestamp`," +
					@"`File`as`File Internal Id`," +
					@"(" +
					@"select`Identifier`" +
					@"from`Files`where`FileId`=`File`" +
					@" limit 1" +
					@")as`File Identifier`," +
					@"(" +
					@"select`SourcePath`" +
					@"from`Files`where`FileId`=`File`" +
					@" limit 1" +
					@")as`File Source Path`," +
					@"`Length`,case`FullCopy`when 0 then'incremental'" +
					@"else'full'" +
					@"end as`Copy Type`" +
					@"from`FileMappings`order by`Version`,`File`",
					true),
				new DatabaseSchemaItem(
					"View_All",
					"View_All",
					DatabaseSchemaItemType.View,
					@"CREATE VIEW `View_All`" +
					@"(" +
					@"`Version Timestamp`," +
					@"`Backup Type`," +
					@"`Backup Consistency`," +
					@"`Commit State`," +
					@"`Lock State`," +
					@"`Delete State`," +
					@"`File Internal Id`," +
					@"`File Identifier`," +
					@"`File Source Path`," +
					@"`Length`," +
					@"`Copy Type`," +
					@"`Start Version`," +
					@"`End Version`" +
					@")" +
					@"as " +
					@"select strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`Version`/10000000-62135596800," +
					@"'unixepoch'" +
					@")as`Version Timestamp`,case" +
					@"(" +
					@"select`Milestone`" +
					@"from`Versions`where`Version`=`Timestamp`" +
					@" limit 1" +
					@")when 0 then'interim'" +
					@"else'milestone'" +
					@"end as`Backup Type`,case" +
					@"(" +
					@"select`CrashConsistent`" +
					@"from`Versions`where`Version`=`Timestamp`" +
					@" limit 1" +
					@")when 0 then'application'" +
					@"else'crash'" +
					@"end as`Backup Consistency`,case" +
					@"(" +
					@"select`FullyCommitted`" +
					@"from`Versions`where`Version`=`Timestamp`" +
					@" limit 1" +
					@")when 0 then'uncommitted'" +
					@"else'committed'" +
					@"end as`Commit State`,case" +
					@"(" +
					@"select`Locked`" +
					@"from`Versions`where`Version`=`Timestamp`" +
					@" limit 1" +
					@")when 0 then'unlocked'" +
					@"else'locked'" +
					@"end as`Lock State`,case" +
					@"(" +
					@"select`Deleted`" +
					@"from`Versions`where`Version`=`Timestamp`" +
					@" limit 1" +
					@")when 0 then'present'" +
					@"else'deleted'" +
					@"end as`Delete State`," +
					@"`File`as`File Internal Id`," +
					@"(" +
					@"select`Identifier`" +
					@"from`Files`where`FileId`=`File`" +
					@" limit 1" +
					@")as`File Identifier`," +
					@"(" +
					@"select`SourcePath`" +
					@"from`Files`where`FileId`=`File`" +
					@" limit 1" +
					@")as`File Source Path`," +
					@"`Length`,case`FullCopy`when 0 then'incremental'" +
					@"else'full'" +
					@"end as`Copy Type`," +
					@"(" +
					@"select strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`StartVersion`/10000000-62135596800," +
					@"'unixepoch'" +
					@")from`Files`where`FileId`=`File`" +
					@" limit 1" +
					@")as`Start Version`," +
					@"(" +
					@"select strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`EndVersion`/10000000-62135596800," +
					@"'unixepoch'" +
					@")from`Files`where`FileId`=`File`" +
					@" limit 1" +
					@")as`End Version`" +
					@"from`FileMappings`order by`Version`,`File`",
					true),
				new DatabaseSchemaItem(
					"View_KVP",
					"View_KVP",
					DatabaseSchemaItemType.View,
					@"CREATE VIEW `View_KVP`" +
					@"(" +
					@"`key`," +
					@"`description`," +
					@"`value`," +
					@"`LastUpdated`" +
					@")" +
					@"as " +
					@"select`key`,case`key`when'__database_version__'then'database schema version'" +
					@"when'__state'then'replication folder state'" +
					@"when'__length'then'maximum chain length'" +
					@"when'__FileCounter'then'file internal id counter'" +
					@"when'__volatileLiveFolderVmName'then'volatile vm name'" +
					@"when'__volatileLiveFolderCustomerName'then'volatile vm customer name'" +
					@"when'__volatileLiveFolder'then'volatile live folder (relative to Replicated Vms folder)'" +
					@"when'__attachGuid'then'attached vm system id'" +
					@"when'__attachName'then'attached vm name'" +
					@"when'__attachExtraDetails'then'attached vm extra details'" +
					@"when'__attachFolder'then'attached vm folder'" +
					@"when'__delta'then'replication mode'" +
					@"when'__latestMilestone'then'latest milestone version timestamp'" +
					@"when'__extraDetails'then'VM extra details (json)'" +
					@"when'__extraDetails_temp'then'TEMP VM extra details (json)'" +
					@"when'__osExtraInfo'then'OS extra info (only used in delta mode)'" +
					@"when'__tempOsExtraInfo'then'TEMP OS extra info (only used in delta mode)'" +
					@"when'__lock'then'lock state'" +
					@"else''end as`description`," +
					@"case`key`" +
					@"when'__state'then case`value`" +
					@"when'00000001'then'Clean'" +
					@"when'00000002'then'Updating'" +
					@"when'00000003'then'CopyingMapping'" +
					@"when'00000004'then'Merging'" +
					@"when'00000005'then'Renaming'" +
					@"when'00000006'then'Moving'" +
					@"when'00000007'then'Deleting'" +
					@"when'00000008'then'CreatingDelta'" +
					@"else`value`" +
					@"end when'__length'then" +
					@"(" +
					@"with recursive`unhex`(`str`,`val`,`weight`)as" +
					@"(" +
					@"select`value`,0,1 union all select substr(`str`,1,length(`str`)-1)," +
					@"`val`+" +
					@"(" +
					@"instr('0123456789ABCDEF'," +
					@"substr(`str`,length(`str`),1)" +
					@")-1" +
					@")*`weight`," +
					@"`weight`*16 from`unhex`where length(`str`)>0)" +
					@"select`val`from`unhex`" +
					@"order by`weight`desc limit 1" +
					@")when'__FileCounter'then" +
					@"(" +
					@"with recursive`unhex`(`str`,`val`,`weight`)as" +
					@"(" +
					@"select`value`,0,1 union all select substr(`str`,1,length(`str`)-1)," +
					@"`val`+" +
					@"(" +
					@"instr('0123456789ABCDEF'," +
					@"substr(`str`,length(`str`),1)" +
					@")-1" +
					@")*`weight`," +
					@"`weight`*16 from`unhex`where length(`str`)>0)" +
					@"select`val`from`unhex`" +
					@"order by`weight`desc limit 1" +
					@")when'__attachGuid'then substr(`value`,1,8)||'-'||" +
					@"substr(`value`,9,4)" +
					@"||'-'||" +
					@"substr(`value`,13,4)" +
					@"||'-'||" +
					@"substr(`value`,17,4)" +
					@"||'-'||" +
					@"substr(`value`,21,12)" +
					@"when'__delta'then case`value`" +
					@"when 0 then'chain mode'" +
					@"else'delta mode'" +
					@"end when'__latestMilestone'then strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`value`/10000000-62135596800," +
					@"'unixepoch'" +
					@")" +
					@"when'__lock'then'Locks:'||case substr(`value`,1,5)" +
					@"when'0_0_0'then' NONE'" +
					@"else case substr(`value`,1,1)" +
					@"when'1'then' add'" +
					@"else''end||case substr(`value`,3,1)" +
					@"when'1'then' attach'" +
					@"else''end||case substr(`value`,5,1)" +
					@"when'1'then' consolidate'" +
					@"else''end end||' - Owner ID: '||" +
					@"substr(`value`,7,8)||'-'||" +
					@"substr(`value`,15,4)||'-'||" +
					@"substr(`value`,19,4)||'-'||" +
					@"substr(`value`,23,4)||'-'||" +
					@"substr(`value`,27,12)||" +
					@"' - Owner Instance: '||" +
					@"substr(`value`,40,8)||'-'||" +
					@"substr(`value`,48,4)||'-'||" +
					@"substr(`value`,52,4)||'-'||" +
					@"substr(`value`,56,4)||'-'||" +
					@"substr(`value`,60,12)||" +
					@"' - Attach Installation ID: '||" +
					@"substr(`value`,73,8)||'-'||" +
					@"substr(`value`,81,4)||'-'||" +
					@"substr(`value`,85,4)||'-'||" +
					@"substr(`value`,89,4)||'-'||" +
					@"substr(`value`,93,12)||" +
					@"' - Attach Installation Instance: '||" +
					@"substr(`value`,106,8)||'-'||" +
					@"substr(`value`,114,4)||'-'||" +
					@"substr(`value`,118,4)||'-'||" +
					@"substr(`value`,122,4)||'-'||" +
					@"substr(`value`,126,12)else`value`end as`value`," +
					@"strftime" +
					@"(" +
					@"'%Y-%m-%d %H:%M:%S'," +
					@"`LastUpdated`/10000000-62135596800," +
					@"'unixepoch'" +
					@")as`LastUpdated`" +
					@"from`lannoto_kvp`",
					true),
			};
		}

		/// <summary>
		/// Upgrades one step at a time. Each block raises previousVersion by one and the next block
		/// continues from there, so a version 1 file passes through all three steps. The version
		/// left at the end must equal GetSchemaVersion, or the upgrade throws; an unknown starting
		/// value such as 0 falls straight through to that check.
		/// </summary>
		protected override void UpgradeSchema(uint previousVersion)
		{
			uint expectedVersion = this.GetSchemaVersion();
			if (previousVersion == 1)
			{
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Upgrading database from version {0} to {1}.", previousVersion, previousVersion + 1));
				var command = this.PrepareSql("ALTER TABLE `Versions` ADD `ConfigurationVersion` text not null DEFAULT `0.0`");
				command.ExecuteNonQuery();
				++previousVersion;
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Database version now is {0}.", previousVersion));
			}

			// The version 3 step recreates Mappings from scratch and fills it with every milestone
			// version, all flagged as milestones.
			if (previousVersion == 2)
			{
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Upgrading database from version {0} to {1}.", previousVersion, previousVersion + 1));

				using (var command = new SQLiteCommand("drop table if exists`Mappings`", this.DbConnection))
				{
					command.ExecuteNonQuery();
				}

				using (var command = new SQLiteCommand(@"create table" +
					@"`Mappings`" +
					@"(" +
					@"`Timestamp`" +
					@"integer not null primary key," +
					@"`Milestone`integer not null" +
					@")", this.DbConnection))
				{
					command.ExecuteNonQuery();
				}

				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "populating mappings table");
				using (var command = new SQLiteCommand(@"insert into" +
					@"`Mappings`" +
					@"values" +
					@"(" +
					@"?" +
					@"," +
					@"1" +
					@")", this.DbConnection))
				{
					var dateParam = new SQLiteParameter(DbType.Int64);
					command.Parameters.Add(dateParam);
					// The insert is prepared once and run again for each milestone timestamp. The
					// milestone list is copied with ToArray first, so the Versions reader is
					// closed before the inserts run.
					command.Prepare();
					foreach (var version in this.Versions.Where(x => x.Milestone).Select(x => x.Version).ToArray())
					{
						dateParam.Value = version.Ticks;
						command.ExecuteNonQuery();
					}
				}

				++previousVersion;
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Database version now is {0}.", previousVersion));
			}

			// The version 4 step copies Versions into a temporary table, recreates Versions and
			// copies the rows back, then adds VirtualDiskId to FileMappings; existing mappings get
			// the column default. The copies use select *, so the column order of the temporary
			// and recreated tables must match. All of it runs in one immediate transaction.
			if (previousVersion == 3)
			{
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Upgrading database from version {0} to {1}.", previousVersion, previousVersion + 1));

				this.PerformImmediateTransaction(
					() =>
					{
						using (var command = new SQLiteCommand(
								"drop table if exists `Versions_temp`;" +
								"CREATE TEMPORARY TABLE `Versions_temp`(" +
								"`Timestamp`integer not null unique," +
								"`Milestone`integer not null," +
								"`CrashConsistent`integer not null," +
								"`FullyCommitted`integer not null," +
								"`Locked`integer not null," +
								"`Deleted`integer not null, " +
								"`ConfigurationVersion` text not null DEFAULT '0.0'," +
								"constraint`Versions_PK`primary key(`Timestamp`)on conflict fail);" +
								"insert into `Versions_temp` select * from `Versions`;" +
								"drop table if exists `Versions`;" +
								"CREATE TABLE `Versions`(" +
								"`Timestamp`integer not null unique," +
								"`Milestone`integer not null," +
								"`CrashConsistent`integer not null," +
								"`FullyCommitted`integer not null," +
								"`Locked`integer not null," +
								"`Deleted`integer not null, " +
								"`ConfigurationVersion` text not null DEFAULT '0.0'," +
								"constraint`Versions_PK`primary key(`Timestamp`)on conflict fail);" +
								"insert into `Versions` select * from `Versions_temp`;" +
								"drop table `Versions_temp`;" +
								"alter table`FileMappings`add`VirtualDiskId`text not null default'00000000000000000000000000000000';", this.DbConnection))
						{
							command.ExecuteNonQuery();
						}
					},
					null,
					null,
					null);

				++previousVersion;
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Database version now is {0}.", previousVersion));
			}

			if (previousVersion != expectedVersion)
			{
				throw new NotSupportedException(string.Format("Upgrade from version {0} is not supported yet.", previousVersion));
			}
		}

		protected override uint GetSchemaVersion()
		{
			// Current schema version; it must match the last step in UpgradeSchema.
			return 4;
		}

		/// <summary>
		/// Claims the add or attach lock for one server (serverId) and one running instance
		/// (serverInstance) in the shared lock record. Each pass reads the record, builds the new
		/// one, and writes it with KvpCompareExchangeInternal using the record it read. When that
		/// call returns false, the switch breaks and the loop reads again. Consolidate mode takes
		/// nothing and returns at once.
		/// </summary>
		internal void AcquireLock(
			Guid serverId,
			Guid serverInstance,
			ReplicationOpenMode mode)
		{
			// Empty GUIDs are refused because an empty owner field is how this class marks a lock
			// as free.
			if (serverId == Guid.Empty)
			{
				throw new ArgumentNullException("serverId");
			}

			if (serverInstance == Guid.Empty)
			{
				throw new ArgumentNullException("serverInstance");
			}

			while (true)
			{
				var oldValue = this.LockState;
				var newValue = oldValue;

				switch (mode)
				{
					case ReplicationOpenMode.Consolidate:
						return;

					case ReplicationOpenMode.Add:
						{
							// While consolidation is pending, no add lock is granted, not even to
							// the server that already holds it.
							if (oldValue.Consolidate)
							{
								throw new Exception("repository is pending consolidation");
							}

							// When add is already held, only the same server id may take it over,
							// and only from a different instance; the owner instance is then
							// replaced. The same instance asking twice throws
							// ALTERR_REPLICATION_DB_002, and another server throws
							// ALTERR_REPLICATION_DB_001.
							if (oldValue.Add)
							{
								if (oldValue.Owner == default(Guid) || oldValue.OwnerInstance == default(Guid))
								{
									throw new Exception("malformed database");
								}

								if (oldValue.Owner != serverId)
								{
									throw new Exception("ALTERR_REPLICATION_DB_001");
								}

								if (oldValue.OwnerInstance == serverInstance)
								{
									throw new Exception("ALTERR_REPLICATION_DB_002");
								}

								newValue.OwnerInstance = serverInstance;

								// If this server also holds attach under another instance, that
								// attach flag is dropped and its instance updated. In the same
								// way, a rollback lock held by this server under another instance
								// is cleared.
								if (oldValue.Attach)
								{
									if (oldValue.AttachOwner == default(Guid) || oldValue.AttachOwnerInstance == default(Guid))
									{
										throw new Exception("malformed database");
									}

									if (oldValue.AttachOwner == serverId && oldValue.AttachOwnerInstance != serverInstance)
									{
										newValue.Attach = false;
										newValue.AttachOwnerInstance = serverInstance;
									}
								}

								if (oldValue.RollbackOwner == serverId && oldValue.RollbackInstance != serverInstance)
								{
									newValue.RollbackInstance = newValue.RollbackOwner = default(Guid);
								}
							}
							else
							{
								// When add is not held and no owner is recorded, the caller
								// becomes the owner. ReleaseLock clears only the Add flag and
								// keeps Owner, so a later add from a different server still throws
								// ALTERR_REPLICATION_DB_001.
								if (oldValue.Owner == default(Guid))
								{
									if (oldValue.OwnerInstance != default(Guid))
									{
										throw new Exception("malformed database");
									}

									newValue.Owner = serverId;
									newValue.OwnerInstance = serverInstance;
									newValue.Add = true;
								}
								else
								{
									if (oldValue.OwnerInstance == default(Guid))
									{
										throw new Exception("malformed database");
									}

									if (oldValue.Owner != serverId)
									{
										throw new Exception("ALTERR_REPLICATION_DB_001");
									}

									newValue.OwnerInstance = serverInstance;
									newValue.Add = true;
								}
							}

							// The expected value passed is the whole serialized record that was
							// read. On failure the code falls through to break and the outer loop
							// starts over with a fresh read.
							if (this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue))
							{
								return;
							}
						}

						break;

					case ReplicationOpenMode.Attach:
						{
							// When attach is already held, the same rules as for add apply with
							// the roles swapped: ALTERR_REPLICATION_DB_004 for another server and
							// ALTERR_REPLICATION_DB_003 for the same instance. An add lock held by
							// this server under another instance is dropped.
							if (oldValue.Attach)
							{
								if (oldValue.AttachOwner == default(Guid) || oldValue.AttachOwnerInstance == default(Guid))
								{
									throw new Exception("malformed database");
								}

								if (oldValue.AttachOwner != serverId)
								{
									throw new Exception("ALTERR_REPLICATION_DB_004");
								}

								if (oldValue.AttachOwnerInstance == serverInstance)
								{
									throw new Exception("ALTERR_REPLICATION_DB_003");
								}

								newValue.AttachOwnerInstance = serverInstance;

								if (oldValue.Add)
								{
									if (oldValue.Owner == default(Guid) || oldValue.OwnerInstance == default(Guid))
									{
										throw new Exception("malformed database");
									}

									if (oldValue.Owner == serverId && oldValue.OwnerInstance != serverInstance)
									{
										newValue.Add = false;
										newValue.OwnerInstance = serverInstance;
									}
								}

								if (oldValue.RollbackOwner == serverId && oldValue.RollbackInstance != serverInstance)
								{
									newValue.RollbackInstance = newValue.RollbackOwner = default(Guid);
								}
							}
							else
							{
								// When attach is not held, any recorded attach owner is replaced
								// by the caller, whichever server it belonged to. Only a record
								// with an instance id but no owner is rejected.
								if (oldValue.AttachOwner == default(Guid))
								{
									if (oldValue.AttachOwnerInstance != default(Guid))
									{
										throw new Exception("malformed database");
									}
								}

								newValue.AttachOwner = serverId;
								newValue.AttachOwnerInstance = serverInstance;
								newValue.Attach = true;
							}

							if (this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue))
							{
								return;
							}
						}

						break;

					default:
						throw new NotSupportedException(string.Format("invalid enum value: {0}", mode));
				}
			}
		}

		/// <summary>
		/// Claims the rollback owner and instance fields. It returns false only in Attach mode:
		/// when no add owner exists, when the add owner is another server, or when the add lock is
		/// held by this very instance. If this same instance already holds rollback, it polls every
		/// second, honouring cancelToken, until the owner changes, then starts over. A rollback
		/// held by another server throws.
		/// </summary>
		internal bool AcquireRollbackLock(
			ReplicationOpenMode mode,
			Guid id,
			Guid instance,
			CancellationToken cancelToken)
		{
			while (true)
			{
				var oldValue = this.LockState;
				var newValue = oldValue;

				switch (mode)
				{
					case ReplicationOpenMode.Add:
						// With no rollback owner yet, both fields are taken, unless an instance id
						// is recorded without an owner, which is treated as corruption.
						if (oldValue.RollbackOwner == default(Guid))
						{
							if (oldValue.RollbackInstance != default(Guid))
							{
								throw new Exception("malformed database");
							}

							newValue.RollbackOwner = id;
							newValue.RollbackInstance = instance;
						}
						else
						{
							if (oldValue.RollbackInstance == default(Guid))
							{
								throw new Exception("malformed database");
							}

							if (oldValue.RollbackOwner == id)
							{
								if (oldValue.RollbackInstance == instance)
								{
									// This instance already holds rollback. The loop polls once a
									// second until RollbackOwner is no longer this id, then
									// restarts the outer loop with a fresh read; a cancellation
									// request throws OperationCanceledException.
									do
									{
										cancelToken.ThrowIfCancellationRequested();
										Thread.Sleep(1000);
										oldValue = newValue = this.LockState;
									}
									while (oldValue.RollbackOwner == id);

									continue;
								}

								// For the same server under a different instance, the rollback
								// passes to this instance.
								newValue.RollbackInstance = instance;
							}
							else
							{
								throw new Exception("rollback is being performed by another installation");
							}
						}

						break;

					case ReplicationOpenMode.Attach:
						// Attach mode returns false without writing anything when no add owner is
						// recorded.
						if (oldValue.Owner == default(Guid))
						{
							if (oldValue.OwnerInstance != default(Guid))
							{
								throw new Exception("malformed database");
							}

							return false;
						}

						if (oldValue.OwnerInstance == default(Guid))
						{
							throw new Exception("malformed database");
						}

						if (oldValue.Owner != id)
						{
							return false;
						}

						// When add is held by another instance of this server, the add flag is
						// dropped and the instance taken over before the rollback fields are set.
						if (oldValue.Add)
						{
							if (oldValue.OwnerInstance != instance)
							{
								newValue.Add = false;
								newValue.OwnerInstance = instance;
							}
							else
							{
								return false;
							}
						}

						if (oldValue.RollbackOwner == default(Guid))
						{
							if (oldValue.RollbackInstance != default(Guid))
							{
								throw new Exception("malformed database");
							}

							newValue.RollbackOwner = id;
							newValue.RollbackInstance = instance;
						}
						else
						{
							if (oldValue.RollbackInstance == default(Guid))
							{
								throw new Exception("malformed database");
							}

							if (oldValue.RollbackOwner == id)
							{
								if (oldValue.RollbackInstance == instance)
								{
									do
									{
										cancelToken.ThrowIfCancellationRequested();
										Thread.Sleep(1000);
										oldValue = newValue = this.LockState;
									}
									while (oldValue.RollbackOwner == id);

									continue;
								}

								newValue.RollbackInstance = instance;
							}
							else
							{
								throw new Exception("rollback is being performed by another installation");
							}
						}

						break;

					default:
						throw new NotSupportedException(string.Format("invalid enum value: {0}", mode));
				}

				// Both modes arrive here with newValue prepared; a failed exchange loops back and
				// rechecks everything from a fresh read.
				if (this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue))
				{
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Clears the rollback owner and instance unconditionally, retrying until the exchange
		/// succeeds; it does not check who held them.
		/// </summary>
		internal void ReleaseRollbackLock()
		{
			ReplicationLockState oldValue, newValue;
			do
			{
				oldValue = this.LockState;
				newValue = oldValue;
				newValue.RollbackInstance = newValue.RollbackOwner = default(Guid);
			}
			while (!this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue));
		}

		/// <summary>
		/// Sets the Consolidate flag, or finds it already set, which makes AcquireLock refuse new
		/// add locks. It then polls once a second until the Add flag clears, with no timeout or
		/// cancellation. Only Attach mode is accepted.
		/// </summary>
		internal void AcquireConsolidateLock(ReplicationOpenMode mode)
		{
			while (true)
			{
				var oldValue = this.LockState;
				var newValue = oldValue;

				switch (mode)
				{
					case ReplicationOpenMode.Attach:
						if (oldValue.Consolidate)
						{
						}
						else
						{
							newValue.Consolidate = true;
							if (this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue))
							{
							}
							else
							{
								continue;
							}
						}

						for (; this.LockState.Add; Thread.Sleep(1000))
						{
						}

						return;

					default:
						throw new NotSupportedException(string.Format("invalid enum value: {0}", mode));
				}
			}
		}

		/// <summary>
		/// Waits up to totalWaitTime for the Add flag to clear, re-reading the state back to back
		/// with no pause between reads. A trace line is written on the first pass, because
		/// nextLogTime starts a second in the past, and then at most every five minutes. A zero or
		/// negative totalWaitTime skips the loop and throws even when no add lock is held.
		/// </summary>
		internal void WaitForAddLockClear(
			TimeSpan totalWaitTime,
			CancellationToken token)
		{
			DateTime wakeUpTime = DateTime.UtcNow;
			DateTime nextLogTime = DateTime.UtcNow.AddSeconds(-1);
			var methodBase = MethodBase.GetCurrentMethod();

			{
				var reportedLockStatus = this.LockState;
				while (DateTime.UtcNow - wakeUpTime < totalWaitTime)
				{
					if (!reportedLockStatus.Add)
					{
						return;
					}

					token.ThrowIfCancellationRequested();
					if (DateTime.UtcNow > nextLogTime)
					{
						this.Logger.Trace(this, methodBase, "Waiting for add lock clear...");
						nextLogTime = DateTime.UtcNow.AddMinutes(5);
					}

					reportedLockStatus = this.LockState;
				}

				throw new Exception("could not wait for lock");
			}
		}

		/// <summary>
		/// Clears Consolidate through the exchange loop, leaving at once if it is already clear.
		/// With wait set, it then polls once a second until no add lock is held. Any mode other
		/// than Attach throws inside the loop.
		/// </summary>
		internal void ReleaseConsolidateLock(ReplicationOpenMode mode, bool wait)
		{
			ReplicationLockState oldValue, newValue;
			do
			{
				oldValue = this.LockState;
				newValue = oldValue;

				if (mode != ReplicationOpenMode.Attach)
				{
					throw new NotSupportedException(string.Format("invalid enum value: {0}", mode));
				}

				if (!oldValue.Consolidate)
				{
					break;
				}

				newValue.Consolidate = false;
			}
			while (!this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue));

			if (wait)
			{
				while (this.LockState.Add)
				{
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Clears only the Add or Attach flag. The owner and instance ids stay in the record, and
		/// AcquireLock relies on them for later ownership checks. Releasing a flag that is not set
		/// returns without writing, and Consolidate mode does nothing.
		/// </summary>
		internal void ReleaseLock(ReplicationOpenMode mode)
		{
			while (true)
			{
				var oldValue = this.LockState;
				var newValue = oldValue;

				switch (mode)
				{
					case ReplicationOpenMode.Consolidate:
						return;
					case ReplicationOpenMode.Add:
						if (!oldValue.Add)
						{
							return;
						}

						newValue.Add = false;
						if (this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue))
						{
							return;
						}

						break;
					case ReplicationOpenMode.Attach:
						if (!oldValue.Attach)
						{
							return;
						}

						newValue.Attach = false;
						if (this.KvpCompareExchangeInternal(LockKey, (string)newValue, (string)oldValue))
						{
							return;
						}

						break;
					default:
						throw new NotSupportedException(string.Format("invalid enum value: {0}", mode));
				}
			}
		}

		/// <summary>
		/// Sets Locked on every version whose timestamp falls in the inclusive range. Bounds that
		/// match no version are fine, and a start after the end locks nothing. Locked versions are
		/// never chosen by ChooseVersionToDelete and do not count toward ChainLength.
		/// </summary>
		internal void LockVersionsRange(DateTime startVersion, DateTime endVersion)
		{
			if (startVersion == default(DateTime))
			{
				throw new ArgumentNullException("startVersion");
			}

			if (endVersion == default(DateTime))
			{
				throw new ArgumentNullException("endVersion");
			}

			if (startVersion.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("startVersion");
			}

			if (endVersion.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("endVersion");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"LockVersionsRange",
				x =>
				{
					x.CommandText = "update `Versions` set `Locked` = 1 where `Timestamp` >= @A and `Timestamp` <= @B";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
				});
			command.Parameters[0].Value = startVersion.Ticks;
			command.Parameters[1].Value = endVersion.Ticks;

			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Inverse of LockVersionsRange over the same inclusive range.
		/// </summary>
		internal void UnlockVersionsRange(DateTime startVersion, DateTime endVersion)
		{
			if (startVersion == default(DateTime))
			{
				throw new ArgumentNullException("startVersion");
			}

			if (endVersion == default(DateTime))
			{
				throw new ArgumentNullException("endVersion");
			}

			if (startVersion.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("startVersion");
			}

			if (endVersion.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("endVersion");
			}

			SQLiteCommand command = this.GetOrCreateCachedCommand(
				"UnlockVersionsRange",
				x =>
				{
					x.CommandText = "update `Versions` set `Locked` = 0 where `Timestamp` >= @A and `Timestamp` <= @B";
					x.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
					x.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
				});
			command.Parameters[0].Value = startVersion.Ticks;
			command.Parameters[1].Value = endVersion.Ticks;

			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Opens an existing file through the private constructor, so the delta and VMware checks
		/// are skipped, and returns its ExtraDetails. The database is disposed before the method
		/// returns.
		/// </summary>
		internal static ReplicationExtraDetails GetExtraDetails(string path, ILogProvider logger)
		{
			using (var db = new ReplicationDatabase(path, logger))
			{
				db.Open(FileMode.Open);

				ReplicationExtraDetails extraDetails = db.ExtraDetails;
				return extraDetails == null || extraDetails == null ? throw new Exception("Details not initialised") : extraDetails;
			}
		}

		/// <summary>
		/// Per-file result of DeleteVersion. DeleteChain says the chain row was removed, and
		/// LastInChain that the deleted version was the chain's end. NextVersion is the following
		/// version in the table, or default(DateTime) when LastInChain is true.
		/// </summary>
		public class DeleteInstruction
		{
			public readonly string Name;
			public readonly ulong FileId;
			public readonly bool LastInChain;
			public readonly bool DeleteChain;
			public readonly DateTime Version;
			public readonly DateTime NextVersion;

			public DeleteInstruction(
				string name,
				ulong fileId,
				bool lastInChain,
				bool deleteChain,
				DateTime version,
				DateTime nextVersion)
			{
				this.Name = name;
				this.FileId = fileId;
				this.LastInChain = lastInChain;
				this.DeleteChain = deleteChain;
				this.Version = version;
				this.NextVersion = nextVersion;
			}
		}
	}
}
