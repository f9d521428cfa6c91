/*
 * Base class for recovering from a failed backup version of an entity. The recovery routine
 * fetches the failed version's mapping database into a lazily leased temp folder. For each source
 * file it unlinks the blocks that version first used. When the lifespan has moved on from the
 * previous backup time, it also adjusts, closes, uploads and reopens the lifespan. It then deletes
 * the failed version's files. Subclasses implement the parameterless RecoverFromFailedBackup and
 * may override EnsureRecoveryCanTakePlace; PurgeTempMappingSubfolder releases the temp folder
 * lease.
 */
using System;
using System.IO;
using System.Linq;

using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data.Enums;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Backup;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.Backup
{
	public abstract class BaseFailedBackupRecoveryManager : IFailedBackupRecoveryManager
	{
		protected readonly IStore _store;
		private readonly ILocalFolderManager _localFolderManager;
		private readonly ILocalFolderProvider _localFolderProvider;
		protected readonly ILifespanManager _lifespanManager;
		protected readonly ILinkSoloManager _linkSoloManager;
		private readonly IRealmInfoProvider _realmInfoProvider;
		private readonly SessionContext _sessionContext;
		protected readonly EntitySessionOperationDescriptor _sessionDescriptor;
		protected readonly BackupOperationDescriptor _backupDescriptor;
		/// <summary>
		/// The lease is created on first access and reused afterwards; once
		/// PurgeTempMappingSubfolder clears it, the next access leases a new unique temp subfolder.
		/// </summary>
		private IRealmPathProvider TempMappingPathProvider => (_tempMappingPathProviderLease ?? (_tempMappingPathProviderLease = _localFolderProvider.GetUniqueTempSubFolderPathProvider())).Instance;
		private Lannoto.Common.Tracing.Factories.ILease<IRealmPathProvider> _tempMappingPathProviderLease;

		protected BaseFailedBackupRecoveryManager(IStore store, IRealmInfoProvider realmInfoProvider,
			ILocalFolderManager localFolderManager,
			ILocalFolderProvider localFolderProvider, ILifespanManager lifespanManager, ILinkSoloManager linkSoloManager,
			SessionContext sessionContext, EntitySessionOperationDescriptor sessionDescriptor,
			BackupOperationDescriptor backupDescriptor)
		{
			_store = store;
			_realmInfoProvider = realmInfoProvider;
			_localFolderManager = localFolderManager;
			_localFolderProvider = localFolderProvider;
			_lifespanManager = lifespanManager;
			_linkSoloManager = linkSoloManager;
			_sessionContext = sessionContext;
			_sessionDescriptor = sessionDescriptor;
			_backupDescriptor = backupDescriptor;
		}

		public abstract void RecoverFromFailedBackup();

		public virtual void EnsureRecoveryCanTakePlace(){}

		protected void EnsureCurrentBackupVersionIsLatest()
		{
			// Only versions with an EntityTimestampPayload are checked, and equality also fails,
			// so a version at exactly the backup time throws.
			if (_realmInfoProvider.ListEntityVersionsAsc(_sessionDescriptor.Entity).Any(rec => rec.Payload is EntityTimestampPayload f && f.Timestamp >= _backupDescriptor.BackupVersionTime))
				throw new InvalidOperationException(
					"There are file/s with version timestamp greater or equal the backup version time " + _backupDescriptor.BackupVersionTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
		}

		protected void RecoverFromFailedBackup(FileMetadata failedVersionMetadata, DateTime? previousSuccessful,
			bool bestEffort = false)
		{
			// The cast throws if the metadata payload is of any other type.
			var failedVersionPayload = (EntityTimestampPayload)failedVersionMetadata.Payload;
			var entity = failedVersionPayload.Entity;

			Tracer.Info("Performing recovery for failed version " + failedVersionPayload.Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this, "RecoverFromFailedBackup");

			var mappingDbFetchPath =
				_localFolderManager.FetchMappingDatabaseIfNotFound(failedVersionPayload.Timestamp,
					_sessionContext.UserAbortCancellation, 
					TempMappingPathProvider);
			var currentLifespanStart = _lifespanManager.GetLastBackupVersionUtc(_sessionContext.UserAbortCancellation);
			var currentLifespanStartStr = currentLifespanStart == null ? "N/A" : currentLifespanStart.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " - " + currentLifespanStart;
			Tracer.Info("Lifespan updated in backup version : " + currentLifespanStartStr, this, "RecoverFromFailedBackup");

			// Nullable comparison: when both values are null they count as equal, so the lifespan
			// is left alone.
			var updateLifespan = currentLifespanStart != _backupDescriptor.PreviousBackupVersionTime;
			Tracer.Info($"Updating Lifespan : {updateLifespan}", this, "RecoverFromFailedBackup");

			using (var mappingDb = new MappingDatabase(mappingDbFetchPath))
			{
				mappingDb.Open(FileMode.Open);

				// The source file list is materialized before any blocks are unlinked.
				foreach (var sourceFile in mappingDb.GetSourceFiles().ToList())
				{
					// Blocks recorded as first used by the failed version are unlinked, using the
					// default buffer and parallelism settings.
					var blocksToUnlink = mappingDb.ReadAllFirstUsed(sourceFile.Id, failedVersionPayload.Timestamp);
					_linkSoloManager.UnlinkBlocks(blocksToUnlink, Lannoto.Store.Contracts.OptionSupport.ConcurrencyConfig.Default.BufferDegreeOfParallelism,
						Lannoto.Store.Contracts.OptionSupport.ConcurrencyConfig.Default.DegreeOfParallelism, _sessionContext.UserAbortCancellation);

					// Blocks are re-added only if a previous successful version exists and the
					// lifespan needs updating.
					if (previousSuccessful != null && updateLifespan)
					{
						var blocksToLink = mappingDb.ReadAllFirstUsedNotEqualToVersion(sourceFile.Id, failedVersionPayload.Timestamp, previousSuccessful.Value);
						_lifespanManager.AddBlocksToLifespan(blocksToLink, _sessionContext.UserAbortCancellation);
					}
				}
			}

			// The mapping database is deleted only after the using block has disposed it.
			_localFolderManager.DeleteDataFromEntityFolder(mappingDbFetchPath);

			if (_backupDescriptor.PreviousBackupVersionTime != null && previousSuccessful != null && updateLifespan)
			{
				Tracer.Info("Removing blocks from last successful mapping from lifespan", this, "RecoverFromFailedBackup");
				// This fetch passes no temp path provider, unlike the failed version's fetch
				// above.
				using (var mappingDb = new MappingDatabase(_localFolderManager.FetchMappingDatabaseIfNotFound(_backupDescriptor.PreviousBackupVersionTime.Value, _sessionContext.UserAbortCancellation)))
				{
					mappingDb.Open(FileMode.Open);
					// The previous version's mapping blocks are removed from the lifespan.
					_lifespanManager.RemoveBlocksFromLifespan(mappingDb, false, _sessionContext.UserAbortCancellation);
				}
			}
			else if (previousSuccessful == null && updateLifespan)
			{
				Tracer.Info("The last successful was a first backup, lifespan can be emptied", this, "RecoverFromFailedBackup");
				// With no previous successful version but an updated lifespan, the lifespan is
				// emptied rather than trimmed.
				_lifespanManager.EmptyLifespan(_sessionContext.UserAbortCancellation);
			}

			// Link solos are uploaded whether or not the lifespan was updated.
			_linkSoloManager.UploadLinkSolos();

			if (_backupDescriptor.PreviousBackupVersionTime != null && updateLifespan)
			{
				if (bestEffort)
				{
					// In best-effort mode the failed timestamp is recorded before the lifespan is
					// closed, so the upload below carries it.
					_lifespanManager.LastFailedBackupVersionUtc = failedVersionPayload.Timestamp;
				}

				// Order matters: the lifespan is closed at the previous backup time, uploaded,
				// then a new Milestone lifespan is set up starting from that same time.
				_lifespanManager.CloseLifespan(_backupDescriptor.PreviousBackupVersionTime.Value);
				_lifespanManager.UploadLifespan(_sessionContext.UserAbortCancellation);
				_lifespanManager.SetupLifespan(_backupDescriptor.PreviousBackupVersionTime, CdpBackupType.Milestone, _sessionContext.UserAbortCancellation);
			}

			// File deletion comes last; in best-effort mode a failed deletion is only traced.
			DeleteBackupVersionFiles(entity, failedVersionPayload.Timestamp, bestEffort);
		}

		protected void DeleteBackupVersionFiles(EntityIdentifier entity, DateTime version, bool bestEffort = false)
		{
			// Only the one version is passed, and a false result means not all of its files were
			// removed.
			if (!_store.DeleteBackupVersionFiles(entity, new []{version}))
			{
				// A failure is traced at Error level normally and at Verbose level in best-effort
				// mode.
				Tracer.Trace(bestEffort ? TraceLevel.Verbose : TraceLevel.Error,
					"Could not delete all files for backup version " + version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this);
				if (!bestEffort)
				{
					throw new StoreFoundationException("FailedToDeleteFile");
				}
			}
		}

		protected void PurgeTempMappingSubfolder()
		{
			// Disposing releases the temp folder lease; clearing the field lets
			// TempMappingPathProvider lease a fresh folder later.
			_tempMappingPathProviderLease?.Dispose();
			_tempMappingPathProviderLease = null;
		}
	}
}
