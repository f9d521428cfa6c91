/*
 * Keeps a local working folder in step with a backup store by fetching and putting files through
 * IStore. Beside each working file it keeps a ".altsite" sidecar holding that file's serialized
 * FileSite: path, metadata, state and backup-location checksum. A saved sidecar is loaded before a
 * fetch and passed to the store, and the sidecar is rewritten after a download or an upload. It
 * also reads, writes and refreshes a per-entity LastSuccessfulBackupInfo record, stored as JSON
 * and moved through a memory stream. Store transfers use the session's user-abort token, except
 * when that record is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Utils;

namespace Lannoto.Store.Foundation.Providers
{
	internal class WorkingFolderIntegrityManager : IWorkingFolderIntegrityManager
	{
		private readonly IStore _store;
		private readonly ILocalFolderProvider _localFolderProvider;
		private readonly SessionContext _sessionContext;

		public WorkingFolderIntegrityManager(IStore store, ILocalFolderProvider localFolderProvider, SessionContext sessionContext)
		{
			_store = store;
			_localFolderProvider = localFolderProvider;
			_sessionContext = sessionContext;
		}

		#region Local helpers

		private IRealmPathProvider LocalRealmPathProvider
		{
			get { return _localFolderProvider.LocalRealmPathProvider; }
		}

		/// <summary>
		/// Sidecar path is the file path plus a suffix, so "data.bin" gives "data.bin.altsite".
		/// </summary>
		private static string GetFileSitePath(string path)
		{
			return path + ".altsite";
		}

		#endregion

		#region File Site

		/// <summary>
		/// Derives the path from the metadata through the realm path provider, which is the same
		/// fallback SaveFileSite uses, so a sidecar saved without an explicit path is found here.
		/// </summary>
		public FileSite LoadFileSite(FileMetadata fileMetadata)
		{
			var fileSitePath = GetFileSitePath(this.LocalRealmPathProvider.GetFilePath(fileMetadata));
			if (!File.Exists(fileSitePath))
				// No FileSite has been saved to working folder, hence the file hasn't been pulled
				return null;

			using (var stream = new FileStream(fileSitePath, FileMode.Open))
			{
				return FileSiteSerializer.Deserialize(stream);
			}
		}

		public void SaveFileSite(FileSite fileSite)
		{
			// Mutates the caller's FileSite, so after this call it carries the realm path it was
			// saved under.
			if (String.IsNullOrEmpty(fileSite.TemporaryFileLocationPath))
				fileSite.TemporaryFileLocationPath = this.LocalRealmPathProvider.GetFilePath(fileSite.FileInfo);

			var fileSitePath = GetFileSitePath(fileSite.TemporaryFileLocationPath);

			var backupLocationFileChecksum = fileSite.BackupLocationFileChecksum == null
			                                 	? "null"
			                                 	: BitConverter.ToString(fileSite.BackupLocationFileChecksum);
			
			Tracer.Info(String.Format("Serialized backup location checksum : {0}, metadata : {1}", backupLocationFileChecksum, fileSite.FileInfo), this);

			// FileMode.CreateNew throws if the file already exists, so any old sidecar is deleted
			// first to make this an overwrite.
			if (File.Exists(fileSitePath))
			{
				File.Delete(fileSitePath);
			}
			using (var stream = new FileStream(fileSitePath, FileMode.CreateNew))
			{
				FileSiteSerializer.Serialize(fileSite, stream);
			}
		}

		#endregion

		/// <summary>
		/// Returns null when the store has no such file or its milestone is not UTC; any other
		/// exception from the fetch or from deserialization reaches the caller.
		/// </summary>
		public LastSuccessfulBackupInfo FetchLastSuccessfulBackupInfo(EntityIdentifier entity)
		{
			try
			{
				Tracer.Info(String.Format("Fetching LastSuccessfulBackupInfo for {0}", entity), this);
				var fileMetadata = new FileMetadata(FileCategory.LastSuccessfulBackupInfo, new EntityPayload(entity));

				using (var memoryStream = new MemoryStream())
				{
					_store.TransferFileFetch(memoryStream, fileMetadata, _sessionContext.UserAbortCancellation);
					// The fetch leaves the stream positioned at its end, so it is rewound before
					// deserializing.
					memoryStream.Position = 0;

					var info = JsonSerializerHelper.DeserializeFromStream<LastSuccessfulBackupInfo>(memoryStream);
					Tracer.Info("Fetched", info, this);
					// A milestone whose Kind is Local or Unspecified is discarded rather than
					// converted.
					if (info.LastSuccessfulMilestone.Kind == DateTimeKind.Utc)
						return info;

					Tracer.Warn("Ignoring last successful backup as backup version is not UTC", this);
				}
			}
			catch (StoreFileNotFoundException)
			{
				Tracer.Info("Last successful backup info not found in the backup location", this);
			}

			return null;
		}

		public void PutLastSuccessfulBackupInfo(EntityIdentifier entity, LastSuccessfulBackupInfo info)
		{
			using (var stream = new MemoryStream())
			{
				JsonSerializerHelper.SerializeToStream(info, stream);
				// Rewound so PutFile reads the JSON from its start rather than from the end of the
				// written data.
				stream.Position = 0;

				var fileSite = new FileSite
				{
					FileInfo = new FileMetadata(FileCategory.LastSuccessfulBackupInfo, new EntityPayload(entity))
				};

				// Passes CancellationToken.None, so a user abort in the session does not cancel
				// this write.
				_store.PutFile(fileSite, stream, CancellationToken.None, true, null, null);
			}
		}

		public void TouchLastSuccessfulBackupInfo(EntityIdentifier entity)
		{
			var info = FetchLastSuccessfulBackupInfo(entity);

			if (info == null)
			{
				Tracer.Info("LastSuccessfulBackupInfo not found, hence not touched", this);
				return;
			}

			var oldId = info.LastSuccessfulBackupId;
			// Only the id changes; the new Guid lets readers see that the record was rewritten
			// while the milestone stays the same.
			info.LastSuccessfulBackupId = Guid.NewGuid();
			Tracer.Info("Touching LastSuccessfulBackupInfo", new Dictionary<string, object> {{"Old LastSuccessfulBackupId", oldId}, {"New LastSuccessfulBackupInfo", info}}, this);

			PutLastSuccessfulBackupInfo(entity, info);
		}

		public void FetchFileToWorkingFolderIfNotExists(FileMetadata fileMetadata)
		{
			Tracer.Info(String.Format("Fetching file {0} to working folder", fileMetadata), this);

			// Load local FileSite
			var localFileSite = this.LoadFileSite(fileMetadata);
			if (localFileSite == null)
			{
				// Create a new FileSite for the specified metadata
				Tracer.Info(String.Format("Could not find {0} file site in working folder", fileMetadata.Category), this);
				// No sidecar exists, so a site with no backup checksum is built and the fetch is
				// treated as a first pull.
				localFileSite = new FileSite {TemporaryFileLocationPath = this.LocalRealmPathProvider.GetFilePath(fileMetadata), FileInfo = fileMetadata, FileState = FileState.BackupLocation};
			}
			else
				Tracer.Info(String.Format("Loaded {0} file site from working folder. Backup location checksum : ", fileMetadata.Category) + (localFileSite.BackupLocationFileChecksum == null ? "null" : BitConverter.ToString(localFileSite.BackupLocationFileChecksum)), this);

			// Fetch file
			var downloaded = _store.FetchFile(localFileSite, _sessionContext.UserAbortCancellation, false);
			Tracer.Info(String.Format("{0} downloaded: {1}", fileMetadata.Category, downloaded), this);

			// Save site
			if (downloaded)
				this.SaveFileSite(localFileSite);
		}

		public void PutFileFromWorkingFolder(FileMetadata fileMetadata)
		{
			Tracer.Info(String.Format("Putting file {0} from working folder", fileMetadata), this);

			// Any saved sidecar is ignored and a fresh site is built; opening the file throws if
			// nothing exists at the realm path.
			var localFileSite = new FileSite {TemporaryFileLocationPath = this.LocalRealmPathProvider.GetFilePath(fileMetadata), FileInfo = fileMetadata, FileState = FileState.BackupLocation};

			using (var fileStream = new FileStream(localFileSite.TemporaryFileLocationPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				_store.PutFile(localFileSite, fileStream, _sessionContext.UserAbortCancellation, false);
			}

			// Runs only after PutFile returns, so a put that throws or is cancelled leaves the
			// previous sidecar in place.
			SaveFileSite(localFileSite);
		}
	}
}
