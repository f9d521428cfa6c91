/*
 * Rebuilds on local disk the deduplication databases a backup needs, driven by records in the
 * repository's tracking file. For a backup's mapping database, a record in a milestone category is
 * downloaded directly; for an interim record, the latest milestone is downloaded and the following
 * interims are merged into it through a RepositoryBackupContext. Lifetime databases take the same
 * fetch-then-merge path under a file lock that is either supplied by the caller or created and
 * released here. MakeSureLifetimesAreLatestInRealm runs that path for each lifetime record in the
 * realm, or for a given list, and uploads each lifetime whose merge reports a change.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Data;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using static Lannoto.Base.IO.FileOp;
using static Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.Categories;
using Lannoto.Providers.Deduplication.Stores.RecordBased;
using static Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile;

namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
	/// <summary>
	/// Holds only static helpers; the state they share is the set of files written under the
	/// session folders passed in.
	/// </summary>
	public class RepositoryBackupContextHelper
	{
		/// <summary>
		/// Returns the tracked record for desc.Entity at desc.BackupTimestamp, together with a
		/// local path holding a usable mapping db for that version. Interim categories are rebuilt
		/// through GetMilestoneMappingFromInterims, MappingDb and PartialMappingDb are downloaded
		/// as they are, and any other category throws InvalidOperationException. A missing record
		/// throws with the partial-mapping error code before anything is downloaded.
		/// </summary>
		public static GetMappingDbOrSimilarReturn GetMappingDbOrSimilar(Locker trackingLocker, string sessionFolder, BackupDescriptor desc, RepositoryProvider repoProvider, Telemetry telemetry)
		{
			var methodLabel = LogProviderExtension.GetTypeMethodLabel(null, MethodBase.GetCurrentMethod());
			var trackedMappingDbOrSimilarRecord = repoProvider.TrackingFile.FindTrackedMappingDbOrSimilar(desc.Entity, desc.BackupTimestamp);
			if (trackedMappingDbOrSimilarRecord == null)
			{
				//should never happen as both lifetime tracking record and associated mapping record are created
				//together at the same time.
				throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");
			}
			string actualMergedMappingDbPath;

			if (trackedMappingDbOrSimilarRecord.Category == InterimMappingDb ||
			    trackedMappingDbOrSimilarRecord.Category == PartialInterimMappingDb) // tracked version is interim => milestone version corresponding to last backup was lost
			{
				actualMergedMappingDbPath =
					GetMilestoneMappingFromInterims(trackingLocker, sessionFolder, repoProvider, desc, telemetry);
			}
			else
			{
				if (trackedMappingDbOrSimilarRecord.Category != MappingDb &&
				    trackedMappingDbOrSimilarRecord.Category != PartialMappingDb)
				{
					throw new InvalidOperationException($"{trackedMappingDbOrSimilarRecord} is invalid and not supported");
				}
				//tracked version is milestone
				desc.Logger.Trace(methodLabel, "Version is milestone...Fetching directly"); 
				//tracked version is milestone so download directly

				actualMergedMappingDbPath = Path.Combine(desc.SessionFolder , Paths.Combine(desc.SessionFolder, RealmPathProvider.GetMapDbUncompressedFilename(desc.BackupTimestamp)));
				// FileMode.Create truncates any file of the same name already in the session
				// folder, so a repeated call overwrites the earlier copy; the file is marked
				// hidden and temporary.
				using (var fs = new CompatibleFileStream(actualMergedMappingDbPath , FileMode.Create, FileAccess.ReadWrite,
					FileShare.None, FileAttrib.Hidden | FileAttrib.Temporary, desc.Logger))
				{
					repoProvider.FetchFile(trackedMappingDbOrSimilarRecord, fs, null, telemetry);
				}
			}
			desc.Logger.Trace(methodLabel,$"Fetched mapping/merged mapping db: {actualMergedMappingDbPath}");
			
			return new GetMappingDbOrSimilarReturn(){ 
				TrackedMappingDbOrSimilarRecord = trackedMappingDbOrSimilarRecord,
				ActualMergedMappingDbPath =actualMergedMappingDbPath};
		}
		
		/// <summary>
		/// Downloads the milestone that the tracking file reports as latest for the entity and
		/// backup timestamp, then merges the later interims into it. The returned path is built by
		/// the same GetTempMappingDbPath that is handed to the merge as the mapping-path callback,
		/// so the caller and the context name the file for desc.BackupTimestamp the same way.
		/// </summary>
		private static string GetMilestoneMappingFromInterims(
			Locker trackingFile,
			string sessionFolder,
			RepositoryProvider repo, BackupDescriptor desc, Telemetry telemetry)
		{
			var methodLabel = LogProviderExtension.GetTypeMethodLabel(null, MethodBase.GetCurrentMethod());
			LogProviderExtension.Trace(desc.Logger, null, MethodBase.GetCurrentMethod(), "");
			 
			desc.Logger.Trace(methodLabel,"Fetching and merging interim mapping db");
			using (var ctx = new RepositoryBackupContext(repo, desc, telemetry))
			{
				// The context is opened before the lookups and is disposed whether the method
				// returns or throws.
				var prevMilestoneVersion =
					repo.TrackingFile.GetLatestMilestoneVersion(desc.Entity, desc.BackupTimestamp);
				desc.Logger.Trace(methodLabel, $"Previous milestone version is: {prevMilestoneVersion:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
				// grab the milestone record
				var trackedMappingDbOrPartialMappingDbRecord =
					repo.TrackingFile.FindTrackedMappingDbOrPartialMappingDb(desc.Entity,prevMilestoneVersion);
				// Error code 001 means no record exists for the milestone version; code 002 below
				// means a record exists but is not in a milestone category.
				if (trackedMappingDbOrPartialMappingDbRecord == null)
				{
					throw new Exception("ALTERR_DEDUP_MAPPING_001");
				}

				if (trackedMappingDbOrPartialMappingDbRecord.Category != MappingDb &&
				    trackedMappingDbOrPartialMappingDbRecord.Category != PartialMappingDb)
				{
					//happens when list of versions are out of order with previous version being a mapping/partial mapping
					//while latest version is a variant
					throw new Exception("ALTERR_DEDUP_MAPPING_002");
				}
				desc.Logger.Trace(methodLabel, $"Fetched milestone version record");

				// download mapping for previous milestone revision
				string tempMappingDbPathOfMilestoneRevision = GetTempMappingDbPath(prevMilestoneVersion, sessionFolder);

				// This copy is temporary but not hidden, and FileMode.Create overwrites any
				// earlier download of the same milestone in this folder.
				using (var fs = new CompatibleFileStream(tempMappingDbPathOfMilestoneRevision, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileAttrib.Temporary, desc.Logger))
				{
					repo.FetchFile(trackedMappingDbOrPartialMappingDbRecord, fs,null, telemetry);
				}
				desc.Logger.Trace(methodLabel, $"Fetched milestone mapping db");
				// add required interims
				desc.Logger.Trace(methodLabel, $"Merging interims into milestone up to version {desc.BackupTimestamp}");
				// Each callback turns a version timestamp into a file path in sessionFolder, so
				// intermediate mappings and downloaded interims are placed beside the milestone
				// copy; desc.BackupTimestamp is the version the merge runs up to, as the trace
				// above states.
				ctx.MergeFollowingInterimsIntoMapping(tempMappingDbPathOfMilestoneRevision,
					mappingVersion => GetTempMappingDbPath(mappingVersion,sessionFolder),
					interimVersion => GetTempInterimDbPath(interimVersion, sessionFolder),
					desc.BackupTimestamp);
				var actualMergedMappingDbPath = GetTempMappingDbPath(desc.BackupTimestamp,sessionFolder);
				desc.Logger.Trace(methodLabel, $"Fetching and merging interim mapping db complete");
				return actualMergedMappingDbPath;
			}
		}

		/// <summary>
		/// The name comes only from the version and the folder, so a given version always maps to
		/// the same path; the merge callbacks and the callers rely on this to find each other's
		/// files.
		/// </summary>
		private static string GetTempMappingDbPath(DateTime mappingVersion, string sessionFolder)
		{
			return Path.Combine(sessionFolder, Paths.Combine(sessionFolder, RealmPathProvider.GetMapDbUncompressedFilename(mappingVersion)));
		}

		private static string GetTempInterimDbPath(DateTime interimVersion, string sessionFolder)
		{
			return Path.Combine(sessionFolder, Paths.Combine(sessionFolder, RealmPathProvider.GetInterimDbUncompressedFilename(interimVersion)));
		}

		/// <summary>
		/// Produces a local copy of the lifetime db for desc's customer, cluster and VM, brought up
		/// to date with later interims. The tracking locker must be opened with read access only,
		/// or InvalidOperationException is thrown. A supplied lifetime lock is used as it is and
		/// stays owned by the caller, with only a warning when its last access was not ReadWrite;
		/// when none is supplied, a shared read/write lock is taken on the tracked lifetime path
		/// and released in the finally block.
		/// </summary>
		public static string GetLifetimeUpdatedFromInterims(
			Locker trackingFileLocker,
			FileLocker lifetimeFileLock,
			string sessionFolder,
			Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.BackupDescriptor desc,
			Providers.RepositoryProvider repoProvider, Telemetry telemetry)
		{
			var methodLabel = LogProviderExtension.GetTypeMethodLabel(null, MethodBase.GetCurrentMethod());
			string tempLifetimeDbPath = null;
			// Set to true only when this method creates the lock, so the finally block never
			// disposes a lock that belongs to the caller.
			bool disposelockAtEnd = false;
			try
			{
				var trackedLifetimeDbRecord =
					repoProvider.TrackingFile.FindTrackedLifetimeDb(desc.CustomerId, desc.ClusterId, desc.VmId);
				if (trackedLifetimeDbRecord == null)
				{
					//should never happen as both lifetime listing record and associated lifetime record are created
					//together at the same time.
					throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");
				}
				var actualLifetimePath = trackedLifetimeDbRecord.GetFilePath(repoProvider.SelectedRealmPathProvider);

				if (trackingFileLocker.FileAccess != FileAccess.Read)
				{
					throw new InvalidOperationException(
						"Invalid tracking file locker access: " + trackingFileLocker.FileAccess);
				}
				//we need to create the lock ourselves
				if (lifetimeFileLock == null)
				{
					lifetimeFileLock = repoProvider.CreateFileLocker(actualLifetimePath, true);
					lifetimeFileLock.LockAllowSharedReadWrite(Lannoto.Contracts.Data.DataTransfer.Constants.DedupFileLockLongTimeout);
					disposelockAtEnd = true;
				}
				else if (lifetimeFileLock.LastLockParams.FileAccess != FileAccess.ReadWrite)
				{
					LogProviderExtension.TraceWarning(
						desc.Logger, null,
						MethodBase.GetCurrentMethod(), 
						$"File lock may block other operations: {lifetimeFileLock.LastLockParams.FileAccess}");
				}
				
				// The merge is given the path of the downloaded file, and that same path is
				// returned, so the fetch has to run first. The merge's bool result is not used
				// here.
				tempLifetimeDbPath = FetchLifetimeDb(lifetimeFileLock, sessionFolder, desc,  repoProvider, telemetry);
				MergeFollowingInterimsIntoLifetime(trackingFileLocker, tempLifetimeDbPath, sessionFolder, repoProvider, desc, telemetry);
				
			}
			finally
			{
				if (disposelockAtEnd)
				{
					lifetimeFileLock.Dispose();
				}
			}
			// Reached only when both steps succeed; on an exception, the lock this method owns is
			// released and the exception propagates.
			desc.Logger.Trace(methodLabel, $"Fetched lifetime/merged lifetime db: {tempLifetimeDbPath}");
			return tempLifetimeDbPath;
		}

		/// <summary>
		/// Overload for callers that will not upload the result, so the fetched checksum is
		/// dropped.
		/// </summary>
		private static string FetchLifetimeDb(FileLocker lifetimeLocker, string sessionFolder
		, Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.BackupDescriptor desc, RepositoryProvider repoProvider, Telemetry telemetry)
		{
			byte[] fetchedLifetimeChecksum;
			return FetchLifetimeDb(lifetimeLocker, sessionFolder, desc.CustomerId, desc.ClusterId, desc.VmId,
				repoProvider, telemetry, out fetchedLifetimeChecksum);
		}
		
		/// <summary>
		/// Downloads into the fixed name Lifetime.altdb with FileMode.CreateNew, so opening the
		/// file throws if an earlier fetch left one in the folder; callers need a fresh folder for
		/// each fetch. The checksum returned by the repository is passed out so that a later upload
		/// can be made against it.
		/// </summary>
		private static string FetchLifetimeDb(FileLocker lifetimeLocker, string sessionFolder
		, string customerId, string clusterId, string vmId, RepositoryProvider repoProvider, Telemetry telemetry,out byte[] fetchedLifetimeChecksum)
		{
			// download from tracker, temp version: should be available, since we added it in the beginning
			var tempLifetimeDbPath = Path.Combine(sessionFolder, Paths.Combine(sessionFolder, Path.GetFileName("Lifetime.altdb")));
			using (var fs = new CompatibleFileStream(tempLifetimeDbPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileAttrib.Temporary, repoProvider.Logger))
			{
				fetchedLifetimeChecksum = repoProvider.FetchTrackedLifetimeDatabase(customerId, clusterId, vmId, fs, lifetimeLocker, telemetry);
			}
			return tempLifetimeDbPath;
		}
		
		/// <summary>
		/// Same as the overload above, keyed by an EntityIdentifier instead of separate customer,
		/// cluster and VM ids.
		/// </summary>
		private static string FetchLifetimeDb(FileLocker lifetimeLocker, string sessionFolder
		, EntityIdentifier entity, RepositoryProvider repoProvider, Telemetry telemetry,out byte[] fetchedLifetimeChecksum)
		{
			// download from tracker, temp version: should be available, since we added it in the beginning
			var tempLifetimeDbPath = Path.Combine(sessionFolder, Paths.Combine(sessionFolder, Path.GetFileName("Lifetime.altdb")));
			using (var fs = new CompatibleFileStream(tempLifetimeDbPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileAttrib.Temporary, repoProvider.Logger))
			{
				fetchedLifetimeChecksum = repoProvider.FetchTrackedLifetimeDatabase(entity, fs, lifetimeLocker, telemetry);
			}
			return tempLifetimeDbPath;
		}

		/// <summary>
		/// Returns the context's result; MakeSureLifetimesAreLatestInRealm treats true as meaning
		/// the lifetime was merged and changed and therefore needs uploading.
		/// </summary>
		private static bool MergeFollowingInterimsIntoLifetime(
			Locker trackingFile,
			string tempLifetimeDbPath,
			string sessionFolder,
			RepositoryProvider repo, Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.BackupDescriptor desc, Telemetry telemetry)
		{
			var methodLabel = LogProviderExtension.GetTypeMethodLabel(null, MethodBase.GetCurrentMethod());
			desc.Logger.Trace(methodLabel, "Possibly merging interim mapping db/s into lifetime");
			using (var ctx = new RepositoryBackupContext(repo, desc, telemetry))
			{
				return ctx.MergeFollowingInterimsIntoLifetime(tempLifetimeDbPath,
					interimVersion => GetTempInterimDbPath(interimVersion, sessionFolder));
			}
		}
		
		/// <summary>
		/// For callers that hold only an entity: builds a minimal BackupDescriptor with the backup
		/// timestamp set to DateTime.MinValue, the repository's selected realm id, the given
		/// session folder and logger, and the operation type cast by number to the other enum.
		/// </summary>
		private static bool MergeFollowingInterimsIntoLifetime(
			Locker trackingFile,
			string tempLifetimeDbPath,
			string sessionFolder,
			RepositoryProvider repo, EntityIdentifier entity, Telemetry telemetry, JobOperationType operationType, ILogProvider logger)
		{
			// SpecifyKind only tags the value as UTC; the ticks stay at DateTime.MinValue.
			var backupTimestamp = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
			
			// The job operation types of Lannoto.Contracts and of Vmb share their numbers.
			var desc = new Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.BackupDescriptor(null, repo.SelectedRealmId, backupTimestamp, entity, sessionFolder, null ,logger, (Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType)operationType);
			return MergeFollowingInterimsIntoLifetime(trackingFile, tempLifetimeDbPath, sessionFolder, repo, desc, telemetry);
		}

		/// <summary>
		/// Ensures that all plans are consistent after an operation by making sure the permanent lifetimes are in sync.
		/// </summary>
		/// <param name="checkForAbort">if specified, this function will be notified after starting to process each VM with an
		/// action callback. The calling code can use this opportunity to abort the process.</param>
		public static void MakeSureLifetimesAreLatestInRealm(
			Locker trackingFileLocker,
			string sessionFolder,
			RepositoryProvider repoProvider, Telemetry telemetry, JobOperationType operationType, ILogProvider logger
			
			, IList<FileLocker> lifetimeLockers = null
			,IList<Record> vmRecords = null
			,Action checkForAbort= null)
		{
			var methodLabel = LogProviderExtension.GetTypeMethodLabel(null, MethodBase.GetCurrentMethod());
			// The try/finally keeps StartRegion and EndRegion paired even when a VM fails or the
			// abort callback throws.
			try
			{
				logger.StartRegion(methodLabel, "Update lifetimes in BL");
				if (repoProvider.SelectedRealmPathProvider == null)
					throw new InvalidOperationException("RepositoryProvider selected realm is empty");

				logger.Trace(methodLabel, $"Making sure all entities have an updated lifetime");

				// All per-VM work uses this vml subfolder. It is emptied and recreated before each
				// VM so that the CreateNew in FetchLifetimeDb never finds an earlier
				// Lifetime.altdb.
				var lifetimeSessionFolder = Paths.Combine(sessionFolder, "vml");
				
				// document all real VMs   
				var vmsInTarget = vmRecords??GetVmsInRealm(trackingFileLocker);
				
				// When vmRecords is given, it replaces the scan of the tracking file; an empty
				// list processes nothing, and only the cleanup below runs.
				foreach(var vm in vmsInTarget)
				{
					// The callback is invoked at the start of each VM and again after the merge
					// but before any upload; an exception it throws leaves the loop through the
					// using block and the finally block.
					checkForAbort?.Invoke();
					
					if (FolderOp.Exists(lifetimeSessionFolder))
					{
						FolderOp.Delete(lifetimeSessionFolder);
					}
					FolderOp.Create(lifetimeSessionFolder);

					// Assumes each record's Payload is a VmIdPayload; any other payload throws
					// InvalidCastException here.
					var id = ((VmIdPayload)vm.Payload).Entity;
					logger.Trace(methodLabel, $"Processing {id}");
					var lifetimepath = vm.GetFilePath(repoProvider.SelectedRealmPathProvider);

					// When lifetimeLockers is given, the lock whose path matches is used, and a
					// missing match throws; when it is null, the factory creates an exclusive lock
					// for this VM.
					using (var lifetimeLocker = new LockerHelper<FileLocker>(GetFileLocker(lifetimeLockers,lifetimepath) , ()=>CreateLifetimeLocker(repoProvider, lifetimepath) ))
					{
						// This runs for every VM processed, whether or not its lifetime turns out
						// to need an update.
						repoProvider.DeleteLastSuccessfulBackupInfo(id);

						byte[] fetchedLifetimeChecksum;
						var fetchedLifetime = FetchLifetimeDb(lifetimeLocker.Locker, lifetimeSessionFolder, id, repoProvider, telemetry , out fetchedLifetimeChecksum);
						
						var updated = MergeFollowingInterimsIntoLifetime(
							trackingFileLocker, 
							fetchedLifetime,
							lifetimeSessionFolder, 
							repoProvider,
							id, telemetry, operationType, logger);

						checkForAbort?.Invoke();

						// The upload happens only when the merge reported a change. It reuses the
						// lock and the checksum obtained at fetch time and reports to a new
						// Telemetry object rather than the one passed in.
						if (updated)
						{
							logger.Trace(methodLabel, $"Entity: {id} Uploading lifetime as it has been merged and updated");
							using (var fs = new CompatibleFileStream(fetchedLifetime, FileMode.Open,
								FileAccess.ReadWrite, FileShare.ReadWrite, FileAttrib.Temporary | FileAttrib.Hidden, logger))
							{
								repoProvider.PutLifetimeDatabase(id, fs, false, lifetimeLocker.Locker,
									fetchedLifetimeChecksum, new Telemetry());
							}
							logger.Trace(methodLabel, $"Merged lifetime upload done");
						}
						else
						{
							logger.Trace(methodLabel, $"Entity: {id} lifetime has not been merged and updated. Update not required");
						}
					}
				}

				// Final cleanup runs only when the loop completes; an exception leaves the vml
				// folder on disk until the next call recreates it.
				if (FolderOp.Exists(lifetimeSessionFolder))
				{
					FolderOp.Delete(lifetimeSessionFolder);
				}
			}
			finally
			{
				logger.EndRegion(methodLabel, "Update lifetimes in BL");
			}
		}

		/// <summary>
		/// Treats each tracking record in the LifetimeDb category as one VM to process.
		/// </summary>
		private static IList<Record> GetVmsInRealm(Locker trackingFileLocker)
		{
			return trackingFileLocker.UpdateAndReadAll().Where(rec=> rec.Category == Categories.LifetimeDb).ToList();
		}

		/// <summary>
		/// A null list means the caller supplied no locks and returns null, so the LockerHelper
		/// falls back to its factory. Paths are compared ordinal and case-insensitive, and a
		/// non-null list without a match throws.
		/// </summary>
		private static FileLocker GetFileLocker(IList<FileLocker> locks, string fullPath)
		{
			if (locks == null)
				return null;

			var lok = locks.FirstOrDefault(x => string.Equals(fullPath, x.FilePath, StringComparison.OrdinalIgnoreCase));
			if (lok == null)
				throw new InvalidOperationException("could not find associated lock for file: " + fullPath);
			return lok;
		}

		/// <summary>
		/// Takes an exclusive lock with the configured long timeout, whereas
		/// GetLifetimeUpdatedFromInterims takes a shared read/write lock when it creates its own.
		/// </summary>
		private static FileLocker CreateLifetimeLocker(RepositoryProvider repoProvider, string lifetimepath)
		{
			var lifetimeLocker = repoProvider.CreateFileLocker(lifetimepath, true);
			lifetimeLocker.LockExclusive(repoProvider.ConfigurationProvider.DedupFileLockLongTimeout);
			return lifetimeLocker;
		}
	}
}
