/*
 * Manages one entity's local working folder for a backup-style session: it resolves paths, keeps a
 * JSON integrity marker, fetches or creates the lifespan database and uploads mapping, interim and
 * lifespan files to the store. The path provider picked in the constructor from the session type
 * backs every path it hands out. The marker and lifespanFileSite tie the steps together.
 * StartWorkingFolderOperation writes the marker with an empty id, FetchOrCreateLifespanDatabase
 * sets lifespanFileSite, and EndWorkingFolderSuccessfulOperation needs that site before it writes
 * a fresh id both locally and to the integrity manager. CheckInSyncWithBackupLocation and
 * IsMilestoneRequired then compare those two ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Utils;

namespace Lannoto.Store.Foundation.Providers
{
	/// <summary>
	/// Its IRealmPathProvider members forward to LocalPathProvider, except GetLockFilePath, which
	/// throws.
	/// </summary>
	public class LocalFolderManager : ILocalFolderManager, IRealmPathProvider, ILocalFolderCache
	{
		private readonly EntityIdentifier entity;
		/// <summary>
		/// Set by FetchOrCreateLifespanDatabase. EndWorkingFolderSuccessfulOperation,
		/// PutLifespanDatabase and NullifyLifespanBackupLocationChecksum throw
		/// InvalidOperationException while it is still null.
		/// </summary>
		private FileSite lifespanFileSite;
		private readonly IStore store;
		/// <summary>
		/// In-memory copy of the integrity marker file. A LastSuccessfulBackupId of Guid.Empty
		/// means an operation started but never ended successfully.
		/// </summary>
		private WorkingFolderInfo workingFolderInfo;
		/// <summary>
		/// Filled by CheckInSyncWithBackupLocation and reused by
		/// EndWorkingFolderSuccessfulOperation, which updates and stores the same object.
		/// </summary>
		private LastSuccessfulBackupInfo lastSuccessfulBackupInfo;
		private readonly bool mergeInterimsSuppressCheckValidBoundaries;
		private string cachedEntityFolder;
		private readonly Action actionAfterLocking;

		private readonly ILocalFolderProvider localFolderProvider;
		private readonly IRealmInfoProvider realmInfoProvider;
		private readonly IWorkingFolderIntegrityManager workingFolderIntegrityManager;

		public LocalFolderManager(IRealmInfoProvider realmInfoProvider, ILocalFolderProvider localFolderProvider, IStore store, IWorkingFolderIntegrityManager workingFolderIntegrityManager, SessionContext context, EntityIdentifier entity, bool mergeInterimsSuppressCheckValidBoundaries)
		{
			// The session type is validated before any field is assigned, so an unsupported
			// session leaves no half-built instance.
			if (!context.SessionDescriptor.SessionType.IsEntitySession())
			{
				throw  new NotSupportedException(string.Format("Session type {0} not supported", context.SessionDescriptor.SessionType));
			}
			
			this.realmInfoProvider = realmInfoProvider;
			this.localFolderProvider = localFolderProvider;
			this.store = store;
			this.workingFolderIntegrityManager = workingFolderIntegrityManager;
			this.entity = entity;
			this.mergeInterimsSuppressCheckValidBoundaries = mergeInterimsSuppressCheckValidBoundaries;

			// Backup and CDP_CONTINUOUS_SESSION resolve paths under the local realm. Every other
			// entity session type uses the temp realm, so EntityFolder and all database paths move
			// with this choice.
			LocalPathProvider = context.SessionDescriptor.SessionType == SessionType.Backup || context.SessionDescriptor.SessionType == SessionType.CDP_CONTINUOUS_SESSION ? localFolderProvider.LocalRealmPathProvider : localFolderProvider.TempRealmPathProvider;
		}

		public IRealmPathProvider LocalPathProvider { get; private set; }

		public string EntityFolder
		{
			get
			{
				// The first non-null result is cached. A null from the provider is asked for again
				// on every access.
				if (cachedEntityFolder == null)
				{
					cachedEntityFolder = LocalPathProvider.GetEntityFolder(entity);
				}
				return cachedEntityFolder;
			}
		}

		public string TempFolderToPurge
		{
			get{ return localFolderProvider.SessionTempFolder; }
		}

		public string GetMappingDbPath(DateTime timestamp)
		{
			return LocalPathProvider.GetMappingDbPath(entity, timestamp);
		}

		public string GetInterimDbPath(DateTime timestamp)
		{
			return LocalPathProvider.GetInterimDbPath(entity, timestamp);
		}

		void LoadWorkingFolderInfo()
		{
			var integrityCheckPath = LocalPathProvider.GetIntegrityCheckPath(entity);
			Tracer.Info("Loading: " + integrityCheckPath, this);
			// Read or parse failures propagate to CheckWorkingFolderIntegrity, which turns them
			// into false.
			workingFolderInfo = JsonSerializerHelper.DeserializeFromFile<WorkingFolderInfo>(integrityCheckPath);
			Tracer.Info("Loaded", this);
		}

		void SaveWorkingFolderInfo()
		{
			var integrityCheckPath = LocalPathProvider.GetIntegrityCheckPath(entity);
			Tracer.Info("Saving: " + integrityCheckPath, this);
			// FileMode.Create replaces any earlier marker instead of appending to it.
			JsonSerializerHelper.SerializeToFile(workingFolderInfo, integrityCheckPath, FileMode.Create);
			Tracer.Info("Saved", this);
		}

		public bool CheckWorkingFolderIntegrity()
		{
			try
			{
				LoadWorkingFolderInfo();

				// An empty id is thrown into the catch below, so an unfinished operation gives
				// false just like a missing or unreadable marker.
				if (workingFolderInfo.LastSuccessfulBackupId.Equals(Guid.Empty))
				{
					throw new ApplicationException("Working folder info indicates an unfinished operation");
				}

				return true;
			}
			catch (Exception ex)
			{
				Tracer.Warn("Integrity check failed", ex, this);
				return false;
			}
		}

		public bool CheckInSyncWithBackupLocation()
		{
			try
			{
				// The marker is loaded from disk only when nothing is held in memory yet.
				// Otherwise the held value is compared as-is, without the empty-id check.
				if (workingFolderInfo == null && !CheckWorkingFolderIntegrity())
				{
					return false;
				}

				lastSuccessfulBackupInfo = workingFolderIntegrityManager.FetchLastSuccessfulBackupInfo(entity);

				// Example: local id A and repository id A log success and return true. Repository
				// id B throws, and the catch returns false.
				if (workingFolderInfo.LastSuccessfulBackupId.Equals(lastSuccessfulBackupInfo.LastSuccessfulBackupId))
				{
					Tracer.Info("Integrity check succeeded", this);
				}
				else
				{
					throw new ApplicationException(string.Format("LastSuccessfulBackupId mismatch: Working={0} Repo={1}", workingFolderInfo.LastSuccessfulBackupId, lastSuccessfulBackupInfo.LastSuccessfulBackupId));
				}

				return true;
			}
			catch (Exception ex)
			{
				Tracer.Warn("Integrity check failed", ex, this);
				return false;
			}
		}

		public void StartWorkingFolderOperation()
		{
			// The id is cleared before any work so that an interrupted operation leaves the marker
			// flagged and the integrity check fails.
			if (workingFolderInfo == null)
			{
				workingFolderInfo = new WorkingFolderInfo();
			}
			else
			{
				workingFolderInfo.LastSuccessfulBackupId = Guid.Empty;
			}

			// CreateDirectory does nothing when the folder exists. It makes sure the entity folder
			// is there before the marker is written.
			Directory.CreateDirectory(EntityFolder);

			SaveWorkingFolderInfo();
		}

		/// <summary>
		/// Returns the new id that was written to both the repository record and the local marker.
		/// </summary>
		public Guid EndWorkingFolderSuccessfulOperation(DateTime version, bool isMilestone)
		{
			if (workingFolderInfo == null)
			{
				workingFolderInfo = new WorkingFolderInfo();
			}

			if (lastSuccessfulBackupInfo == null)
			{
				lastSuccessfulBackupInfo = new LastSuccessfulBackupInfo();
			}

			// Checked before anything is persisted, so a missing lifespan site leaves both records
			// untouched.
			if (lifespanFileSite == null)
			{ // this will not happen unless somebody switches operations around (from purge to backup)
				throw new InvalidOperationException("Lifespan file site not initialized");
			}

			workingFolderIntegrityManager.SaveFileSite(lifespanFileSite);
			// The repository record is written before the local marker. If the local save fails,
			// the local marker still holds the empty id from StartWorkingFolderOperation and the
			// folder reads as unfinished.
			workingFolderInfo.LastSuccessfulBackupId = Guid.NewGuid();

			lastSuccessfulBackupInfo.LastSuccessfulBackupId = workingFolderInfo.LastSuccessfulBackupId;
			// LastSuccessfulMilestone moves only for milestone operations. Other operations change
			// just the id.
			if (isMilestone)
			{
				lastSuccessfulBackupInfo.LastSuccessfulMilestone = version;
				Tracer.Info(string.Format("Updated last successful milestone to {0}", version), this);
			}

			workingFolderIntegrityManager.PutLastSuccessfulBackupInfo(entity, lastSuccessfulBackupInfo);

			SaveWorkingFolderInfo();

			// Cleanup runs after both records are saved, and its failures are only logged, so the
			// id is still returned.
			CleanupAfterSuccessfulOperation(version);

			return workingFolderInfo.LastSuccessfulBackupId;
		}

		/// <summary>
		/// Keeps only the mapping file of the given version. Interims of any timestamp and mappings
		/// of other timestamps are deleted, and files that do not parse as mapping files are
		/// counted as skipped.
		/// </summary>
		void CleanupAfterSuccessfulOperation(DateTime version)
		{
			Tracer.Info("Cleaning up entity folder", this);
			try
			{
				int deleted = 0;
				int skipped = 0;

				// Ensure all returned paths are normalized so we can reliably compare it.
				var filenames = Directory.EnumerateFiles(EntityFolder).Select(PathHelpers.NormalizePath);

				foreach (string filename in filenames)
				{
					FileMetadata fileInfo;
					if (LocalFolderPathParser.TryParseMappingFileMetadata(filename, entity.EntityType, out fileInfo))
					{
						// Example: for version 10:00, a milestone map at 10:00 is kept, a map at
						// 09:00 is deleted and an interim at 10:00 is deleted.
						if (((EntityTimestampPayload)fileInfo.Payload).Timestamp != version || fileInfo.Category == FileCategory.Map_Interim)
						{
							Tracer.Info("Deleting: " + filename, this);
							try
							{
								File.Delete(filename);
								deleted++;
							}
							catch (Exception ex)
							{
								// Unlike the lifespans case this is not an error as there may be open files that can't be deleted
								// the effect is that the client will keep using some older version of the file
								Tracer.Warn("Failed", ex, this);
								skipped++;
							}
						}
						else
						{
							skipped++;
						}
					}
					else
					{
						skipped++;
					}
				}

				Tracer.Info(string.Format("Deleted {0} files (skipped {1}).", deleted, skipped), this);
			}
			catch (Exception ex)
			{
				Tracer.Warn("Cleanup failed", ex, this);
			}
		}

		public string GetLifespanDBPath()
		{
			return LocalPathProvider.GetLifespanDBPath(entity);
		}

		/// <summary>
		/// With no previous version this is a first backup and nothing is rebuilt. Otherwise a
		/// rebuild is needed unless the stored LastBackupVersionUtc equals the previous or current
		/// version.
		/// </summary>
		private bool RequiredRebuildLifespan(string lifespanPath, DateTime? previousBackupVersion, DateTime? currentBackupVersion)
		{
			var isRebuildRequired = true;
			if (!previousBackupVersion.HasValue)
			{
				return false;
			}
			using (var lifespanDatabase = new LifespanDatabase(lifespanPath))
			{
				// Example: previous v0, current v1, stored v1 gives no rebuild. A stored value
				// that is null, or equal to neither version, gives a rebuild.
				lifespanDatabase.Open(FileMode.Open);

				// If the lifespan is already brought forward to the new version and the new version differs from the previous version we copied from the backup location then we verified that we don't need to rebuild the lifespan again.
				// 1. v1 currentBackupVersion == lastBackupVersionUtc (The lifespan was already built to the correct state since the cloud copy is already at version v1)
				// 2. v1 previousBackupVersion != currentBackupVersion. Yes, it differs indeed and we get into the following if clause to check if lastBackupVersionUtc == currentBackupVersion we know the cloud was brought forward with v1 and the version in local working folder is v1 so we are OK
				if (lifespanDatabase.LastBackupVersionUtc != null && (lifespanDatabase.LastBackupVersionUtc == previousBackupVersion || (currentBackupVersion != null && lifespanDatabase.LastBackupVersionUtc == currentBackupVersion)))
					isRebuildRequired = false;

				lifespanDatabase.Release();
			}
			
			return isRebuildRequired;
		}

		private void DownloadLifespan(FileSite fileSite, DateTime? previousBackupVersion, bool updateLifespan, CdpBackupType cdpBackupType, DateTime? currentBackupVersion, CancellationToken cancellationToken)
		{
			if (fileSite == null)
				throw new ArgumentNullException("fileSite");
			if (fileSite.FileInfo == null)
				throw new ArgumentNullException("FileInfo");
			if (string.IsNullOrEmpty(fileSite.TemporaryFileLocationPath))
				throw new ArgumentNullException(fileSite.TemporaryFileLocationPath);
				
			// The rebuild check below opens the database at TemporaryFileLocationPath, so the
			// fetch has to finish first.
			var fetched = store.FetchFile(fileSite, cancellationToken, false, null);
			Tracer.Info(string.Format("Lifespan downloaded: {0}", fetched), this);

			var lifespanRebuild = RequiredRebuildLifespan(fileSite.TemporaryFileLocationPath, previousBackupVersion, currentBackupVersion);
			if (lifespanRebuild)
			{
				Tracer.Info("Rebuild of lifespan is required.", this);
				// previousBackupVersion.Value is safe here because RequiredRebuildLifespan returns
				// false when it has no value. The upload happens only when the rebuild reports
				// true and the caller asked for updateLifespan.
				if(store.RebuildLifespan(LocalPathProvider, entity, previousBackupVersion.Value, cancellationToken) && updateLifespan)
				{
					Tracer.Info("Interims were merged into local lifespan copy and upload lifespan was requested", this);
					// we changed the lifespan - touch last successful operation
					workingFolderIntegrityManager.TouchLastSuccessfulBackupInfo(entity);
					
					UploadLifespanDatabase(fileSite, cancellationToken);
				}
			}
		}   

		public void FetchOrCreateLifespanDatabase(CdpBackupType cdpBackupType, DateTime? previousBackupVersion, CancellationToken cancellationToken, DateTime? currentBackupVersion = null, bool updateLifespan = false)
		{
			var lifespanPath = GetLifespanDBPath();
			Directory.CreateDirectory(Path.GetDirectoryName(lifespanPath));

			// A null result means the backup location has no lifespan, which is handled as a first
			// backup.
			FileMetadata existingBackupLifespan = realmInfoProvider.GetLifespan(entity);

			if (existingBackupLifespan != null) // the lifespan db exists on the working folder and on the backup location
			{
				// Order of preference: the site already held, then the persisted site from the
				// integrity manager, then a new site marked NonExistent.
				if (lifespanFileSite == null)
				{
					lifespanFileSite = workingFolderIntegrityManager.LoadFileSite(existingBackupLifespan);
				}

				if (lifespanFileSite == null)
				{
					lifespanFileSite = new FileSite { TemporaryFileLocationPath = lifespanPath, FileInfo = existingBackupLifespan, FileState = FileState.NonExistent };
				}
				else
				{
					Tracer.Info("FileSite, backup location checksum : " + (lifespanFileSite.BackupLocationFileChecksum == null ? "null" : BitConverter.ToString(lifespanFileSite.BackupLocationFileChecksum)), this);
				}

				DownloadLifespan(lifespanFileSite, previousBackupVersion, updateLifespan, cdpBackupType, currentBackupVersion, cancellationToken);
			}
			else // the lifespan db doesn't exist on the backup location and doesn't exist in the working folder either, this is a first backup
			{
				// A previous backup version with no lifespan at the backup location is
				// inconsistent, so this throws instead of starting from empty.
				if (previousBackupVersion.HasValue)
				{
					Tracer.Error(String.Format("Lifespan missing from backup location (previousBackupVersion: {0})",previousBackupVersion),this);
					throw new StoreFileNotFoundException("Lifespan missing from backup location");
				}

				Tracer.Info("Creating Lifespan DB at: " + lifespanPath, this);
				// A leftover local file is removed because FileMode.CreateNew throws when the file
				// already exists.
				if (File.Exists(lifespanPath))
				{
					Tracer.Info("Deleting " + lifespanPath, this);
					File.Delete(lifespanPath);
				}

				using (var newDb = new LifespanDatabase(lifespanPath))
				{
					newDb.Open(FileMode.CreateNew);
				}

				var lifespanMetadata = new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity));
				// The new site is only remembered here. It reaches the backup location through
				// PutLifespanDatabase or EndWorkingFolderSuccessfulOperation.
				lifespanFileSite = new FileSite { TemporaryFileLocationPath = lifespanPath, FileInfo = lifespanMetadata, FileState = default(FileState) };
			}

		}

		public void PutLifespanDatabase(CancellationToken cancellationToken)
		{
			// Needs a prior FetchOrCreateLifespanDatabase call, which sets lifespanFileSite.
			if (lifespanFileSite != null)
			{
				UploadLifespanDatabase(lifespanFileSite, cancellationToken);
			}
			else
			{
				throw  new InvalidOperationException("Lifespan was not loaded, cannot be uploaded");
			}
			
		}

		internal void UploadLifespanDatabase(FileSite fileSite, CancellationToken cancellationToken)
		{
			// The site is saved after the upload, so the persisted site reflects the state after
			// PutFile.
			UploadFileToBackupLocation(fileSite, cancellationToken);
			workingFolderIntegrityManager.SaveFileSite(fileSite);
		}

		public string FetchMappingDatabaseIfNotFound(DateTime version, CancellationToken cancellationToken, IRealmPathProvider pathProvider = null)
		{
			// Without an explicit path provider, the session's LocalPathProvider is used.
			return store.FetchMappingDatabaseIfNotFound(mergeInterimsSuppressCheckValidBoundaries, pathProvider ?? LocalPathProvider, entity, version, cancellationToken);
		}   

		public string FetchMappingDatabase(FileMetadata versionMetadata, CancellationToken cancellationToken)
		{
			return store.FetchMappingDatabase(mergeInterimsSuppressCheckValidBoundaries, LocalPathProvider, versionMetadata, cancellationToken);
		}

		public void PutMappingDatabase(DateTime version, CancellationToken cancellationToken)
		{
			var payload = new EntityTimestampPayload(entity, version);
			// Same steps as PutInterimDatabase, except for the Map_Milestone category and the
			// mapping database path.
			var metadata = new FileMetadata(FileCategory.Map_Milestone, payload);
			var path = GetMappingDbPath(version);
			var fileSite = new FileSite { TemporaryFileLocationPath = path, FileInfo = metadata };
			
			UploadFileToBackupLocation(fileSite, cancellationToken);
		}

		public void PutInterimDatabase(DateTime version, CancellationToken cancellationToken)
		{
			var payload = new EntityTimestampPayload(entity, version);
			var metadata = new FileMetadata(FileCategory.Map_Interim, payload);
			var path = GetInterimDbPath(version);
			var fileSite = new FileSite { TemporaryFileLocationPath = path, FileInfo = metadata };
			
			UploadFileToBackupLocation(fileSite, cancellationToken);
		}

		// this method is useful for cases when you need to NOT upload lifespan to the backup location, but are also sure the file needs to be uploaded - for example when you swap mapping DB with another version we do not need updated lifespan checksum,
		// when we use the file in some different operation, we need the checksum to match
		public void NullifyLifespanBackupLocationChecksum()
		{
			// Built only for the log and exception messages.
			var fileInfo = new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity));

			if (lifespanFileSite == null)
			{
				throw  new InvalidOperationException(string.Format("Cannot NullifyBackupLocationChecksum for {0}", fileInfo));
			}
			// Only the clone's checksum is replaced and persisted. The in-memory lifespanFileSite
			// keeps its own checksum.
			var fileSite = lifespanFileSite.Clone();
			
			fileSite.BackupLocationFileChecksum = new byte[16];
			workingFolderIntegrityManager.SaveFileSite(fileSite);
			Tracer.Info(string.Format("Updated FileSite for {0}", fileInfo), this);
		}
		public void UploadFileToBackupLocation(FileSite fileSite, CancellationToken cancellationToken)
		{
			// FileMode.Open raises an error if the local file is missing. FileShare.Read lets
			// other readers keep the file open during the upload.
			using (var fileStream = new FileStream(fileSite.TemporaryFileLocationPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				store.PutFile(fileSite, fileStream, cancellationToken, false, actionAfterLocking, null);
			}
		}

		public void DeleteEntityFolder()
		{
			localFolderProvider.PurgeEntityFolder(entity);
		}

		public void SaveVmDetails(string vmName, string vmClusterId, string vmHostId, string vmHostName)
		{
			// Every failure, including a missing entity folder, is logged and swallowed, so saving
			// VM details never throws.
			try
			{
				Tracer.Info("Updating working folder vm details", this);
				if (EntityFolder == null)
				{                          
					throw new InvalidOperationException("EntityFolder is not set yet");
				}

				// Each non-empty value becomes an empty marker file named after the sanitized
				// value plus a fixed suffix.
				SaveVmDetailsFile(vmName, ".details.dat");
				SaveVmDetailsFile(vmClusterId, ".details_cluster.dat");
				SaveVmDetailsFile(vmHostId, ".details_host.dat");
				SaveVmDetailsFile(vmHostName, ".details_host_name.dat");
			}
			catch (Exception ex)
			{
				Tracer.Warn("Failed to save vm details", ex, this);
			}
		}

		private void SaveVmDetailsFile(string name, string extension)
		{
			// Null or empty values write nothing. An existing file is left unchanged, and
			// otherwise a zero-length file is created.
			if (!String.IsNullOrEmpty(name))
			{
				var nameFile = name.SanitizeFilename() + extension;
				var detailsFileName = Path.Combine(EntityFolder, nameFile);

				if (File.Exists(detailsFileName)) 
				{
					return;
				}

				using (new FileStream(detailsFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))	
				{
				}
			}
		}

		#region Forward IRealmPathProviderMethods

		public string RealmPath
		{
			get { return LocalPathProvider.RealmPath; }
		}

		public string MetadataPath
		{
			get { return LocalPathProvider.MetadataPath; }
		}

		public string EntityPath
		{
			get { return LocalPathProvider.EntityPath; }
		}

		public string DataFolder
		{
			get { return LocalPathProvider.DataFolder; }
		}

		public string GetFilePath(FileMetadata fileInfo)
		{
			return LocalPathProvider.GetFilePath(fileInfo);
		}

		public string GetFileDirectory(FileMetadata fileInfo)
		{
			return LocalPathProvider.GetFileDirectory(fileInfo);
		}
		public string GetLockFilePath(FileMetadata fileInfo)
		{
			// Lock file paths are not provided by this local folder view.
			throw new NotSupportedException();
		}

		#endregion

		#region Local folder data

		public void LogEntityFolder(string additionalLogInfo)
		{
			// Listing is skipped when either the provider or the entity is missing.
			if (LocalPathProvider != null && entity != null)
			{
				ExtendedTrace.DebugLogFileList(EntityFolder, additionalLogInfo);
			}
		}

		public void SaveDataToEntityFolder<T>(T data, string filename)
		{
			if (string.IsNullOrWhiteSpace(filename))
			{
				throw new ArgumentNullException(filename);
			}
			var filePath = Path.Combine(EntityFolder, filename);
			Tracer.Info("Saving " + data.GetType().Name + ": " + filePath, this);

			// The folder is created on demand, unlike in SaveVmDetailsFile, which relies on the
			// folder existing.
			if (!Directory.Exists(EntityFolder))
			{
				Directory.CreateDirectory(EntityFolder);
			}
			// FileMode.Create overwrites earlier data saved under the same filename.
			JsonSerializerHelper.SerializeToFile(data, filePath, FileMode.Create);
			Tracer.Info("Saved", this);
		}

		public T LoadDataFromEntityFolder<T>(string filename)
		{
			var path = Path.Combine(EntityFolder, filename);
			// A missing file yields default(T), null for reference types, with a warning instead
			// of an exception.
			if (!File.Exists(path))
			{
				Tracer.Warn("File with name "+ filename + " does not exist", this);
				return default (T);
			}
			Tracer.Info("Loading " + typeof(T).Name + ": " + path, this);
			var result = JsonSerializerHelper.DeserializeFromFile<T>(path);
			Tracer.Info("Loaded", this);
			return result;
		}

		public void DeleteDataFromEntityFolder(string filename)
		{
			var path = Path.Combine(EntityFolder, filename);
			Tracer.Info("Deleting: " + path, this);
			// File.Delete does nothing when only the file is missing, but throws when the entity
			// folder itself does not exist.
			File.Delete(path);
			Tracer.Info("Deleted", this);
		}

		#endregion

		#region Milestone

		public bool IsMilestoneRequired()
		{
			// A milestone is needed when there is no local entity folder, or when the marker is
			// unfinished, unreadable or differs from the repository record. The folder check
			// short-circuits, so in that case no sync check runs.
			return !Directory.Exists(EntityFolder) || !CheckInSyncWithBackupLocation();
		}

		#endregion
	}
}
