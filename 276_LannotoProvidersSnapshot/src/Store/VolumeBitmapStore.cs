/*
 * Keeps change bitmaps for volume snapshots as compressed files in a folder, with matching records
 * in a database file, both under basePath, and ORs a chain of them into one combined bitmap on
 * request. StoreBitmap writes the file first and then the record. CalculateCombinedBitmap walks
 * parent links from the "to" snapshot back toward the "from" snapshot, ORing each bitmap it reads.
 * Both methods let identical concurrent calls share one piece of work through in-memory lists and
 * a ManualResetEvent per entry. Each operation opens its own database connection, and every write
 * runs inside PerformTransactionOperation under one lock. Two timers drop cached combined results
 * and delete aged records, files and orphan sets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Snapshot.Operations;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Snapshot.Store
{
	public class VolumeBitmapStore : IVolumeBitmapStore, IDisposable
	{
		/// <summary>
		/// Root folder holding both the database file and the bitmaps folder. Initialise uses
		/// whether it already exists to decide whether the database must already exist.
		/// </summary>
		private readonly string basePath;
		private readonly IOverrideProvider overrideProvider;

		private readonly IVolumeBitmapPathProviderFactory volumeBitmapPathProviderFactory;
		private readonly IVolumeBitmapPathProvider volumeBitmapPathProvider;

		private readonly ILogProvider logger;
		private readonly string storeDbPath;

		/// <summary>
		/// Timeouts and retention periods, loaded once in Initialise. After
		/// CheckOverrideDefaultValues none of them is zero.
		/// </summary>
		private VolumeBitmapStoreOverrides overrideValues;

		/// <summary>
		/// Starts disabled. CalculateCombinedBitmap starts it when it registers a new entry, and
		/// its handler stops it again once the combined list is empty.
		/// </summary>
		internal System.Timers.Timer MemoryCachedBitmapsTimer;
		internal System.Timers.Timer DiskBitmapsTimer;

		/// <summary>
		/// In-progress StoreBitmap calls keyed by volume snapshot SystemId. An entry lives only
		/// while its first caller works and is removed on success or failure, so it never acts as a
		/// cache.
		/// </summary>
		private readonly Dictionary<string, VolumeBitmapAddDetails> currentInsertingList = new Dictionary<string, VolumeBitmapAddDetails>();
		/// <summary>
		/// Combined-bitmap requests, matched by VolumeBitmapCalculateCombinedDetailsComparer.
		/// Unlike the inserting list, successful entries stay here as a cache until the memory
		/// timer removes them.
		/// </summary>
		private readonly List<VolumeBitmapCalculateCombinedDetails> currentCalculatingCombinedList = new List<VolumeBitmapCalculateCombinedDetails>();

		private readonly int fireMemoryCacheTimerEverySeconds;
		private readonly int fireDiskBitmapsTimerEverySeconds;

		/// <summary>
		/// Re-entry guards for the timer handlers. System.Timers.Timer can raise Elapsed again
		/// while an earlier tick is still running, and such a tick is skipped rather than run in
		/// parallel.
		/// </summary>
		private bool memoryCachedBitmapsTimerRunning = false;
		private bool diskBitmapsTimerRunning = false;

		/// <summary>
		/// Serialises every database transaction made by this instance, whichever connection it
		/// uses.
		/// </summary>
		private readonly object transactionLock = new object();

		/// <summary>
		/// The interval arguments are in seconds and are multiplied by 1000 for the timers in
		/// Initialise. For example, the default of 300 becomes a 300000 ms timer and 3600 becomes
		/// 3600000 ms. Null dependencies and an empty basePath are rejected before anything touches
		/// the disk.
		/// </summary>
		public VolumeBitmapStore(string basePath, IOverrideProvider overrideProvider, IVolumeBitmapPathProviderFactory volumeBitmapPathProviderFactory, ILogProvider logger, int memoryCacheCleanupCacheTimerIntervalSeconds = 300, int diskBitmapsCleanupTimerIntervalSeconds = 3600)
		{
			if (overrideProvider == null)
			{
				throw new ArgumentNullException("overrideProvider");
			}

			if (volumeBitmapPathProviderFactory == null)
			{
				throw new ArgumentNullException("volumeBitmapPathProviderFactory");
			}

			if (logger == null)
			{
				throw new ArgumentNullException("logger");
			}

			if (string.IsNullOrEmpty(basePath))
			{
				throw new ArgumentNullException("basePath");
			}

			this.basePath = basePath;
			this.overrideProvider = overrideProvider;
			this.volumeBitmapPathProviderFactory = volumeBitmapPathProviderFactory;

			this.logger = logger;

			this.fireMemoryCacheTimerEverySeconds = memoryCacheCleanupCacheTimerIntervalSeconds;
			this.fireDiskBitmapsTimerEverySeconds = diskBitmapsCleanupTimerIntervalSeconds;

			logger.Trace(this, MethodBase.GetCurrentMethod(), "Cached Memory Timer Interval(s): " + this.fireMemoryCacheTimerEverySeconds);
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Disk Bitmaps Timer Interval(s): " + this.fireDiskBitmapsTimerEverySeconds);

			logger.Trace(this, MethodBase.GetCurrentMethod(), "Base Path: " + basePath);

			this.storeDbPath = Paths.Combine(basePath, FileAndFolderNames.VssBitmapsDatabase);

			logger.Trace(this, MethodBase.GetCurrentMethod(), "Store Db Path: " + this.storeDbPath);

			var bitmapStorePath = Paths.Combine(basePath, FileAndFolderNames.VssBitmapsFolder);

			logger.Trace(this, MethodBase.GetCurrentMethod(), "Bitmaps folder Path: " + bitmapStorePath);

			// The path provider comes from the factory, and Dispose hands it back to that factory
			// through Release.
			this.volumeBitmapPathProvider = volumeBitmapPathProviderFactory.CreateVolumeBitmapPathProvider(bitmapStorePath);

			this.Initialise();
		}

		/// <summary>
		/// Ensures the database exists, loads the override values, fills in their defaults and
		/// creates both timers. The timers have to be created last because their intervals and
		/// handlers rely on the fields set earlier.
		/// </summary>
		private void Initialise()
		{
			//database open here will create the file
			using (var database = new BitmapDatabase(this.storeDbPath, this.logger))
			{
				// If the base folder already exists, the database file must already be in it, and
				// the store refuses to start without it rather than silently creating an empty
				// one. The database is created only together with a new base folder.
				if (FolderOp.Exists(basePath))
				{
					if (!FileOp.Exists(this.storeDbPath))
					{
						throw new InvalidOperationException("Store DB does not exist at: " + this.storeDbPath);
					}

					database.Open(FileMode.Open);
				}
				else
				{
					FolderOp.Create(basePath);
					database.Open(FileMode.OpenOrCreate);
				}
			}

			// Values come from the override file when it is present. Otherwise they come from a
			// fresh VolumeBitmapStoreOverrides, whose zero fields CheckOverrideDefaultValues then
			// replaces.
			if (this.overrideProvider.GetOverrides().VolumeBitmapStoreOverrides.FileExists())
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Using override file");

				this.overrideValues = this.overrideProvider.GetOverrides().VolumeBitmapStoreOverrides.GetValue(true);
			}
			else
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Using default values");

				this.overrideValues = new VolumeBitmapStoreOverrides();
			}

			this.CheckOverrideDefaultValues();

			this.logger.Trace(this, MethodBase.GetCurrentMethod(), this.overrideValues, "Override values");

			this.MemoryCachedBitmapsTimer = new System.Timers.Timer(this.fireMemoryCacheTimerEverySeconds * 1000) { Enabled = false };
			this.MemoryCachedBitmapsTimer.Elapsed +=new System.Timers.ElapsedEventHandler(this.MemoryCachedBitmapsTimerElapsedEvent);

			// The disk cleanup timer runs from construction until Dispose. Its first tick comes
			// one full interval after construction, not immediately.
			this.DiskBitmapsTimer = new System.Timers.Timer(this.fireDiskBitmapsTimerEverySeconds * 1000) { Enabled = true };
			this.DiskBitmapsTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.DiskBitmapsTimerElapsedEvent);
		}

		/// <summary>
		/// Replaces each zero timespan with its default and throws for negative values. For
		/// example, a MaxTimeBitmapOnDisk of zero becomes 48 hours.
		/// </summary>
		public void CheckOverrideDefaultValues()
		{
            VolumeBitmapStore.CheckValid(ref this.overrideValues.MaxMergeTime, "MaxMergeTime", TimeSpan.FromHours(1));
            VolumeBitmapStore.CheckValid(ref this.overrideValues.MaxUploadTime, "MaxUploadTime", TimeSpan.FromHours(1));
            VolumeBitmapStore.CheckValid(ref this.overrideValues.MaxTimeSnapshotInMemory, "MaxTimeSnapshotInMemory", TimeSpan.FromMinutes(5));
            VolumeBitmapStore.CheckValid(ref this.overrideValues.MaxTimeBitmapOnDisk, "MaxTimeBitmapOnDisk", TimeSpan.FromHours(48));
		}

		/// <summary>
		/// Called by reference, so it can write the default back into the override field. A zero
		/// value is replaced before the range check, so zero never causes the throw; only negative
		/// values do.
		/// </summary>
		private static void CheckValid(ref TimeSpan value, string valueName, TimeSpan defaultValue)
		{
			if (value == TimeSpan.Zero)
			{
				value = defaultValue;
			}

			if (value < TimeSpan.Zero || value > TimeSpan.MaxValue)
			{
				throw new Exception("Override " + valueName + " is invalid!");
			}
		}

		/// <summary>
		/// Stores one volume snapshot's bitmap file and database record. Calls with the same
		/// SystemId are collapsed: the first caller does the work, and later callers wait up to
		/// MaxUploadTime for it and then check that the record, and for a delta its file, exist.
		/// </summary>
		public void StoreBitmap(VolumeSnapshotDetail volumeSnaphot)
		{
			// Set to either the caller's own new entry or the entry of an earlier caller. The
			// catch block uses waitForOperationComplete to tell which one it is, so that only the
			// owner marks the entry failed.
			VolumeBitmapAddDetails parallelOperation = null;
			var waitForOperationComplete = false;

			try
			{
				// Looking up and adding happen under one lock, so exactly one caller per SystemId
				// becomes the owner and every other caller waits on that owner's event.
				lock (this.currentInsertingList)
				{
					if (this.currentInsertingList.TryGetValue(volumeSnaphot.SystemId, out parallelOperation))
					{
						waitForOperationComplete = true;
					}
					else
					{
						parallelOperation = new VolumeBitmapAddDetails(volumeSnaphot);
						this.currentInsertingList.Add(volumeSnaphot.SystemId, parallelOperation);
					}
				}

				if (waitForOperationComplete)
				{
					// A waiter gives up after MaxUploadTime, which defaults to one hour. Timeout,
					// owner failure and a missing record each throw, and the catch below wraps
					// them as ALTERR_VOLUMEBITMAPSTORE_004 without touching the owner's entry.
					if (!parallelOperation.ManualResetEvent.WaitOne(this.overrideValues.MaxUploadTime))
					{
						throw new Exception("ALTERR_VOLUMEBITMAPSTORE_001");
					}

					if (parallelOperation.ErrorOccured)
					{
						throw new Exception("ALTERR_VOLUMEBITMAPSTORE_002");
					}

					// Even after a successful signal, the waiter checks the database and file
					// itself rather than relying only on the owner's success.
					using (var database = new BitmapDatabase(this.storeDbPath, this.logger))
					{
						database.Open(FileMode.Open);

						if (!this.CheckVolumeDetailsExist(volumeSnaphot, database))
						{
							throw new Exception("ALTERR_VOLUMEBITMAPSTORE_003");
						}
					}

					return;
				}

				using (var database = new BitmapDatabase(this.storeDbPath, this.logger))
				{
					database.Open(FileMode.Open);

					// If the record (and a delta's file) already exist, nothing is written, so
					// storing the same snapshot again has no effect.
					if (!this.CheckVolumeDetailsExist(volumeSnaphot, database))
					{
						this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Inserting volume snapshot: " + volumeSnaphot.SystemId);

						// A delta must have both a previous snapshot and a bitmap, and only a
						// delta gets a file. A full snapshot has neither and gets only a database
						// record. A mismatched pair throws; for example, a previous snapshot with
						// a null bitmap is reported as "PreviousSnapshot False Bitmap: True".
						if (volumeSnaphot.PreviousVolumeSnapshot != null && volumeSnaphot.Bitmap != null)
						{
							//save this volume snapshot to disk if it's a delta and bitmap has data
							this.SaveBitmapToDisk(volumeSnaphot);
						}
						else if((volumeSnaphot.PreviousVolumeSnapshot != null && volumeSnaphot.Bitmap == null) ||
							(volumeSnaphot.PreviousVolumeSnapshot == null && volumeSnaphot.Bitmap != null))
						{
							throw new InvalidOperationException(string.Format("Volume {0} :: PreviousSnapshot {1} Bitmap: {2}", 
								volumeSnaphot.SystemId, volumeSnaphot.PreviousVolumeSnapshot == null, volumeSnaphot.Bitmap == null));
						}

						// The file is written before the record. If the insert fails, the file
						// stays on disk without a record, and SaveBitmapToDisk replaces it on the
						// next attempt.
						this.InsertInDatabase(volumeSnaphot, database);

						this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Inserted volume snapshot: " + volumeSnaphot.SystemId);
					}
				}
				
				// Removing the entry and setting the event under the same lock means a caller
				// arriving afterwards starts a new operation. That operation then finds the record
				// through CheckVolumeDetailsExist and writes nothing.
				lock (this.currentInsertingList)
				{
					this.currentInsertingList.Remove(volumeSnaphot.SystemId);

					parallelOperation.ManualResetEvent.Set();
				}
			}
			catch (Exception ex)
			{
				// Only the owner marks the entry failed, removes it and wakes any waiters. Setting
				// the event after removal lets waiters see ErrorOccured while new callers start a
				// fresh attempt.
				if (parallelOperation != null && !waitForOperationComplete)
				{
					parallelOperation.ErrorOccured = true;

					lock (this.currentInsertingList)
					{
						this.currentInsertingList.Remove(volumeSnaphot.SystemId);
					}

					parallelOperation.ManualResetEvent.Set();
				}

				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while storing bitmap", ex);

				throw new Exception("ALTERR_VOLUMEBITMAPSTORE_004", ex);
			}
		}

		/// <summary>
		/// Returns the OR of the bitmaps of every snapshot after "from", up to and including "to".
		/// Concurrent and repeated requests with the same four IDs get the same VolumeBitmap
		/// instance while it stays cached.
		/// </summary>
		public VolumeBitmap CalculateCombinedBitmap(string fromSetSnapshotSystemId, string toSetSnapshotSystemId, string fromVolumeSnaphotSystemId, string toVolumeSnaphotSystemId)
		{
			if (string.IsNullOrEmpty(toSetSnapshotSystemId))
			{
				throw new ArgumentNullException("toSetSnapshotSystemId");
			}

			if (string.IsNullOrEmpty(toVolumeSnaphotSystemId))
			{
				throw new ArgumentNullException("toVolumeSnaphotSystemId");
			}

			if (string.IsNullOrEmpty(fromSetSnapshotSystemId))
			{
				throw new ArgumentNullException("fromSetSnapshotSystemId");
			}

			if (string.IsNullOrEmpty(fromVolumeSnaphotSystemId))
			{
				throw new ArgumentNullException("fromVolumeSnaphotSystemId");
			}

			VolumeBitmapCalculateCombinedDetails currentDetails = null;
			var useExistingDetails = false;

			try
			{
				// A new entry is registered and the cleanup timer is started under the list lock.
				// That way a timer tick cannot stop the timer between the add and the start.
				lock (this.currentCalculatingCombinedList)
				{
					var newItem = new VolumeBitmapCalculateCombinedDetails(fromSetSnapshotSystemId, toSetSnapshotSystemId, fromVolumeSnaphotSystemId, toVolumeSnaphotSystemId);

					// SingleOrDefault throws if two entries match. The lock, together with adding
					// only when nothing matches, keeps matches unique.
					currentDetails = this.currentCalculatingCombinedList.SingleOrDefault(x => VolumeBitmapCalculateCombinedDetailsComparer.Instance.Equals(x, newItem));

					if (currentDetails == null)
					{
						currentDetails = newItem;

						this.currentCalculatingCombinedList.Add(currentDetails);

						if (!this.MemoryCachedBitmapsTimer.Enabled)
						{
							this.MemoryCachedBitmapsTimer.Start();
						}
					}
					else
					{
						useExistingDetails = true;
					}
				}

				if (useExistingDetails)
				{
					// Waits up to MaxMergeTime, which defaults to one hour. An entry that has
					// already finished has its event set, so a cached result is returned at once.
					if (!currentDetails.ManualResetEvent.WaitOne(this.overrideValues.MaxMergeTime))
					{
						throw new Exception("ALTERR_VOLUMEBITMAPSTORE_005");
					}

					if (currentDetails.ErrorOccured)
					{
						throw new Exception("ALTERR_VOLUMEBITMAPSTORE_006");
					}

					return currentDetails.VolumeBitmap;
				}

				var combinedBitmap = this.GetAndVerifySnapshots(fromSetSnapshotSystemId, toSetSnapshotSystemId, fromVolumeSnaphotSystemId, toVolumeSnaphotSystemId);
				// FinishTime is set before the event is signalled. The memory timer measures the
				// cache lifetime from FinishTime.
				currentDetails.FinishTime = DateTime.UtcNow;
				currentDetails.VolumeBitmap = combinedBitmap;
				currentDetails.ManualResetEvent.Set();

				return currentDetails.VolumeBitmap;
			}
			catch (Exception ex)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while calculating combined bitmap", ex);

				// A failed entry is removed so that the next identical request recomputes the
				// bitmap instead of getting the error. Waiters that are already blocked see
				// ErrorOccured.
				if (currentDetails != null && !useExistingDetails)
				{
					currentDetails.ErrorOccured = true;
					currentDetails.ManualResetEvent.Set();

					lock (this.currentCalculatingCombinedList)
					{
						this.currentCalculatingCombinedList.Remove(currentDetails);
					}
				}

				throw new Exception("ALTERR_VOLUMEBITMAPSTORE_007", ex);
			}
		}

		/// <summary>
		/// The database record must be present, and for a delta snapshot the bitmap file too. A
		/// delta record without its file counts as missing.
		/// </summary>
		private bool CheckVolumeDetailsExist(VolumeSnapshotDetail volumeSnaphot, BitmapDatabase database)
		{
			if (volumeSnaphot.PreviousVolumeSnapshot != null && !FileOp.Exists(this.GetBitmapPath(volumeSnaphot)))
			{
				return false;
			}

			if (database.GetVolumeSnapshot(volumeSnaphot.SystemId) == null)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Precondition: the snapshot has no database record, because StoreBitmap calls this only
		/// after CheckVolumeDetailsExist failed. A leftover file is therefore deleted first, since
		/// the file is opened with CreateNew, which fails if the file exists.
		/// </summary>
		private void SaveBitmapToDisk(VolumeSnapshotDetail volumeSnaphot)
		{
			var bitmapPath = this.GetBitmapPath(volumeSnaphot);

			if (FileOp.Exists(bitmapPath))
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "File " + bitmapPath + " already exists without a database record, replacing it");

				FileOp.SafeDeleteEx(bitmapPath, 60000);
			}

			this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Saving " + bitmapPath);

			// Only compressed bitmaps are stored. This check comes after the stale file has been
			// deleted, so a rejected call still removes any leftover file.
			if (volumeSnaphot.Bitmap.CompressionAlgo == VolumeBitmap.CompressionAlgorithm.None)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Supplied Bitmap is not compressed");

				throw new Exception("ALTERR_VOLUMEBITMAPSTORE_009");
			}

			FolderOp.Create(Paths.GetDirectoryName(bitmapPath));

			using (var outStream = new CompatibleFileStream(bitmapPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, this.logger))
			{
				VolumeBitmapOperations.StoreTo(volumeSnaphot.Bitmap, outStream);
			}

			this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Saved " + bitmapPath);
		}

		/// <summary>
		/// Wraps the insert in a transaction. Any exception is logged here and rethrown, after
		/// PerformTransactionOperation has attempted the rollback.
		/// </summary>
		private void InsertInDatabase(VolumeSnapshotDetail volumeSnaphot, BitmapDatabase database)
		{
			try
			{
				this.PerformTransactionOperation<object>(database, (db) => this.InsertInDatabaseDoWork(database, volumeSnaphot));
			}
			catch (Exception ex)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while inserting VolumeSnapshotDetail. Rollback called.", ex);

				throw;
			}
		}

		/// <summary>
		/// The set snapshot and the volume may already be stored by earlier snapshots and are
		/// ignored if present. The volume snapshot itself must be new; if it is not, the throw
		/// rolls back the two possible earlier inserts. Returning true makes the caller commit.
		/// </summary>
		private LannotoTuple<bool, object> InsertInDatabaseDoWork(BitmapDatabase database, VolumeSnapshotDetail volumeSnapshot)
		{
			database.AddOrIgnoreSetSnapshot(volumeSnapshot.SetSnapshot);

			database.AddOrIgnoreVolume(volumeSnapshot.Volume);

			var success = database.AddOrIgnoreVolumeSnapshot(volumeSnapshot);

			if (!success)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "No volume snapshot record was inserted for " + volumeSnapshot.SystemId);

				throw new Exception("ALTERR_VOLUMEBITMAPSTORE_010|^|" + volumeSnapshot.SystemId);
			}

			return new LannotoTuple<bool, object>(true, null);
		}

		private VolumeSnapshotDetail GetVolumeSnapshotFromDatabase(string volumeSnapshotSystemId, BitmapDatabase database)
		{
			return database.GetVolumeSnapshot(volumeSnapshotSystemId);
		}

		/// <summary>
		/// Validates both endpoints before combining. Each must exist and belong to the named set
		/// snapshot, compared ignoring case. "To" must have a parent and a set timestamp strictly
		/// later than that of "from".
		/// </summary>
		private VolumeBitmap GetAndVerifySnapshots(string fromSetSnapshotSystemId, string toSetSnapshotSystemId, string fromVolumeSnaphotSystemId, string toVolumeSnaphotSystemId)
		{
			using (var database = new BitmapDatabase(this.storeDbPath, this.logger))
			{
				database.Open(FileMode.Open);

				if (string.IsNullOrEmpty(toSetSnapshotSystemId))
				{
					throw new ArgumentNullException("toSetSnapshotSystemId");
				}

				if (string.IsNullOrEmpty(toVolumeSnaphotSystemId))
				{
					throw new ArgumentNullException("toVolumeSnaphotSystemId");
				}

				if (string.IsNullOrEmpty(fromSetSnapshotSystemId))
				{
					throw new ArgumentNullException("fromSetSnapshotSystemId");
				}

				if (string.IsNullOrEmpty(fromVolumeSnaphotSystemId))
				{
					throw new ArgumentNullException("fromVolumeSnaphotSystemId");
				}

				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "From set snapshot system id " + fromSetSnapshotSystemId);
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "To set snapshot system id " + toSetSnapshotSystemId);
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "From volume snapshot system id " + fromVolumeSnaphotSystemId);
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "To volume snapshot system id " + toVolumeSnaphotSystemId);

				var toDetails = this.GetVolumeSnapshotFromDatabase(toVolumeSnaphotSystemId, database);

				if (toDetails == null)
				{
					throw new InvalidOperationException("To volume snapshot with id " + toVolumeSnaphotSystemId + " not found");
				}

				if (!toDetails.SetSnapshot.SystemId.Equals(toSetSnapshotSystemId, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("To volume snapshot with id " + toVolumeSnaphotSystemId + " does not have set snapshot id: " + toSetSnapshotSystemId + " but " + toDetails.SetSnapshot.SystemId);
				}

				if (toDetails.PreviousVolumeSnapshot == null)
				{
					throw new InvalidOperationException("To volume snapshot with id " + toVolumeSnaphotSystemId + " does not have a parent");
				}

				var fromDetails = this.GetVolumeSnapshotFromDatabase(fromVolumeSnaphotSystemId, database);

				if (fromDetails == null)
				{
					throw new InvalidOperationException("From volume snapshot with id " + fromVolumeSnaphotSystemId + " not found");
				}

				if (!fromDetails.SetSnapshot.SystemId.Equals(fromSetSnapshotSystemId, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("From volume snapshot with id " + fromVolumeSnaphotSystemId + " does not have set snapshot id: " + fromSetSnapshotSystemId + " but " + fromDetails.SetSnapshot.SystemId);
				}

				if (toDetails.SetSnapshot.Timestamp <= fromDetails.SetSnapshot.Timestamp)
				{
					throw new InvalidOperationException(string.Format("To Set Snapshot timestamp {0} <= From Set Snapshot timestamp {1}",
						toDetails.SetSnapshot.Timestamp, fromDetails.SetSnapshot.Timestamp));
				}

				var currentProcessingDetails = toDetails;

				// The accumulator starts as all zeros, sized from the "to" bitmap, so the first OR
				// just copies the bits of "to".
				byte[] oRedValue = new byte[toDetails.Bitmap.SizeInBytes];

				this.ReadAndOrSnapshot(ref oRedValue, toDetails);

				//make bit array null as it's read only when necessary
				toDetails.Bitmap.Bits = null;

				// For example, for the chain A<-B<-C<-D with from=A and to=D, D has already been
				// ORed. The loop then ORs C, then B, and stops when B's parent is A, so the result
				// is D|C|B. The bitmap of "from" itself is never included.
				while (!currentProcessingDetails.PreviousVolumeSnapshot.SystemId.Equals(fromVolumeSnaphotSystemId, StringComparison.OrdinalIgnoreCase))
				{
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing volume snapshot: " + currentProcessingDetails.SystemId);

					var previousSnapshotDetails = this.GetVolumeSnapshotFromDatabase(currentProcessingDetails.PreviousVolumeSnapshot.SystemId, database);

					if (previousSnapshotDetails == null)
					{
						throw new InvalidOperationException("Volume Snapshot Id " + currentProcessingDetails.PreviousVolumeSnapshot.SystemId + " was not found");
					}

					// Every intermediate snapshot must itself have a parent. The walk therefore
					// fails on reaching a full snapshot before it reaches "from".
					if (previousSnapshotDetails.PreviousVolumeSnapshot == null)
					{
						throw new InvalidOperationException("Volume Snapshot Id has no parent " + currentProcessingDetails.PreviousVolumeSnapshot.SystemId);
					}

					// Timestamps must strictly decrease going back along the chain, and all
					// snapshots must belong to the same volume.
					if (currentProcessingDetails.SetSnapshot.Timestamp <= previousSnapshotDetails.SetSnapshot.Timestamp)
					{
						throw new InvalidOperationException(string.Format("Previous Set Snapshot timestamp {0} <= Current Set Snapshot timestamp {1}",
							currentProcessingDetails.SetSnapshot.Timestamp, previousSnapshotDetails.SetSnapshot.Timestamp));
					}

					if (!currentProcessingDetails.Volume.SystemId.Equals(previousSnapshotDetails.Volume.SystemId, StringComparison.OrdinalIgnoreCase))
					{
						throw new InvalidOperationException("Previous Volume Snapshot VolumeId " + currentProcessingDetails.Volume.SystemId +
							" <= Current Volume Snapshot VolumeId " + previousSnapshotDetails.Volume.SystemId);
					}

					this.VerifyBytesPerBit(previousSnapshotDetails, currentProcessingDetails);

					this.ReadAndOrSnapshot(ref oRedValue, previousSnapshotDetails);

					currentProcessingDetails = previousSnapshotDetails;
				}

				// The result is built uncompressed, with the bytes-per-bit of the last snapshot
				// processed. Its hash is computed over the raw bits before it is Gzip-compressed,
				// so the hash covers the uncompressed data.
				var returnBitmap = new VolumeBitmap(VolumeBitmap.BitmapFormat.HyperV, oRedValue, currentProcessingDetails.Bitmap.BytesPerBit, VolumeBitmap.CompressionAlgorithm.None, 0, -1);

				VolumeBitmapOperations.ComputeHash(returnBitmap, true);
				VolumeBitmapOperations.Compress(returnBitmap, VolumeBitmap.CompressionAlgorithm.Gzip);

				return returnBitmap;
			}
		}

		private void VerifyBytesPerBit(VolumeSnapshotDetail currentSnapshotDetails, VolumeSnapshotDetail previousSnaphotDetail)
		{
			if (currentSnapshotDetails.Bitmap.BytesPerBit != previousSnaphotDetail.Bitmap.BytesPerBit)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Bytes per bit do not all match: {0} between {1} and {2}",
								previousSnaphotDetail.Bitmap.BytesPerBit, currentSnapshotDetails.SystemId, previousSnaphotDetail.SystemId));

				throw new InvalidOperationException(string.Format("Bytes per bit do not all match: {0}", previousSnaphotDetail.Bitmap.BytesPerBit));
			}
		}

		/// <summary>
		/// Loads the snapshot's bits from its file, then folds them into the accumulator passed by
		/// reference.
		/// </summary>
		private void ReadAndOrSnapshot(ref byte[] previousOredValue, VolumeSnapshotDetail currentProcessingVolumeSnapshot)
		{
			this.ReadAndVerifyVolumeSnapshotBitmap(currentProcessingVolumeSnapshot);
			this.PerformOrOperationBetweenArrays(ref previousOredValue, currentProcessingVolumeSnapshot.Bitmap.Bits);
		}

		/// <summary>
		/// The copy made from the database record is filled from the file, and its properties must
		/// match the database copy before decompression. After decompression the bits are copied
		/// onto the database object and checked against the stored hash.
		/// </summary>
		private void ReadAndVerifyVolumeSnapshotBitmap(VolumeSnapshotDetail volumeSnapshot)
		{
			var memBitmap = new VolumeBitmap(volumeSnapshot.Bitmap);

			var bitmapPath = this.GetBitmapPath(volumeSnapshot);

			using (var memoryStream = new CompatibleFileStream(bitmapPath, FileMode.Open, FileAccess.Read, FileShare.Read, this.logger))
			{
				VolumeBitmapOperations.ReadFrom(memBitmap, memoryStream);
			}

			if (!VolumeBitmapPropertiesComparer.Instance.Equals(volumeSnapshot.Bitmap, memBitmap))
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "File Bitmap Path: " + bitmapPath);
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), memBitmap, "File Bitmap");
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), volumeSnapshot.Bitmap, "Db Bitmap");

				throw new InvalidOperationException("File bitmap for volume snapshot " + volumeSnapshot.SystemId + " property values do not match the Database ones");
			}

			VolumeBitmapOperations.Decompress(memBitmap);

			// Sets the decompressed bits and compression algorithm on the database object, so that
			// CheckHash, and the later OR, work on that object.
			volumeSnapshot.Bitmap.Bits = memBitmap.Bits;
			volumeSnapshot.Bitmap.CompressionAlgo = memBitmap.CompressionAlgo;

			if (!VolumeBitmapOperations.CheckHash(volumeSnapshot.Bitmap))
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "File Bitmap Path: " + bitmapPath);
				throw new InvalidOperationException(string.Format("File bitmap for volume snapshot {0} has an invalid hash after decompress. Expected: {1}", 
					volumeSnapshot.SystemId, volumeSnapshot.Bitmap.BitmapHash));
			}
		}

		/// <summary>
		/// ORs only up to the shorter length. For example, a 4-byte accumulator ORed with a 6-byte
		/// bitmap changes bytes 0 to 3 only, and a shorter bitmap leaves the accumulator's trailing
		/// bytes unchanged.
		/// </summary>
		private void PerformOrOperationBetweenArrays(ref byte[] previousOrCombination, byte[] currentBitmap)
		{
			var loopCount = Math.Min(previousOrCombination.Length, currentBitmap.Length);

			for (int index = 0; index < loopCount; index++)
			{
				previousOrCombination[index] = (byte)(previousOrCombination[index] | currentBitmap[index]);
			}
		}

		/// <summary>
		/// Drops finished combined results whose FinishTime plus MaxTimeSnapshotInMemory has
		/// passed. With the default of 5 minutes, a result finished at 10:00 is removed on the
		/// first tick after 10:05. Exceptions are logged so that the timer thread keeps running.
		/// </summary>
		private void MemoryCachedBitmapsTimerElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
		{
			if (!this.memoryCachedBitmapsTimerRunning)
			{
				try
				{
					this.memoryCachedBitmapsTimerRunning = true;

					lock (this.currentCalculatingCombinedList)
					{
						this.logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Timer Start combining list item count: {0}", this.currentCalculatingCombinedList.Count));

						// Iterates over a copy so that entries can be removed from the real list
						// inside the loop.
						foreach (var info in new List<VolumeBitmapCalculateCombinedDetails>(this.currentCalculatingCombinedList))
						{
							if (info.ProcessingFinished && info.FinishTime.Add(this.overrideValues.MaxTimeSnapshotInMemory) < DateTime.UtcNow)
							{
								this.currentCalculatingCombinedList.Remove(info);
								this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Removed toVolumeSnapshotId: " + info.ToVolumeSnaphotSystemId + " fromVolumeSnapshotId: " + info.FromVolumeSnaphotSystemId);
							}
						}

						// When nothing is left to expire, the timer is stopped.
						// CalculateCombinedBitmap restarts it when it adds the next entry.
						if (!this.currentCalculatingCombinedList.Any())
						{
							this.MemoryCachedBitmapsTimer.Stop();

							this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Memory Cached Bitmaps Timer stopped");
						}

						this.logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Timer End combining list item count: {0}", this.currentCalculatingCombinedList.Count));
					}
				}
				catch (Exception ex)
				{
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "EXCEPTION OCCURED WHILE PROCESSING MEMORY CACHED BITMAPS TIMER: ", ex);
				}
				finally
				{
					this.memoryCachedBitmapsTimerRunning = false;
				}
			}
			else
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer is still running, skipping");
			}
		}

		/// <summary>
		/// Runs the disk cleanup on its own connection. A failure in RemoveOldBitmaps is rethrown,
		/// so RemoveOrphanSets is skipped for that tick; the error is only logged here and cleanup
		/// is tried again on the next tick.
		/// </summary>
		private void DiskBitmapsTimerElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
		{
			if (!this.diskBitmapsTimerRunning)
			{
				try
				{
					this.diskBitmapsTimerRunning = true;

					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer Start bitmaps cleanup");
					
					using (var database = new BitmapDatabase(this.storeDbPath, this.logger))
					{
						database.Open(FileMode.Open);

						this.RemoveOldBitmaps(database);

						this.RemoveOrphanSets(database);
					}
				}
				catch (Exception ex)
				{
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "EXCEPTION OCCURED WHILE PROCESSING DISK CACHED BITMAPS TIMER: ", ex);
				}
				finally
				{
					this.diskBitmapsTimerRunning = false;
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer Finished bitmaps cleanup");
				}
			}
			else
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer is still running, skipping");
			}
		}

		/// <summary>
		/// Deletes records older than now minus MaxTimeBitmapOnDisk, which defaults to 48 hours,
		/// and then their files. The list is materialised with ToList before the loop deletes rows.
		/// </summary>
		private void RemoveOldBitmaps(BitmapDatabase database)
		{
			var removeDetailsBeforeThisTime = DateTime.UtcNow.AddTicks(-1 * this.overrideValues.MaxTimeBitmapOnDisk.Ticks);

			var numberOffilesDeleted = 0;

			foreach (var volumeSnapshotToDelete in database.GetVolumeSnapshots(removeDetailsBeforeThisTime).ToList())
			{
				// The full details are read before the record is deleted because GetBitmapPath
				// needs them afterwards. A null here means the file path cannot be built, so only
				// the record is removed.
				VolumeSnapshotDetail volumeSnapshot = database.GetVolumeSnapshot(volumeSnapshotToDelete.Value);

				try
				{
					// Each snapshot is removed in its own transaction. A failure rethrows and
					// stops the loop, leaving later snapshots for the next tick.
					this.PerformTransactionOperation<object>(database, (db) => this.RemoveOldBitmapsDoWork(db, volumeSnapshotToDelete));
				}
				catch (Exception ex)
				{
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while removing snapshot details. Rollback called.", ex);

					throw;
				}

				if (volumeSnapshot == null)
				{
					this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Skipping delete bitmap for volume snapshot system ID " + volumeSnapshotToDelete.Value +
						" as no details are available");
				}
				else
				{
					var bitmapPath = this.GetBitmapPath(volumeSnapshot);

					if (FileOp.Exists(bitmapPath))
					{
						this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting " + bitmapPath);

					    FileOp.SafeDeleteEx(bitmapPath, 60000);
					}
					else
					{
						this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping file does not exist " + bitmapPath);
					}
				}

				// Counts snapshots processed, including those whose file was missing or skipped.
				numberOffilesDeleted++;
			}

			this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Total bitmaps processed: " + numberOffilesDeleted);
		}

		/// <summary>
		/// The key is the numeric key used for deletion, and the value is the SystemId, which is
		/// used only for the log line.
		/// </summary>
		private LannotoTuple<bool, object> RemoveOldBitmapsDoWork(BitmapDatabase database, KeyValuePair<long, string> volumeSnapshotKey)
		{
			this.logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Removing snapshot PK:{0} SystemId:{1}", volumeSnapshotKey.Key, volumeSnapshotKey.Value));

			database.DeleteVolumeSnapshotDetails(volumeSnapshotKey.Key);
			
			return new LannotoTuple<bool, object>(true, null);
		}

		private void RemoveOrphanSets(BitmapDatabase database)
		{
			try
			{
				var totalSuborphanSetsDeleted = this.PerformTransactionOperation<int>(database, this.DeleteOrphanSetsDoWork);

				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Total orphan sets deleted: " + totalSuborphanSetsDeleted);
			}
			catch (Exception ex)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occured while removing orphan snapshot sets. Rollback called.", ex);
				
				throw;
			}
		}

		/// <summary>
		/// Returns false when no sets were deleted, so PerformTransactionOperation skips the commit
		/// for an empty run.
		/// </summary>
		private LannotoTuple<bool, int> DeleteOrphanSetsDoWork(BitmapDatabase database)
		{
			this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Removing orphan snapshot sets");

			var totalSuborphanSetsDeleted = database.DeleteOrphanSetSnapshots();

			return new LannotoTuple<bool, int>((totalSuborphanSetsDeleted > 0), totalSuborphanSetsDeleted);
		}

		private string GetBitmapPath(VolumeSnapshotDetail volumeSnaphot)
		{
			return this.volumeBitmapPathProvider.GetBitmapPath(volumeSnaphot);
		}

		/// <summary>
		/// Runs dbAction inside a transaction under transactionLock. It commits only when Item1 is
		/// true and returns Item2 either way. On an exception it attempts a rollback, logs a
		/// rollback failure instead of throwing it, and then rethrows the original exception.
		/// </summary>
		private TR PerformTransactionOperation<TR>(BitmapDatabase database, Func<BitmapDatabase, LannotoTuple<bool, TR>> dbAction)
		{
			lock (this.transactionLock)
			{
				using (IUnitOfWork transaction = database.StartTransaction())
				{
					try
					{
						var result = dbAction.Invoke(database);

						if (result.Item1)
						{
							transaction.Commit();
						}

						return result.Item2;
					}
					catch (Exception ex)
					{
						this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Exception while performing DB operation", ex);

						try
						{
							transaction.Rollback();
						}
						catch (Exception walex)
						{
							this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to rollback transaction", walex);
						}

						throw; //throw the original exception here
					}
				}
			}
		}

		/// <summary>
		/// Stops and releases both timers and returns the path provider to its factory. Exceptions
		/// are logged rather than thrown.
		/// </summary>
		public void Dispose()
		{
			this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping Cached Bitmaps timer");

			try
			{
				this.DisposeCachedBitmapsTimer();
				this.DisposeDiskBitmapsTimer();

				if (this.volumeBitmapPathProvider != null)
				{
					this.volumeBitmapPathProviderFactory.Release(this.volumeBitmapPathProvider);
				}
			}
			catch (Exception ex)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Exception occured during dispose: ", ex);
			}
		}

		/// <summary>
		/// Sets the timer field to null after disposing it. A second call then throws on the null
		/// field, and the catch logs that exception instead of propagating it.
		/// </summary>
		private void DisposeCachedBitmapsTimer()
		{
			try
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping Cached Bitmaps timer");

				if (this.MemoryCachedBitmapsTimer.Enabled)
				{
					this.MemoryCachedBitmapsTimer.Stop();
				}

				this.MemoryCachedBitmapsTimer.Dispose();
				this.MemoryCachedBitmapsTimer = null;
			}
			catch (Exception ex)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Exception occured during dispose cached bitmap timer: ", ex);
			}
			finally
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Cached Bitmaps timer stopped");
			}
		}

		/// <summary>
		/// Follows the same stop, dispose and null sequence as the cached-bitmaps timer, with
		/// failures logged rather than thrown.
		/// </summary>
		private void DisposeDiskBitmapsTimer()
		{
			try
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping Disk Bitmaps timer");

				if (this.DiskBitmapsTimer.Enabled)
				{
					this.DiskBitmapsTimer.Stop();
				}

				this.DiskBitmapsTimer.Dispose();
				this.DiskBitmapsTimer = null;
			}
			catch (Exception ex)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Exception occured during dispose disk bitmap timer: ", ex);
			}
			finally
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Disk Bitmaps timer stopped");
			}
		}
	}
}
