/*
 * Tracks named locks for each backup location and records of deleted block checksums for each
 * realm, and checks job credentials for the consistent S3 dedup service. ConsistentManager is a
 * process-wide instance that creates location managers and realm managers on demand. It keeps each
 * kind in its own dictionary under its own mutex. When it is built, it registers a realm manager
 * for every realm database already on disk, and a periodic timer then drops realm managers whose
 * database holds no records. Each ConsistentLocationManager hands out lock holders by string key
 * and runs its own timer that removes idle locks. Each ConsistentRealmManager opens a
 * SQLite-backed ConsistentRealmDatabase for every call, requires deleting-blocks mode before
 * blocks are added, and reschedules a one-shot timer that removes old records.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Store.Services.Contracts;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Databases;
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;


namespace Lannoto.Services.Dedup.S3
{
	public class ConsistentServiceUserNamePasswordValidator : UserNamePasswordValidator
	{
		public ConsistentServiceUserNamePasswordValidator(IJobAuthenticator authenticator, ILogProvider logProvider)
		{
			this.authenticator = authenticator;
			this.logProvider = logProvider;
		}

		/// <summary>
		/// The user name is handled as a job id and written to the trace, and the password is not.
		/// Returning normally accepts the pair. A false result from AuthenticateJob throws
		/// UnauthorizedAccessException instead.
		/// </summary>
		public override void Validate(string userName, string password)
		{
			logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Validating Job Id " + userName);
			if (!authenticator.AuthenticateJob(userName, password))
			{
				throw new UnauthorizedAccessException();
			}
		}

		private readonly IJobAuthenticator authenticator;
		private readonly ILogProvider logProvider;
	}

	/// <summary>
	/// Holds one LockData per ordinal string key for a single backup location. Entries are created
	/// on first request and removed by key, by prefix, or by the purge timer. locationLocksMutex
	/// guards only the dictionary, and each LockData governs its own holders.
	/// </summary>
	internal class ConsistentLocationManager
	{
		/// <summary>
		/// Upper bound of the random extra delay before the first purge, which spreads the first
		/// purges of managers created together over up to 20 seconds.
		/// </summary>
		public readonly static TimeSpan InitialPurgeJitter = TimeSpan.FromSeconds(20);

		public readonly string BackupLocationId;
		readonly object locationLocksMutex = new object();
		private readonly ILogProvider logger;
		readonly Dictionary<string, LockData> locationLocks = new Dictionary<string, LockData>(StringComparer.Ordinal);

		readonly DedupServiceOverrides dedupServiceOverrides;
		Timer purgeTimer;

		public ConsistentLocationManager(string backupLocationId, ILogProvider logger)
		{
			BackupLocationId = backupLocationId;
			this.logger = logger;

			dedupServiceOverrides = Service.GetDedupServiceOverrides(logger);
			SetPurgeTimer();
		}

		/// <summary>
		/// The lookup or creation runs under the mutex, but waiting for the lock runs outside it,
		/// so a slow wait on one key does not hold up other keys. Returns null when the lock isn't
		/// obtained within timeout. A LockData created for that call stays in the map even then.
		/// </summary>
		public LockHolder AcquireBackupLocationLock(LockMode lockMode, string key, TimeSpan timeout)
		{
			LockData lockData;
			lock (locationLocksMutex)
			{
				if (!locationLocks.TryGetValue(key, out lockData))
				{
					lockData = new LockData(key);
					locationLocks.Add(key, lockData);
				}
			}
			LockHolder lockObj = new LockHolder(lockMode, lockData);
			if (!lockObj.AcquireLock(timeout))
			{
				return null;
			}
			return lockObj;
		}

		void WarnIfLockIsAcquired(IEnumerable<LockData> deletedLocks)
		{
			foreach (LockData lockData in deletedLocks)
			{
				// A null result means someone still holds the lock, so the lock was removed from
				// the map while in use. A non-null result means the purge lock is now held, and
				// it is released at once.
				if (lockData.AcquirePurgeLock() != null)
				{
					lockData.ReleasePurgeLock();
				}
				else
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "===== WARNING =====   An acquired lock was deleted: " + lockData.Key);
				}
			}
		}

		/// <summary>
		/// Removes each listed key under the mutex. Unknown keys are only traced and not counted.
		/// Checking the removed entries happens after the mutex is released. Example: keys {a, b,
		/// c} with only a and c present removes two entries and returns 2.
		/// </summary>
		internal uint DeleteBackupLocationLocks(string[] keys)
		{
			List<LockData> deletedLocks = new List<LockData>(keys.Length);
			lock (locationLocksMutex)
			{
				foreach (string key in keys)
				{
					LockData lockData;
					if (locationLocks.TryGetValue(key, out lockData))
					{
						deletedLocks.Add(lockData);
						locationLocks.Remove(key);
					}
					else
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), "Lock not found: " + key);
					}
				}
			}
			logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Deleted {0} locks", deletedLocks.Count));
			WarnIfLockIsAcquired(deletedLocks);
			return (uint)deletedLocks.Count;
		}

		/// <summary>
		/// Matches are collected first and removed in a second pass, because a Dictionary can't be
		/// changed while it is enumerated. With ordinal StartsWith, an empty prefix matches every
		/// key.
		/// </summary>
		internal uint DeleteBackupLocationLocksByPrefix(string keyPrefix)
		{
			List <LockData> deletedLocks = new List<LockData>();
			int lockCount = 0;
			lock (locationLocksMutex)
			{
				foreach (KeyValuePair<string, LockData> pair in locationLocks)
				{
					if (pair.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
					{
						deletedLocks.Add(pair.Value);
					}
				}
				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Found {0} matching locks", deletedLocks.Count));
				foreach (LockData deletedLock in deletedLocks)
				{
					if (locationLocks.Remove(deletedLock.Key))
					{
						lockCount++;
					}
				}
			}
			logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Deleted {0} locks", deletedLocks.Count));
			// Both passes run under the same mutex and every match came from the map, so each
			// Remove is expected to succeed. A different count throws before any warnings are
			// traced and before the count is returned.
			if (lockCount != deletedLocks.Count)
			{
				throw new ApplicationException("Deleted lock count mismatch");
			}
			WarnIfLockIsAcquired(deletedLocks);
			return (uint)deletedLocks.Count;
		}

		/// <summary>
		/// The jitter is drawn from [0, 20000) milliseconds and added to the 10-second
		/// ConsistentManager.InitialPurgeDelay, so the first purge fires between 10 and just under
		/// 30 seconds after construction. Later runs follow the configured interval.
		/// </summary>
		private void SetPurgeTimer()
		{
			int sleepMilliseconds;
			lock (GetType())
			{
				sleepMilliseconds = new Random().Next((int)InitialPurgeJitter.TotalMilliseconds);
			}
			TimeSpan dueTime = ConsistentManager.InitialPurgeDelay + TimeSpan.FromMilliseconds(sleepMilliseconds);
			logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Purging will trigger in {0}", dueTime));
			purgeTimer = new Timer(PurgeFileLocks, null,
				dueTime,
				dedupServiceOverrides.ConsistentPurgeFileLocksTimerInterval);
		}

		/// <summary>
		/// Runs on a timer thread. Each lock is probed with AcquirePurgeLock. A null result counts
		/// it as busy. A returned time at or before the cutoff removes the entry, and a later time
		/// counts it as idle. Any exception is traced as a warning and does not leave the callback.
		/// </summary>
		private void PurgeFileLocks(object state)
		{
			try
			{
				// Example: with ConsistentPurgeFileLocksAfter at one hour and the clock at 12:00
				// UTC, locks whose returned time is 11:00 or earlier are purged.
				DateTime beforeDate = DateTime.UtcNow - dedupServiceOverrides.ConsistentPurgeFileLocksAfter;
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Purging file locks older than " + beforeDate.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + ", " +
					string.Format("keep blocks for {0}", dedupServiceOverrides.ConsistentPurgeFileLocksAfter));
				ulong purgedCount = 0;
				ulong idleCount = 0;
				ulong busyCount = 0;
				lock (locationLocksMutex)
				{
					// ToArray takes a snapshot, so entries can be removed from the dictionary
					// inside the loop.
					foreach (LockData lockData in locationLocks.Values.ToArray())
					{
						DateTime? acquiredTime = lockData.AcquirePurgeLock();
						if (acquiredTime != null)
						{
							try
							{
								if (acquiredTime.Value <= beforeDate)
								{
									logger.Trace(this, MethodBase.GetCurrentMethod(), "Purging file lock " + lockData.Key);
									locationLocks.Remove(lockData.Key);
									purgedCount++;
								}
								else
								{
									idleCount++;
								}
							}
							finally
							{
								// The purge lock is released in finally, even for an entry just
								// removed from the map.
								lockData.ReleasePurgeLock();
							}
						}
						else
						{
							busyCount++;
						}
					}
					logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Locks in use: {0,15}", busyCount));
					logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Idle locks:   {0,15}", idleCount));
					logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Purged locks: {0,15}", purgedCount));
				}
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Purging file locks failed", ex);
			}
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Purging done");
		}
	}



	class ConsistentManager
	{
		public readonly static TimeSpan InitialPurgeDelay = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Building the instance scans the realm databases on disk and starts the realm purge
		/// timer.
		/// </summary>
		static ConsistentManager _instance = new ConsistentManager();
		public static ConsistentManager Instance => _instance;

		public static void Initialize()
		{
		}

		readonly object locationManagersMutex = new object();
		readonly Dictionary<string, ConsistentLocationManager> locationManagers = new Dictionary<string, ConsistentLocationManager>();

		readonly object realmManagersMutex = new object();
		readonly Dictionary<Guid, ConsistentRealmManager> realmManagers = new Dictionary<Guid, ConsistentRealmManager>();

		readonly DedupServiceOverrides dedupServiceOverrides;
		Timer purgeTimer;
		private readonly ILogProvider logger;

		private ConsistentManager()
		{
			logger = Service.wcfConsistentServiceLogger;
			dedupServiceOverrides = Service.GetDedupServiceOverrides(logger);
			ScanForRealmDeletedBlocks();
			SetPurgeTimer();
		}

		/// <summary>
		/// A null, empty or whitespace id throws ArgumentNullException. Creation happens inside the
		/// lock, so concurrent callers with the same id get the same manager. Each new location
		/// manager starts its own purge timer.
		/// </summary>
		public ConsistentLocationManager GetOrCreateLocationManager(string backupLocationId)
		{
			if (String.IsNullOrWhiteSpace(backupLocationId))
			{
				throw new ArgumentNullException(nameof(backupLocationId));
			}
			lock (locationManagersMutex)
			{
				ConsistentLocationManager lockManager;
				if (!locationManagers.TryGetValue(backupLocationId, out lockManager))
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Adding location manager for " + backupLocationId);
					lockManager = new ConsistentLocationManager(backupLocationId, logger);
					locationManagers.Add(backupLocationId, lockManager);
				}
				return lockManager;
			}
		}

		/// <summary>
		/// Follows the same pattern keyed by realm Guid. The ConsistentRealmManager constructor
		/// opens or creates its database file and checks the stored realm id while
		/// realmManagersMutex is held.
		/// </summary>
		public ConsistentRealmManager GetOrCreateRealmManager(Guid realmId)
		{
			lock (realmManagersMutex)
			{
				ConsistentRealmManager realmManager;
				if (!realmManagers.TryGetValue(realmId, out realmManager))
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Adding realm manager for {0}", realmId));
					realmManager = new ConsistentRealmManager(realmId, logger);
					realmManagers.Add(realmId, realmManager);
				}
				return realmManager;
			}
		}

		/// <summary>
		/// Replaces the shared instance with a newly built one, which scans the realm databases
		/// again.
		/// </summary>
		internal static void Test_Reset()
		{
			_instance = new ConsistentManager();
		}

		/// <summary>
		/// Searches the S3 folder under the service folder parent for DB*.altdb files and registers
		/// a realm manager for the realm id read from each one. A database with no stored id reads
		/// as Guid.Empty, which SetOrCheck rejects. That file, like any file that fails to open, is
		/// traced as a warning and skipped.
		/// </summary>
		private void ScanForRealmDeletedBlocks()
		{
			foreach (string dbPath in FolderSearch.GetFilePattern(Paths.CombineMultiple(new[] { Service.DedupServiceFolderParent, "S3" }), "DB*.altdb"))
			{
				string backupLocationId = null;
				Guid realmId = Guid.Empty;
				try
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Opening: " + dbPath);
					using (ConsistentRealmDatabase realmDatabase = new ConsistentRealmDatabase(dbPath, logger))
					{
						realmDatabase.Open(System.IO.FileMode.Open);
						realmId = realmDatabase.RealmId;
						logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Adding: Backup Location {0}, Realm {1}", backupLocationId, realmId));
						GetOrCreateRealmManager(realmId);
					}
				}
				catch (Exception ex)
				{
					logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Failed adding: Backup Location {0}, Realm {1}", backupLocationId, realmId), ex);
				}
			}
		}

		private void SetPurgeTimer()
		{
			// Uses the same interval setting as the file-lock purge, and the first run comes after
			// InitialPurgeDelay.
			purgeTimer = new Timer(PurgeDeletedBlocks, null,
				InitialPurgeDelay,
				dedupServiceOverrides.ConsistentPurgeFileLocksTimerInterval);
		}

		/// <summary>
		/// Drops realm managers whose database currently has no deleted-block records. A later
		/// GetOrCreateRealmManager for such a realm builds a new manager. Each HasDeletedBlocks
		/// call opens that database while the mutex is held. ToArray materializes the keys before
		/// any removal.
		/// </summary>
		private void PurgeDeletedBlocks(object state)
		{
			try
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), "Purging realms that do not have deleted blocks");
				lock (realmManagersMutex)
				{
					logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Realm count before is {0}", realmManagers.Count));
					foreach (Guid realmId in realmManagers.Where(rm => !rm.Value.HasDeletedBlocks()).Select(rm => rm.Key).ToArray())
					{
						logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Purging realm {0}", realmId));
						realmManagers.Remove(realmId);
					}
					logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Realm count after is {0}", realmManagers.Count));
				}
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Purging deleted blocks failed", ex);
			}
		}
	}

	/// <summary>
	/// A SQLite database for one realm. Its single table is keyed by a block checksum split into
	/// two integers and stores the insertion time as UTC ticks. The realm id is kept under
	/// KeyRealmId through the base class indexer.
	/// </summary>
	class ConsistentRealmDatabase : Database
	{
		public const string KeyRealmId = "RealmId";

		public ConsistentRealmDatabase(string path, ILogProvider logger) : base(path, logger)
		{
		}

		protected override void BuildConnectionString(System.Data.SQLite.SQLiteConnectionStringBuilder builder)
		{
			// Pooling lets the many short-lived opens that a realm manager makes reuse
			// connections.
			builder.Pooling = true;
		}

		protected override Database.DatabaseSchemaItem[] GetSchemaItems()
		{
			return new[] {
				new DatabaseSchemaItem("deletedBlock", "deletedBlock", DatabaseSchemaItemType.Table,
					"CREATE TABLE deletedBlock (PlainChecksum1 INTEGER NOT NULL, PlainChecksum2 INTEGER NOT NULL, InsertDateUtcTicks INTEGER NOT NULL, PRIMARY KEY (PlainChecksum1, PlainChecksum2))"),
			};
		}

		protected override UInt32 GetSchemaVersion()
		{
			return 1;
		}

		/// <summary>
		/// A missing value reads as Guid.Empty. A stored value that isn't a valid Guid makes
		/// Guid.Parse throw.
		/// </summary>
		public Guid RealmId
		{
			get
			{
				string realmIdString = this[KeyRealmId];
				return realmIdString == null ? Guid.Empty : Guid.Parse(realmIdString);
			}
			set
			{
				this[KeyRealmId] = value.ToString();
			}
		}

		/// <summary>
		/// Binds the database to a realm on first use and only verifies it afterwards. An empty
		/// argument throws. An empty stored id is overwritten. A different stored id throws
		/// InvalidOperationException.
		/// </summary>
		public void SetOrCheck(Guid realmId)
		{
			if (realmId == Guid.Empty)
			{
				throw new ArgumentNullException(nameof(realmId));
			}
			Guid dbRealmId = RealmId;
			if (dbRealmId == Guid.Empty)
			{
				RealmId = realmId;
				return;
			}
			if (realmId != dbRealmId)
			{
				throw new InvalidOperationException(string.Format("Backup realm ID mismatch: {0}, in DB {1}", realmId, dbRealmId));
			}
		}

		const int PartialBatchSize = 333;

		int DeletePartialBatch(byte[][] blockChecksums, int startOffset, int numElements, DateTime insertDateUtc)
		{
			int remainingCount = numElements - startOffset;
			int batchCount = remainingCount > PartialBatchSize ? PartialBatchSize : remainingCount;
			int endOffset = startOffset + batchCount;
			using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(DbConnection))
			{
				StringBuilder queryBuilder = new StringBuilder("REPLACE INTO deletedBlock (PlainChecksum1, PlainChecksum2, InsertDateUtcTicks) VALUES ");
				command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@T", insertDateUtc.Ticks));

				for (int i = startOffset; i < endOffset; ++i)
				{
					var checksumParts = Lannoto.Providers.Deduplication.Utils.LannotoConverter.SplitChecksum(blockChecksums[i]);
					if (i > startOffset)
					{
						queryBuilder.Append(',');
					}
					queryBuilder.Append(string.Format("(@X{0:x},@Y{1:x},@T)", i, i));
					command.Parameters.Add(new System.Data.SQLite.SQLiteParameter(string.Format("@X{0:x}", i), checksumParts.Item1));
					command.Parameters.Add(new System.Data.SQLite.SQLiteParameter(string.Format("@Y{0:x}", i), checksumParts.Item2));
				}
				command.CommandText = queryBuilder.ToString();
				command.ExecuteNonQuery();
				return endOffset;
			}
		}

		public void AddDeletedBlocks(byte[][] blockChecksums, DateTime insertDateUtc)
		{
			// Insert times are compared as raw ticks against UTC cutoffs in RemoveDeletedBlocks,
			// so only UTC values are accepted.
			if (insertDateUtc.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("Expected UTC", nameof(insertDateUtc));
			}
			int numElements = blockChecksums.Length;
			using (var unitOfWork = StartTransaction())
			{
				// The loop stops exactly when the returned offset reaches numElements. An empty
				// array runs no statements. Commit is reached only after every batch has run.
				for (int startOffset = 0; startOffset != numElements; startOffset = DeletePartialBatch(blockChecksums, startOffset, numElements, insertDateUtc))
				{
				}
				unitOfWork.Commit();
			}
		}

		public bool HasDeletedBlocks()
		{
			using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("SELECT 1 FROM deletedBlock LIMIT 1", DbConnection))
			{
				return command.ExecuteScalar() != null;
			}
		}

		/// <summary>
		/// Only the presence of the exact checksum matters, and the stored time is not read.
		/// </summary>
		public bool WasBlockDeleted(byte[] blockChecksum)
		{
			var checksumParts = Lannoto.Providers.Deduplication.Utils.LannotoConverter.SplitChecksum(blockChecksum);
			using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("SELECT InsertDateUtcTicks FROM deletedBlock WHERE PlainChecksum1 = @C1 AND PlainChecksum2 = @C2", DbConnection))
			{
				command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@C1", checksumParts.Item1));
				command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@C2", checksumParts.Item2));
				return command.ExecuteScalar() != null;
			}
		}

		/// <summary>
		/// Deletes the records inserted at or before the cutoff and returns how many were removed.
		/// </summary>
		public int RemoveDeletedBlocks(DateTime insertDateUtc)
		{
			if (insertDateUtc.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException("Expected UTC", nameof(insertDateUtc));
			}
			this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Purging records older than {0} ({1})", insertDateUtc.Ticks, insertDateUtc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")));
			using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("DELETE FROM deletedBlock WHERE InsertDateUtcTicks <= @T", DbConnection))
			{
				command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@T", insertDateUtc.Ticks));
				int rowCount = command.ExecuteNonQuery();
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Purged {0} records", rowCount));
				return rowCount;
			}
		}

		public DateTime GetMinInsertDate()
		{
			using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("SELECT MIN(InsertDateUtcTicks) FROM deletedBlock", DbConnection))
			{
				object resultObj = command.ExecuteScalar();
				// MIN over an empty table gives NULL. That maps to DateTime.MaxValue, which
				// OnPurgeTimer treats as nothing to wait for.
				return resultObj == DBNull.Value ? DateTime.MaxValue : new DateTime((long)resultObj, DateTimeKind.Utc);
			}
		}
	}

	/// <summary>
	/// Manages the deleted-block database of one realm, opening and disposing a
	/// ConsistentRealmDatabase for each call. Callers bracket deletions with
	/// EnterDeletingBlocksMode and LeaveDeletingBlocksMode. A one-shot purge timer, re-armed after
	/// every run, removes records older than ConsistentPurgeDeletedBlocksAfter.
	/// </summary>
	class ConsistentRealmManager
	{
		public readonly static TimeSpan InitialPurgeDelay = TimeSpan.FromSeconds(10);

		public readonly Guid RealmId;
		private readonly ILogProvider logger;
		public readonly string RealmDelBlocksDbPath;
		/// <summary>
		/// DateTime.MinValue means not in deleting-blocks mode. Any other value is the UTC start of
		/// the current session.
		/// </summary>
		DateTime deletingBlocksStartTime = DateTime.MinValue;
		Timer purgeTimer;
		DedupServiceOverrides dedupServiceOverrides;
		public ConsistentRealmManager(Guid realmId, ILogProvider logger)
		{
			RealmId = realmId;
			this.logger = logger;
			// The D format writes the Guid as hyphenated hex digits with no braces.
			string realmDbFileName = string.Format("DB{0:D}.altdb", RealmId);
			RealmDelBlocksDbPath = Paths.CombineMultiple(new[] { Service.DedupServiceFolderParent, "S3", realmDbFileName });
			dedupServiceOverrides = Service.GetDedupServiceOverrides(logger);
			// Creates the file if needed and binds it to this realm. A file that already belongs
			// to another realm makes the constructor throw.
			using (ConsistentRealmDatabase realmDatabase = new ConsistentRealmDatabase(RealmDelBlocksDbPath, logger))
			{
				realmDatabase.Open(System.IO.FileMode.OpenOrCreate);
				realmDatabase.SetOrCheck(realmId);
			}
			SetPurgeTimer(InitialPurgeDelay);
		}

		bool IsDeletingBlocksMode
		{
			get
			{
				return deletingBlocksStartTime != DateTime.MinValue;
			}
		}

		//The mode prevents concurrently deleting and purging
		internal void EnterDeletingBlocksMode()
		{
			if (IsDeletingBlocksMode)
			{
				throw new InvalidOperationException("Already deleting blocks");
			}
			deletingBlocksStartTime = DateTime.UtcNow;
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Entered deleting blocks mode");
		}

		internal void LeaveDeletingBlocksMode()
		{
			if (!IsDeletingBlocksMode)
			{
				throw new InvalidOperationException("Not deleting blocks");
			}
			deletingBlocksStartTime = DateTime.MinValue;
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Exited deleting blocks mode");
		}

		/// <summary>
		/// Every block added during one session is stamped with the session's start time rather
		/// than the current time, so those records age from when the session began.
		/// </summary>
		internal void AddDeletedBlocks(byte[][] blockChecksums)
		{
			if (!IsDeletingBlocksMode)
			{
				throw new InvalidOperationException("Not deleting blocks");
			}
			using (ConsistentRealmDatabase realmDatabase = new ConsistentRealmDatabase(RealmDelBlocksDbPath, logger))
			{
				realmDatabase.Open(System.IO.FileMode.OpenOrCreate);
				realmDatabase.AddDeletedBlocks(blockChecksums, deletingBlocksStartTime);
			}
		}

		internal bool WasBlockDeleted(byte[] blockChecksum)
		{
			using (ConsistentRealmDatabase realmDatabase = new ConsistentRealmDatabase(RealmDelBlocksDbPath, logger))
			{
				realmDatabase.Open(System.IO.FileMode.OpenOrCreate);
				return realmDatabase.WasBlockDeleted(blockChecksum);
			}
		}

		internal bool HasDeletedBlocks()
		{
			using (ConsistentRealmDatabase realmDatabase = new ConsistentRealmDatabase(RealmDelBlocksDbPath, logger))
			{
				realmDatabase.Open(System.IO.FileMode.OpenOrCreate);
				return realmDatabase.HasDeletedBlocks();
			}
		}

		/// <summary>
		/// Any earlier timer is disposed before a new one is armed, so at most one purge is
		/// pending. A period of -1 ms makes the timer fire once. A negative dueTime leaves no timer
		/// at all.
		/// </summary>
		private void SetPurgeTimer(TimeSpan dueTime)
		{
			if (purgeTimer != null)
			{
				purgeTimer.Dispose();
				purgeTimer = null;
			}
			// Disabling timer if negative dueTime passed
			if (dueTime >= TimeSpan.Zero)
			{
				purgeTimer = new Timer(OnPurgeTimer, null, dueTime, TimeSpan.FromMilliseconds(-1)); //Once cycle
			}
		}

		private void OnPurgeTimer(object state)
		{
			TimeSpan delayBeforeNext = TimeSpan.FromMinutes(15);
			// Postpone purging if deletion is in progress
			if (IsDeletingBlocksMode)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Delaying purging as we are deleting blocks by {0}", delayBeforeNext));
				SetPurgeTimer(delayBeforeNext);
				return;
			}
			try
			{
				DateTime purgeBeforeDate = DateTime.UtcNow - dedupServiceOverrides.ConsistentPurgeDeletedBlocksAfter;
				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Purging unused records of realm {0} ", RealmId) +
					"older than " + purgeBeforeDate.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + ", " +
					string.Format("keep blocks for {0}", dedupServiceOverrides.ConsistentPurgeDeletedBlocksAfter));
				using (ConsistentRealmDatabase realmDatabase = new ConsistentRealmDatabase(RealmDelBlocksDbPath, logger))
				{
					realmDatabase.Open(System.IO.FileMode.OpenOrCreate);
					realmDatabase.RemoveDeletedBlocks(purgeBeforeDate);
					DateTime minInsertDate = realmDatabase.GetMinInsertDate();
					DateTime now = DateTime.UtcNow;
					// Adding the retention to a minInsertDate of DateTime.MaxValue, the value for
					// an empty table, would overflow, so that case keeps DateTime.MaxValue.
					// Otherwise the next purge comes when the oldest record reaches the retention
					// age.
					DateTime nextPurgeDate = DateTime.MaxValue - minInsertDate - dedupServiceOverrides.ConsistentPurgeDeletedBlocksAfter >= TimeSpan.Zero
						? minInsertDate + dedupServiceOverrides.ConsistentPurgeDeletedBlocksAfter : DateTime.MaxValue;
					// Clamped to between 15 minutes and one day from now. Example: with 7 days of
					// retention and the oldest record 6 days 23 hours 50 minutes old, the raw time
					// is 10 minutes away and is raised to 15. An empty table gives one day.
					nextPurgeDate = Maths.Max(nextPurgeDate, now + delayBeforeNext);
					nextPurgeDate = Maths.Min(nextPurgeDate, now + TimeSpan.FromDays(1));
					logger.Trace(this, MethodBase.GetCurrentMethod(), "Next purge at " + nextPurgeDate.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") +
						" (min insert date " + minInsertDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + ")");
					SetPurgeTimer(nextPurgeDate - now);
				}
			}
			catch (Exception ex)
			{
				// After a failure the purge is retried 15 minutes later.
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Purging failed", ex);
				SetPurgeTimer(delayBeforeNext);
			}
		}
	}
}
