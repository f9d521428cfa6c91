/*
 * Keeps an append-only binary file of records, each a category plus a payload, that lists which
 * mapping, lifetime, free-space, config and other files are tracked, and guards it with a
 * cross-process file lock. The first record is a version header holding the format version and a
 * revision; every appended record other than the header raises the revision, so the in-memory copy
 * of the records can be reused while the file's revision still matches. All access goes through a
 * Locker from LockAndOpen, which holds the lock and the stream until disposed. The lookup and
 * Track methods on TrackingFile open a short-lived Locker themselves. A caller holding a Locker
 * can append, allocate free-space ids or rewrite the file. A file still in format version 1 is
 * migrated on first open by rewriting it into a sibling file and swapping names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Stores.RecordBased;
using Lannoto.Providers.Deduplication.Utils;
using System.Reflection;
using System.Text;
using Lannoto.Base.Collections;
using Lannoto.Base.Streams;
using Lannoto.Common.Core.Collections;
using EntityIdentifier = Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.EntityIdentifier;
using VirtualMachineIdentifier = Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
	/// <summary>
	/// One instance per tracking file path; its cache fields are shared by every Locker it hands
	/// out, and the monitor on the instance serializes updates to them within the process.
	/// </summary>
	public class TrackingFile
	{
		/// <summary>
		/// Format version written into a newly created header and expected when opening; a header
		/// with version 1 triggers migration in LockAndOpen.
		/// </summary>
		internal const int TrackingFileFormatVersion = 2;

		public readonly string Path;
		public readonly IFileLockerPathProvider FileLockerPathProvider;
		public readonly TimeSpan DefaultLockTimeout;
		public readonly ILogProvider Logger;

		/// <summary>
		/// Writers serialize a record into memory before a single write to the file; the reset
		/// action seeks to the start and truncates, so each obtained writer begins empty.
		/// </summary>
		readonly Pool<BinaryWriter> memBinaryWriterPool;

		/// <summary>
		/// Records of the last loaded revision, header first, or null when not loaded or
		/// invalidated; ReadAll hands out this same list, and appends add to it in place.
		/// </summary>
		IList<Record> cachedRecords;
		/// <summary>
		/// Header record of the cached revision; appends mutate its payload's revision and rewrite
		/// it at offset 0, so it must stay the same object the cache was built with.
		/// </summary>
		Record cachedVersionInfo;

		public TrackingFile(string path, IFileLockerPathProvider fileLockerPathProvider, TimeSpan defaultLockTimeout,
			ILogProvider logger, Pool<BinaryWriter> memBinaryWriterPool = null)
		{
			Path = path;
			FileLockerPathProvider = fileLockerPathProvider;
			DefaultLockTimeout = defaultLockTimeout;
			Logger = logger;

			this.memBinaryWriterPool = memBinaryWriterPool ??
			                           new Pool<BinaryWriter>(
				                           () => new BinaryWriter(new MemoryStream(), Encoding.UTF8),
				                           writer =>
				                           {
					                           writer.Seek(0, SeekOrigin.Begin);
					                           ((MemoryStream) writer.BaseStream).SetLength(0);
				                           }, 0);
		}

		/// <summary>
		/// Read from the cached header, so it is only valid after a Locker has been opened at least
		/// once.
		/// </summary>
		public int Version
		{
			get { return ((VersionInfoPayload) cachedVersionInfo.Payload).Version; }
		}

		public int Revision
		{
			get { return ((VersionInfoPayload) cachedVersionInfo.Payload).Revision; }
			// Changes only the in-memory header; RewriteTrackingFile later writes it to disk.
			internal set { ((VersionInfoPayload) cachedVersionInfo.Payload).Revision = value; }
		}

		public static FileShare DeduceFileShare(FileAccess fileAccess)
		{
			// Readers share the file with other readers, while any write access demands exclusive
			// use.
			return (fileAccess == FileAccess.Read) ? FileShare.Read : FileShare.None;
		}

		public Locker LockAndOpen(
			FileMode fileMode, FileAccess fileAccess, TimeSpan? lockTimeout = null, bool autoDeleteLock = false)
		{
			// Monitor locks are re-entrant, so ReadAll and LockAndAppendRecord can call this while
			// already holding the lock. The lock covers only the construction of the Locker, not
			// its later use.
			lock (this)
			{
				// Allows one migration per call. If the file still reads as version 1 after
				// migrating, the second VersionFormatException is rethrown instead of looping
				// forever.
				var retryOnVersionMismatch = true;
				while (true)
				{
					Locker locker = null;
					try
					{
						locker = new Locker(
							this, fileMode, fileAccess, lockTimeout, autoDeleteLock, TrackingFileFormatVersion,
							ref cachedRecords, ref cachedVersionInfo);

						// The Locker constructor rethrows VersionFormatException unwrapped, which
						// lets the filter below see the version read from the header.
						return locker;
					}
					catch (VersionFormatException e) when (e.Version == 1)
					{
						// It's easier to migrate the entire file than individual, on-demand records
						// (unless we add a separate facility for loading records).
						// Since we know that the only difference is an ID change,
						// we may as well migrate the entire thing on first access.
						if (!retryOnVersionMismatch)
						{
							throw;
						}

						retryOnVersionMismatch = false;
						try
						{
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
								$"Migrating tracking file from version {e.Version} to {TrackingFileFormatVersion}");

							try
							{
								// Wait this one out: it's quick and we need a rewrite anyway;
								// so if it gets busy, we don't want to fail
								using (var updater = new Locker(this,
									FileMode.Open, FileAccess.ReadWrite, lockTimeout, autoDeleteLock, e.Version,
									ref cachedRecords, ref cachedVersionInfo))
								{
									// The updater is opened expecting version 1, so its
									// constructor loads the old header. Migrate then rewrites the
									// file, after which the loop retries with version 2.
									updater.Migrate();
								}

								Logger.Trace(this, MethodBase.GetCurrentMethod(), "Migrated");
							}
							catch (VersionFormatException e2) when (e2.Version == TrackingFileFormatVersion)
							{
								// someone else migrated while we were trying to get the lock - ok
								Logger.Trace(this, MethodBase.GetCurrentMethod(), "Another process did the migration");
							}
						}
						catch (Exception migrationException)
						{
							// Any failure during migration is logged and rethrown as is, ending
							// the retry loop.
							Logger.Trace(this, MethodBase.GetCurrentMethod(), "Migration failed", migrationException);
							throw;
						}
					}
				}
			}
		}

		public IList<Record> ReadAll(TimeSpan? lockTimeout = null)
		{
			lock (this)
			{
				// The file is only opened when nothing is cached. Once records are cached, they
				// are returned without checking the file's current revision until something clears
				// the cache.
				if (cachedRecords == null)
				{
					using (var locker = LockAndOpen(FileMode.Open, FileAccess.Read, lockTimeout))
					{
						// The Locker constructor may already have cleared the cache on a revision
						// change; UpdateAndReadAll then reloads and reassigns it, so the
						// assignment here repeats what that call stored.
						cachedRecords = UpdateAndReadAll(locker);
					}
				}

				return cachedRecords;
			}
		}

		IList<Record> UpdateAndReadAll(Locker locker)
		{
			lock (this)
			{
				return locker.UpdateAndReadAll(ref cachedRecords, ref cachedVersionInfo);
			}
		}

		Record UpdateAndFindRecord(Locker locker, Record key)
		{
			// A match is whatever Record.Equals accepts against the probe record. The list is
			// refreshed from the file first, unlike FindRecord.
			return UpdateAndReadAll(locker).FirstOrDefault(key.Equals);
		}

		Record FindRecord(Record key)
		{
			// Uses the cache when present, so several probes in a row read the file at most once.
			return ReadAll()
				.FirstOrDefault(key.Equals);
		}

		void AppendRecord(Locker locker, Record rec)
		{
			lock (this)
			{
				// Passes the shared cache fields under the monitor, so the cached list and the
				// header's revision change together.
				locker.AppendRecord(cachedRecords, cachedVersionInfo, rec);
			}
		}

		void AppendRecords(Locker locker, IList<Record> records)
		{
			lock (this)
			{
				locker.AppendRecords(cachedRecords, cachedVersionInfo, records);
			}
		}

		void LockAndAppendRecord(Record newRecord, TimeSpan? lockTimeout = null, bool checkUnique = false)
		{
			try
			{
				lock (this)
				{
					// FileMode.Open means the file must already exist; creating it needs
					// LockAndOpen with CreateNew or OpenOrCreate.
					using (var locker = LockAndOpen(FileMode.Open, FileAccess.ReadWrite, lockTimeout))
					{
						// The uniqueness check reloads under the same lock that the append uses,
						// so no other writer can add the same record in between.
						if (checkUnique && UpdateAndFindRecord(locker, newRecord) != null)
						{
							throw new InvalidOperationException("Record already exists: " + newRecord);
						}

						AppendRecord(locker, newRecord);
					}
				}
			}
			catch (Exception ex)
			{
				// Every failure, including the duplicate check, reaches the caller as
				// FailedToTrackFile.
				throw new DedupException(DedupException.Codes.FailedToTrackFile, ex);
			}
		}

		/// <summary>
		/// Remember to filter by CBTracking.TrackingServerIdForFiles
		/// </summary>
		public DateTime GetLatestMilestoneVersion(string customerId, string clusterId, string vmId, DateTime version)
		{
			if (version.Kind != DateTimeKind.Utc)
				throw new ArgumentException("Expected UTC", nameof(version));
			// Picks the newest MappingDb or PartialMappingDb timestamp at or before version, for
			// example 02:00 among 01:00, 02:00 and 03:00 when version is 02:30. Max throws if
			// nothing matches.
			return ReadAll().Where(rec =>
					rec.Category == Categories.MappingDb ||
					rec.Category == Categories.PartialMappingDb)
				.Select(rec => (VmIdTimestampPayload) rec.Payload)
				.Where(payload =>
					payload.Timestamp <= version &&
					string.Equals(payload.CustomerId, customerId, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(payload.ClusterId, clusterId, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(payload.VmId, vmId, StringComparison.OrdinalIgnoreCase))
				.Max(payload => payload.Timestamp);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		public Record FindTrackedFreeSpaceDb(int id)
		{
			// Builds a probe record with the same category and id; FindRecord compares it with
			// Record.Equals.
			var findFullFile = new Record(Categories.FreeSpaceDb, new IdPayload(id));
			return FindRecord(findFullFile);
		}

		public IEnumerable<int> GetAllFreeSpaceIDs()
		{
			lock (this)
				return ReadAll().Where(x => x.Category == Categories.FreeSpaceDb).Select(x => ((IdPayload) x.Payload).Id).ToList();
		}

		public void TrackNewLifetimeDb(string customerId, string clusterId, string vmId, TimeSpan? lockTimeout = null)
		{
			// Fails with DedupException if the file cannot be opened for writing; no duplicate
			// check is made.
			LockAndAppendRecord(new Record(Categories.LifetimeDb,
				new VmIdPayload(customerId, clusterId, vmId)), lockTimeout);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		/// <status>needed</status>
		public Record FindTrackedLifetimeDb(string customerId, string clusterId, string vmId)
		{
			var findFullFile = new Record(Categories.LifetimeDb, new VmIdPayload(customerId, clusterId, vmId));
			return FindRecord(findFullFile);
		}

		/// <param name="allRecords">all records e.g., from <see cref="ReadAll(System.TimeSpan?)"/></param>
		/// <returns><see cref="Lannoto.Common.Core.Constants.MinValueUtc"/> if no such file is tracked</returns>
		/// <status>needed</status>
		public static DateTime GetFirstUsedVmVersion(IEnumerable<Record> allRecords, string customerId, string clusterId,
			string vmId)
		{
			// Unlike GetLatestMilestoneVersion, no match yields Lannoto.Common.Core.Constants.MinValueUtc through
			// DefaultIfEmpty instead of throwing.
			return allRecords
				.Where(r =>
					r.Category == Categories.MappingDb ||
					r.Category == Categories.PartialMappingDb)
				.Select(rec => (VmIdTimestampPayload) rec.Payload)
				.Where(payload =>
					string.Equals(payload.CustomerId, customerId, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(payload.ClusterId, clusterId, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(payload.VmId, vmId, StringComparison.OrdinalIgnoreCase))
				.Select(r => r.Timestamp)
				.DefaultIfEmpty(Lannoto.Common.Core.Constants.MinValueUtc)
				.Min();
		}

		/// <status>needed</status>
		public void TrackNewMappingDb(string customerId, string clusterId, string vmId, DateTime timestamp,
			TimeSpan? lockTimeout = null)
		{
			LockAndAppendRecord(new Record(Categories.MappingDb,
				new VmIdTimestampPayload(customerId, clusterId, vmId, timestamp)), lockTimeout);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		/// <status>needed</status>
		public Record FindTrackedMappingDb(string customerId, string clusterId, string vmId, DateTime timestamp)
		{
			var findFullFile = new Record(Categories.MappingDb,
				new VmIdTimestampPayload(customerId, clusterId, vmId, timestamp));
			return FindRecord(findFullFile);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		/// <status>needed</status>
		public Record FindTrackedPartialMappingDb(string customerId, string clusterId, string vmId, DateTime timestamp)
		{
			var findFullFile = new Record(Categories.PartialMappingDb,
				new VmIdTimestampPayload(customerId, clusterId, vmId, timestamp));
			return FindRecord(findFullFile);
		}

		/// <returns><c>null</c> if no such full or partial file is tracked</returns>
		public Record FindTrackedMappingDbOrPartialMappingDb(string customerId, string clusterId, string vmId,
			DateTime version)
		{
			// Tries a full mapping DB first and falls back to a partial one at the same exact
			// timestamp.
			return FindTrackedMappingDb(customerId, clusterId, vmId, version) ??
			       FindTrackedPartialMappingDb(customerId, clusterId, vmId, version);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		public Record FindTrackedMappingDbOrSimilar(string customerId, string clusterId, string vmId, DateTime version)
		{
			// Returns the first hit in the order full mapping, interim, partial mapping, partial
			// interim; all four probes require the exact timestamp.
			return FindTrackedMappingDb(customerId, clusterId, vmId, version) ??
			       FindTrackedInterimDb(customerId, clusterId, vmId, version) ??
			       FindTrackedPartialMappingDb(customerId, clusterId, vmId, version) ??
			       FindTrackedPartialInterimDb(customerId, clusterId, vmId, version);
		}

		public void TrackNewInterimDb(string customerId, string clusterId, string vmId, DateTime timestamp,
			TimeSpan? lockTimeout = null)
		{
			LockAndAppendRecord(new Record(Categories.InterimMappingDb,
				new VmIdTimestampPayload(customerId, clusterId, vmId, timestamp)), lockTimeout);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		public Record FindTrackedInterimDb(string customerId, string clusterId, string vmId, DateTime timestamp)
		{
			var findFullFile = new Record(Categories.InterimMappingDb,
				new VmIdTimestampPayload(customerId, clusterId, vmId, timestamp));
			return FindRecord(findFullFile);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		public Record FindTrackedPartialInterimDb(string customerId, string clusterId, string vmId, DateTime timestamp)
		{
			var findFullFile = new Record(Categories.PartialInterimMappingDb,
				new VmIdTimestampPayload(customerId, clusterId, vmId, timestamp));
			return FindRecord(findFullFile);
		}

		public void TrackNewVmConfig(string customerId, string clusterId, string vmId, string cfgId, DateTime timestamp,
			TimeSpan? lockTimeout = null)
		{
			LockAndAppendRecord(new Record(Categories.VmConfig,
				new CfgIdPayload(customerId, clusterId, vmId, cfgId, timestamp)), lockTimeout);
		}

		/// <returns><c>null</c> if no such file is tracked</returns>
		public Record FindTrackedVmConfig(string customerId, string clusterId, string vmId, string cfgId,
			DateTime timestamp)
		{
			var findFullFile = new Record(Categories.VmConfig,
				new CfgIdPayload(customerId, clusterId, vmId, cfgId, timestamp));
			return FindRecord(findFullFile);
		}

		// Entity-keyed forms of the calls above. The tracking file records VMs by customer,
		// cluster and VM id, and an entity's folder is its VM folder (RealmPathProvider
		// GetEntityFolder), so a VM entity maps onto those ids; no other entity type is tracked here.
		private static VirtualMachineIdentifier TrackedVm(EntityIdentifier entity)
		{
			if (entity is VirtualMachineIdentifier vm)
			{
				return vm;
			}
			// Null and every identifier other than a VM are rejected, so all entity-keyed
			// overloads below throw NotSupportedException for them.
			throw new NotSupportedException("Entity type: " + (entity == null ? "null" : entity.GetType().Name));
		}

		public DateTime GetLatestMilestoneVersion(EntityIdentifier entity, DateTime version)
		{
			var vm = TrackedVm(entity);
			return GetLatestMilestoneVersion(vm.CustomerId, vm.ClusterId, vm.VmId, version);
		}

		public void TrackNewLifetimeDb(EntityIdentifier entity, TimeSpan? lockTimeout = null)
		{
			var vm = TrackedVm(entity);
			TrackNewLifetimeDb(vm.CustomerId, vm.ClusterId, vm.VmId, lockTimeout);
		}

		public Record FindTrackedLifetimeDb(EntityIdentifier entity)
		{
			var vm = TrackedVm(entity);
			return FindTrackedLifetimeDb(vm.CustomerId, vm.ClusterId, vm.VmId);
		}

		public void TrackNewMappingDb(EntityIdentifier entity, DateTime timestamp, TimeSpan? lockTimeout = null)
		{
			var vm = TrackedVm(entity);
			TrackNewMappingDb(vm.CustomerId, vm.ClusterId, vm.VmId, timestamp, lockTimeout);
		}

		public Record FindTrackedMappingDb(EntityIdentifier entity, DateTime timestamp)
		{
			var vm = TrackedVm(entity);
			return FindTrackedMappingDb(vm.CustomerId, vm.ClusterId, vm.VmId, timestamp);
		}

		public Record FindTrackedPartialMappingDb(EntityIdentifier entity, DateTime timestamp)
		{
			var vm = TrackedVm(entity);
			return FindTrackedPartialMappingDb(vm.CustomerId, vm.ClusterId, vm.VmId, timestamp);
		}

		public Record FindTrackedMappingDbOrPartialMappingDb(EntityIdentifier entity, DateTime version)
		{
			var vm = TrackedVm(entity);
			return FindTrackedMappingDbOrPartialMappingDb(vm.CustomerId, vm.ClusterId, vm.VmId, version);
		}

		public Record FindTrackedMappingDbOrSimilar(EntityIdentifier entity, DateTime version)
		{
			var vm = TrackedVm(entity);
			return FindTrackedMappingDbOrSimilar(vm.CustomerId, vm.ClusterId, vm.VmId, version);
		}

		public void TrackNewInterimDb(EntityIdentifier entity, DateTime timestamp, TimeSpan? lockTimeout = null)
		{
			var vm = TrackedVm(entity);
			TrackNewInterimDb(vm.CustomerId, vm.ClusterId, vm.VmId, timestamp, lockTimeout);
		}

		public Record FindTrackedInterimDb(EntityIdentifier entity, DateTime timestamp)
		{
			var vm = TrackedVm(entity);
			return FindTrackedInterimDb(vm.CustomerId, vm.ClusterId, vm.VmId, timestamp);
		}

		public Record FindTrackedPartialInterimDb(EntityIdentifier entity, DateTime timestamp)
		{
			var vm = TrackedVm(entity);
			return FindTrackedPartialInterimDb(vm.CustomerId, vm.ClusterId, vm.VmId, timestamp);
		}

		public void TrackNewVmConfig(EntityIdentifier entity, string cfgId, DateTime timestamp, TimeSpan? lockTimeout = null)
		{
			var vm = TrackedVm(entity);
			TrackNewVmConfig(vm.CustomerId, vm.ClusterId, vm.VmId, cfgId, timestamp, lockTimeout);
		}

		public Record FindTrackedVmConfig(EntityIdentifier entity, string cfgId, DateTime timestamp)
		{
			var vm = TrackedVm(entity);
			return FindTrackedVmConfig(vm.CustomerId, vm.ClusterId, vm.VmId, cfgId, timestamp);
		}

		/// <summary>
		/// The config ids of the configuration files tracked for the entity's version.
		/// </summary>
		public IEnumerable<string> GetAllConfigIds(EntityIdentifier entity, DateTime version)
		{
			var vm = TrackedVm(entity);
			// Matches the timestamp exactly, unlike the at-or-before rule of
			// GetLatestMilestoneVersion. ReadAll runs now, while the filtering runs when the
			// result is enumerated.
			return ReadAll()
				.Where(rec => rec.Category == Categories.VmConfig)
				.Select(rec => (CfgIdPayload) rec.Payload)
				.Where(payload =>
					payload.Timestamp == version &&
					string.Equals(payload.CustomerId, vm.CustomerId, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(payload.ClusterId, vm.ClusterId, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(payload.VmId, vm.VmId, StringComparison.OrdinalIgnoreCase))
				.Select(payload => payload.CfgId);
		}

		/// <summary>
		/// Tracks the realm's block size parameters file.
		/// </summary>
		public void TrackBlockSizes(TimeSpan? lockTimeout = null)
		{
			// Appended with no uniqueness check, so repeated calls add repeated records.
			LockAndAppendRecord(new Record(Categories.BlockSizes, new EmptyPayload()), lockTimeout);
		}

		public Record FindTrackedBlackListDb()
		{
			var findBlackListFile = new Record(Categories.BlackBlockListDb, new EmptyPayload());
			return FindRecord(findBlackListFile);
		}

		/// <summary>
		/// Holds the file lock, the open stream and a reader for one session. Disposing it closes
		/// the stream and then releases the lock.
		/// </summary>
		public class Locker : ILocked, IDisposable
		{
			public readonly ILogProvider Logger;

			Stream stream;
			BinaryReader reader;
			FileLocker fileLocker;

			public TrackingFile TrackingFile { get; private set; }

			readonly FileMode fileMode;
			internal readonly FileAccess FileAccess;

			internal Locker()
			{
			}

			/// <summary>
			/// The ref parameters are the owning TrackingFile's cache fields, so the constructor
			/// can initialise, invalidate or adopt them from what it reads in the header.
			/// </summary>
			internal Locker(TrackingFile trackingFile, FileMode fileMode, FileAccess fileAccess,
				TimeSpan? lockTimeout, bool autodeleteLock, int version,
				ref IList<Record> cachedRecords, ref Record cachedVersionInfo)
			{
				this.fileMode = fileMode;
				FileAccess = fileAccess;

				try
				{
					// reader and fileLocker need defusing

					// open the file
					Logger = trackingFile.Logger;
					TrackingFile = trackingFile;

					// The lock is taken before the stream is opened, so the share mode below only
					// has to resolve contention that is left over.
					fileLocker = new FileLocker(TrackingFile.Path, false, trackingFile.FileLockerPathProvider, Logger);
					fileLocker.Lock(fileAccess, DeduceFileShare(fileAccess), lockTimeout ?? trackingFile.DefaultLockTimeout);
					fileLocker.AutoDelete = autodeleteLock;

					// Only these modes may create a missing file, so only they create its
					// directory first.
					if (fileMode == FileMode.CreateNew || fileMode == FileMode.OpenOrCreate)
					{
						// ensure the directories exist
						if (!FileOp.Exists(TrackingFile.Path))
						{
							Logger.Trace(this, MethodBase.GetCurrentMethod(), "Creating new tracking file: " + TrackingFile.Path);
							FolderOp.Create(Paths.GetDirectoryName(TrackingFile.Path));
						}
					}

					OpenTrackingFileStream();

					reader = new BinaryReader(stream, Encoding.UTF8);

					// An empty file opened for writing gets a fresh header. A read-only open of an
					// empty file goes on to the header read below instead.
					if (fileAccess != FileAccess.Read && stream.Length == 0)
					{
						// empty file
						if (cachedVersionInfo != null)
						{
							// A cached header would mean the file was emptied behind the cache;
							// continuing would write a header whose revision does not match the
							// cached records.
							throw new InvalidOperationException("Empty tracking file with cached version info");
						}

						cachedVersionInfo = new Record(Categories.VersionInfo,
							new VersionInfoPayload(version));
						cachedRecords = new List<Record>();
						
						// The header is the record being appended, so AppendRecord writes it once
						// and leaves the revision unchanged.
						AppendRecord(cachedRecords, cachedVersionInfo, cachedVersionInfo);
					}
					else
					{
						// go to top to read version info
						stream.Seek(0, SeekOrigin.Begin);
						var versionInfo = Record.ReadFrom(reader, version, TrackingFile.Path);
						if (versionInfo == null)
						{
							throw new FormatException("Missing version record");
						}

						if (versionInfo.Category != Categories.VersionInfo ||
						    ((VersionInfoPayload) versionInfo.Payload).Version != version)
						{
							// Raised both for a wrong first record and for a different format
							// version; LockAndOpen migrates only when the version is 1.
							throw new VersionFormatException(((VersionInfoPayload) versionInfo.Payload).Version);
						}

						if (cachedVersionInfo != null &&
						    ((VersionInfoPayload) versionInfo.Payload).Revision !=
						    ((VersionInfoPayload) cachedVersionInfo.Payload).Revision)
						{
							// someone wrote in the meantime: invalidate the cache
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
								$"Clearing cache (revision {((VersionInfoPayload) cachedVersionInfo.Payload).Revision})");

							// Another writer changed the file; dropping the records forces
							// UpdateAndReadAll to reload them, and the file's header becomes the
							// cached one.
							cachedRecords = null;
							cachedVersionInfo = versionInfo;
						}
						else if (cachedVersionInfo == null)
						{
							// When the revision matches, the existing cached header is kept,
							// because appends update that object.
							cachedVersionInfo = versionInfo;
						}

						Logger.Trace(this, MethodBase.GetCurrentMethod(),
							$"Opened at revision {((VersionInfoPayload) cachedVersionInfo.Payload).Revision}");
					}
				}
				catch (VersionFormatException)
				{
					((IDisposable) this).Dispose();
					// Disposal releases whatever lock or stream was already acquired before the
					// exception leaves the constructor.
					throw;
				}
				catch (Exception e)
				{
					((IDisposable) this).Dispose();
					// Every other failure is wrapped with the path, so callers only see
					// VersionFormatException unwrapped.
					throw new DedupException(DedupException.Codes.FailedToOpenTrackingFile, e, trackingFile.Path);
				}
			}

			void OpenTrackingFileStream()
			{
				// Bounds how long a sharing violation or missing file keeps being retried.
				var deadline = new Deadline(Lannoto.Contracts.Data.DataTransfer.Constants.DedupTrackingFileReleaseTimeout);

				do
				{
					try
					{
						stream = new CompatibleFileStream(TrackingFile.Path, fileMode,
							FileAccess, DeduceFileShare(FileAccess), FileOp.FileAttrib.Normal);
					}
					catch (Exception ex)
					{
						var winErr = OperationHelpers.FindWinError(ex, 32, 2);
							// ERROR_SHARING_VIOLATION (used by OpenRead), ERROR_FILE_NOT_FOUND (used by DeleteFile)
						if (winErr == null || deadline.Expired)
						{
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
								"Failed to open tracking file and giving up: " + ex.Message);
							throw;
						}
						else
						{
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
								"Tracking file is in use, waiting to retry: " + winErr.Message);
							// Sleeps at most the retry interval, and less if the deadline comes
							// sooner, before the loop tries to open the file again.
							deadline.SleepAtMost(Lannoto.Contracts.Data.DataTransfer.Constants.DedupTrackingFileReleaseRetryInterval);
							Logger.Trace(this, MethodBase.GetCurrentMethod(), "Retrying...");
						}
					}
				} while (stream == null);
			}

			void CloseStream()
			{
				// Flushes before the reader is closed, since closing the reader also closes the
				// stream underneath.
				stream?.Flush();

				if (reader != null)
				{
					try
					{
						reader.Close();
					}
					catch (Exception ex)
					{
						// reader most likely closes underlying stream as well - which needs to be closed anyway
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to close reader: " + ex);
					}
					finally
					{
						reader = null;
					}
				}

				if (stream != null)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Closing stream");
					stream.Close();
					stream = null;
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Closed stream");
				}
			}

			public void Unlock()
			{

				// The stream is closed before the lock is released, so a process that gets the
				// lock next does not hit this handle's exclusive share mode.
				CloseStream();

				if (fileLocker != null)
				{
					fileLocker.Unlock();
					fileLocker = null;
				}

				if (TrackingFile != null)
				{
					// Detaches the locker; member calls that go through TrackingFile afterwards
					// have no owner to use.
					TrackingFile = null;
				}
			}

			void IDisposable.Dispose()
			{
				try
				{
					Unlock();
				}
				catch (Exception ex)
				{
					// Errors while closing are logged and swallowed, so a using block never
					// replaces an earlier exception with one from cleanup.
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to close", ex);
				}
			}

			internal IList<Record> UpdateAndReadAll(ref IList<Record> cachedRecords, ref Record cachedVersionInfo)
			{
				// Uses the cached header's format version to parse, and its revision to decide if
				// the cache still holds.
				var version = (VersionInfoPayload) cachedVersionInfo.Payload;

				// go to top to read version info
				stream.Seek(0, SeekOrigin.Begin);

				var fileVersionInfo = Record.ReadFrom(reader, version.Version, TrackingFile.Path);
				if (fileVersionInfo == null || fileVersionInfo.Category != Categories.VersionInfo)
				{
					throw new FormatException("Corrupted file");
				}

				// Same revision means no other writer appended since the cache was built, so the
				// file is not re-read.
				if (cachedRecords != null &&
				    ((VersionInfoPayload) fileVersionInfo.Payload).Revision == version.Revision)
				{
					// cached records still apply
					Logger.Trace(this, MethodBase.GetCurrentMethod(),
						$"Re-using {cachedRecords.Count} cached records of revision {((VersionInfoPayload) fileVersionInfo.Payload).Revision}");

					return cachedRecords;
				}

				// read all records (starting with version info)
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
					$"Loading records of revision {((VersionInfoPayload) fileVersionInfo.Payload).Revision}");
				var fileCachedVersionInfo = fileVersionInfo;
				var fileCachedRecords = new List<Record>();

				// Collects records, header first, until ReadFrom returns null at the end of the
				// stream; the list therefore always begins with the header.
				while (fileVersionInfo != null)
				{
					fileCachedRecords.Add(fileVersionInfo);

					var startPos = reader.BaseStream.Position;
					try
					{
						fileVersionInfo = Record.ReadFrom(reader, version.Version, TrackingFile.Path);
					}
					catch (Exception ex)
					{
						Logger.Trace(this, MethodBase.GetCurrentMethod(),
							"Failed reading record at offset " + startPos, ex);
						// The offset logged before rethrowing shows where in the file the
						// unreadable record starts.
						throw;
					}
				}

				Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Loaded {fileCachedRecords.Count} records");

				// The freshly read header replaces the cached one, so later appends raise the
				// revision on the object that matches the file.
				cachedVersionInfo = fileCachedVersionInfo;
				cachedRecords = fileCachedRecords;
				return fileCachedRecords;
			}

			void WriteRecordAtCurrentStreamPosition(Record rec, bool flushStream = true)
			{
				var writer = TrackingFile.memBinaryWriterPool.ObtainItem();
				var memStream = (MemoryStream) writer.BaseStream;
				rec.WriteTo(writer);
				var buffer = memStream.GetBuffer();
				// GetBuffer returns the whole internal buffer, which can be longer than the data,
				// so only Length bytes are written.
				stream.Write(buffer, 0, (int) memStream.Length);
				if (flushStream)
					stream.Flush();
				TrackingFile.memBinaryWriterPool.ReleaseItem(writer);
			}

			internal void AppendRecord(IList<Record> cachedRecords, Record cachedVersionInfo, Record rec)
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Appending " + rec.Summary);
				// position at end (will be updated later anyway if a revision change is needed)
				stream.Seek(0, SeekOrigin.End);

				// write out new record....
				WriteRecordAtCurrentStreamPosition(rec);

				// update cache
				cachedRecords?.Add(rec);

				// Appending the header itself, as when a new file is created, must not raise the
				// revision. Every other record raises it by one and overwrites the header in place
				// at offset 0, which relies on the header keeping the same serialized length.
				if (rec != cachedVersionInfo)
				{
					// go to top to update version info
					stream.Seek(0, SeekOrigin.Begin);
					var version = (VersionInfoPayload) cachedVersionInfo.Payload;
					version.Revision = version.Revision + 1;
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating revision to " + version.Revision);
					WriteRecordAtCurrentStreamPosition(cachedVersionInfo);
				}
			}

			internal void AppendRecords(IList<Record> cachedRecords, Record cachedVersionInfo, IList<Record> records)
			{
				// Nothing is written and the revision stays unchanged for a null or empty list.
				if (records == null || !records.Any())
					return;

				bool changedRevision = false;
				var version = (VersionInfoPayload) cachedVersionInfo.Payload;
				var log = new StringBuilder();
				log.Append("Appending ").Append(records.Count).Append(" records to revision ").Append(version.Revision);
				try
				{
					foreach (var rec in records)
					{
						// Splits the trace into chunks of roughly 10000 characters so a large
						// batch does not produce one huge log line.
						if (log.Length  > 10000)
						{
							log.AppendLine();
							log.Append("\t<continued>");
							Logger.Trace(this, MethodBase.GetCurrentMethod(), log.ToString());
							log.Clear();
							log.Append("Appending");
						}

						log.AppendLine();
						log.Append('\t')
							.Append(rec.Summary);

						// position at end (will be updated later anyway if a revision change is needed)
						stream.Seek(0, SeekOrigin.End);
						// write out new record....
						WriteRecordAtCurrentStreamPosition(rec, false);

						// update cache
						cachedRecords?.Add(rec);

						if (rec != cachedVersionInfo)
						{
							// The revision rises once per record, for example from 5 to 8 for
							// three records, but the header is only rewritten once after the loop.
							version.Revision++;
							changedRevision = true;
						}
					}
				}
				finally
				{
					// Logs the list of records even when a write fails partway through.
					Logger.Trace(this, MethodBase.GetCurrentMethod(), log.ToString());
				}

				if (changedRevision)
				{
					// go to top to update version info
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting revision to " + version.Revision);
					stream.Seek(0, SeekOrigin.Begin);
					WriteRecordAtCurrentStreamPosition(cachedVersionInfo, false);
				}

				// Records and header are written without flushing and flushed together here, once
				// for the whole batch.
				stream.Flush();
			}

			public void AppendRecord(Record rec)
			{
				// Routes through the owner so the append happens under its monitor with the shared
				// cache fields.
				TrackingFile.AppendRecord(this, rec);
			}

			public void AppendRecords(IList<Record> records)
			{
				TrackingFile.AppendRecords(this, records);
			}

			/// <param name="fileId">ID of the next file (incremented if a record was created)</param>
			/// <exception cref="InvalidOperationException">if the last ID before exceeding <c>maxFileId</c> was already taken</exception>
			public Record CreateNewFreeSpaceDbRecord(ref int fileId, int maxFileId)
			{
				try
				{
					var startId = fileId;

					// Reloads the records before choosing an id. Only ids at or above the start
					// are kept, since lower ones cannot block the search.
					var takenIds = UpdateAndReadAll()
						.Where(rec => rec.Category == Categories.FreeSpaceDb)
						.Select(rec => ((IdPayload) rec.Payload).Id)
						.Where(id => id >= startId)
						.ToArray();

					// Steps past taken ids; for example, start 3 with 3, 4 and 6 taken gives 5.
					// The ref parameter is updated even if the limit is then hit.
					while (fileId < maxFileId && takenIds.Contains(fileId))
					{
						fileId++;
					}

					if (fileId >= maxFileId)
					{
						// With start 3, limit 5 and ids 3 and 4 taken, the search stops at 5,
						// which equals the limit, so no record is created.
						throw new InvalidOperationException(
							$"FreeSpaceDB limit reached (start {startId}, limit {maxFileId}");
					}

					// The record is only built, not written; the caller appends it through this
					// locker to claim the id.
					return new Record(Categories.FreeSpaceDb, new IdPayload(fileId));
				}
				catch (Exception ex)
				{
					throw new DedupException(DedupException.Codes.FailedToTrackFile, ex);
				}
			}

			public void TrackNewBlackListDb()
			{
				// Appends through this locker, so the caller must already hold it open for
				// writing.
				AppendRecord(new Record(Categories.BlackBlockListDb, new EmptyPayload()));
			}

			/// <returns><see cref="Lannoto.Common.Core.Constants.MinValueUtc"/> if no such file is tracked</returns>
			public DateTime GetFirstUsedVmVersion(string customerId, string clusterId, string vmId)
			{
				// Refreshes the records through this locker first, so the answer reflects the file
				// as of this lock.
				return TrackingFile.GetFirstUsedVmVersion(UpdateAndReadAll(), customerId, clusterId, vmId);
			}

			public IList<Record> UpdateAndReadAll()
			{
				return TrackingFile.UpdateAndReadAll(this);
			}

			public void RewriteTrackingFile(IList<Record> records)
			{
				// A valid file always starts with a header, so at least that record is required.
				if (records == null || records.Count < 1)
				{
					throw new ArgumentException("At least 1 record expected");
				}

				var firstRecord = records.First();
				if (firstRecord.Category != Categories.VersionInfo)
				{
					throw new ArgumentException("First record expected to be VersionInfo");
				}

				// Guards against rewriting from records whose header differs from the one this
				// locker opened, as compared by Record.Equals.
				if (!firstRecord.Equals(TrackingFile.cachedVersionInfo))
				{
					throw new ArgumentException(string.Format(
						"VersionInfo mismatch: {0} != {1}", firstRecord, TrackingFile.cachedVersionInfo));
				}

				// The new content is built in a sibling file and swapped in by renaming, so the
				// live file is never half written.
				var tmpTrackingFileName = TrackingFile.Path + ".new";
				var newTrackingFile = new TrackingFile(
					tmpTrackingFileName, TrackingFile.FileLockerPathProvider, TrackingFile.DefaultLockTimeout,
					TrackingFile.Logger);
				// FileMode.Create truncates any leftover temp file, so the Locker writes a fresh
				// header in the current format version; the lock on the temp file is deleted when
				// it is disposed.
				using (var tmpLocker = newTrackingFile.LockAndOpen(
					FileMode.Create, FileAccess.ReadWrite, lockTimeout: TimeSpan.FromSeconds(1), autoDeleteLock: true))
				{
					// The header is skipped because the new file already has its own header.
					tmpLocker.AppendRecords(records.Skip(1).ToArray());
					// Takes the higher of the two revisions plus one so the result differs from
					// what any reader cached, for example 41 from an old revision of 40 and a new
					// one of 12. Only the in-memory header changes here; it is written after the
					// swap.
					var newRevision = Math.Max(TrackingFile.Revision, newTrackingFile.Revision);
					newRevision++;
					newTrackingFile.Revision = newRevision;
				}

				// The old file has to be closed before it can be renamed; the file locker is not
				// released, so the lock stays held across the swap.
				CloseStream();

				var renamedTrackingFileName = TrackingFile.Path + ".old";
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
					$"Renaming '{TrackingFile.Path}' to '{renamedTrackingFileName}'");
				// Keeps the previous content as a backup, overwriting any earlier backup.
				FileOp.SafeMove(TrackingFile.Path, renamedTrackingFileName, overwrite: true);

				Logger.Trace(this, MethodBase.GetCurrentMethod(),
					$"Renaming '{tmpTrackingFileName}' to '{TrackingFile.Path}'");
				FileOp.SafeMove(tmpTrackingFileName, TrackingFile.Path, overwrite: false);

				// restore stream
				stream = new CompatibleFileStream(TrackingFile.Path, FileMode.Open, FileAccess,
					DeduceFileShare(FileAccess), FileOp.FileAttrib.Normal);
				// Reopens the swapped-in file with this locker's access and share mode so the
				// locker stays usable after the rewrite.
				reader = new BinaryReader(stream, Encoding.UTF8);

				TrackingFile.cachedRecords = newTrackingFile.cachedRecords;
				// Adopts the new file's cache, whose header object carries the raised revision, so
				// it is written below and later appends update it.
				TrackingFile.cachedVersionInfo = newTrackingFile.cachedVersionInfo;

				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating revision to " + TrackingFile.Revision);
				stream.Seek(0, SeekOrigin.Begin);
				// Persists the raised revision into the new file's header at offset 0.
				WriteRecordAtCurrentStreamPosition(TrackingFile.cachedVersionInfo);
			}

			public void Migrate()
			{
				// Only format version 1 can be migrated; Version reads the header that the version
				// 1 open cached.
				if (TrackingFile.Version != 1)
				{
					throw new NotSupportedException();
				}

				var records = UpdateAndReadAll();
				((VersionInfoPayload) records.First().Payload).Version = TrackingFileFormatVersion;

				// The header in the loaded list is the cached one, so the equality check in
				// RewriteTrackingFile is passed; the rewrite then writes the records in format
				// version 2.
				RewriteTrackingFile(records);
			}
		}

		/// <summary>
		/// Carries the format version read from the header so LockAndOpen can choose to migrate or
		/// rethrow.
		/// </summary>
		public class VersionFormatException : FormatException
		{
			public readonly int Version;

			public VersionFormatException(int version) : base("File format version not supported")
			{
				Version = version;
			}
		}
	}
}
