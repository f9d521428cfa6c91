/*
 * Provides two recovery strategies over the base helpers, and both require initialized lifespan
 * and link-solo managers and a milestone backup whenever failures exist. The simple one selects
 * failed versions after the last successful one (or up to this backup on a first backup). It skips
 * those at or before the last recorded failed version and recovers a single one in best-effort
 * mode, taking the earlier milestone from backup history. The robust one groups failed versions by
 * timestamp and recovers each, newest first, through its mapping file; when a version has no
 * mapping file, its files are just deleted. Afterwards the robust one verifies that no stored
 * version is at or after the current backup time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data.Enums;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Backup;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.Backup
{
	public class SimpleFailedBackupRecoveryManager : BaseFailedBackupRecoveryManager,
		IFailedBackupRecoveryManager
	{
		private readonly IBackupHistoryProvider _backupHistoryProvider;

		public SimpleFailedBackupRecoveryManager(IStore store,
			IRealmInfoProvider realmInfoProvider,
			ILocalFolderManager localFolderManager,
			ILocalFolderProvider localFolderProvider, ILifespanManager lifespanManager, ILinkSoloManager linkSoloManager,
			ITubeOptions tubeOptions,
			IBackupHistoryProvider backupHistoryProvider,
			SessionContext sessionContext, EntitySessionOperationDescriptor sessionDescriptor,
			BackupOperationDescriptor backupDescriptor)
			: base(store, realmInfoProvider, localFolderManager, localFolderProvider, lifespanManager, linkSoloManager, sessionContext, sessionDescriptor,
				backupDescriptor)
		{
			// Locations that had CDP enabled in the past are rejected at construction.
			if (backupDescriptor.CdpEnabledOnBackupLocationInPast)
				throw new ArgumentException("CDP-enabled backup locations are not supported");

			_backupHistoryProvider = backupHistoryProvider;
		}

		public override void EnsureRecoveryCanTakePlace()
		{
			EnsureCurrentBackupVersionIsLatest();
		}

		public override void RecoverFromFailedBackup()
		{
			if (!_lifespanManager.Initialized)
				throw new InvalidOperationException("Lifespan manager must be initialized before recovering from failed backups");
			if(!_linkSoloManager.Initialized)
				throw new InvalidOperationException("Link solo manager must be initialized before recovering from failed backups");

			var failedVersions = GetFailedBackupVersions();

			if (failedVersions.Any())
			{
				Tracer.Info("Found metadata for failed backups", this, "RecoverFromFailedBackup");
				if (_backupDescriptor.CdpBackupType != CdpBackupType.Milestone)
					throw new InvalidOperationException("Recovery from failed backup can only be performed in milestones");

				// The two newest milestones are taken in descending order and the first is
				// skipped, giving the second-newest. For example, milestones on days 1, 5 and 9
				// give day 5. The cast to DateTime? makes FirstOrDefault return null when there
				// are fewer than two.
				var previousSuccessful = _backupHistoryProvider
					.GetAllSuccessfulMilestones(_sessionDescriptor.Entity, Order.Descending, 2)
					.Skip(1)
					.Cast<DateTime?>()
					.FirstOrDefault();

				if (previousSuccessful != null)
				{
					// The earlier milestone must be strictly older than the last successful
					// version, so equal times throw, and a null previous backup time also throws.
					if (_backupDescriptor.PreviousBackupVersionTime == null || previousSuccessful.Value >= _backupDescriptor.PreviousBackupVersionTime)
						throw new InvalidOperationException("Previous successful " + previousSuccessful.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") +
							" cannot be greater than or equal to last successful " +
							(_backupDescriptor.PreviousBackupVersionTime?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") ?? "<null>"));

					Tracer.Info("Calculated the previous last successful as : " + previousSuccessful.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this, "RecoverFromFailedBackup");
				}

				// Only one record is recovered: the last one in the order the store returned them.
				// The cast is valid because the filter kept only timestamp payloads.
				var failedVersion = failedVersions.Last();
				var failedVersionTime = ((EntityTimestampPayload)failedVersion.Payload).Timestamp;
				Tracer.Info("Failed backup with version " + failedVersionTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " found", this, "RecoverFromFailedBackup");
				// Best-effort mode only traces deletion failures. When the lifespan is rebuilt, it
				// stores this timestamp as LastFailedBackupVersionUtc, so later calls filter it
				// out.
				RecoverFromFailedBackup(failedVersion, previousSuccessful, true);

				PurgeTempMappingSubfolder();
			}
		}

		protected IEnumerable<FileMetadata> GetFailedBackupVersions()
		{
			// The query below is deferred and is re-run over this array each time it is
			// enumerated, for example by Any and Last.
			var allVersions = _store.GetAllVersionsForEntity(_sessionDescriptor.Entity).ToArray();

			IEnumerable<FileMetadata> failedVersions;
			if (_backupDescriptor.IsFirstBackup)
			{
				Tracer.Info("Checking for failed backups before this first backup", this, "GetFailedBackupVersions");
				// On a first backup, every timestamped version up to and including this backup's
				// time counts as failed.
				failedVersions = allVersions.Where(rec => rec.Payload is EntityTimestampPayload t && t.Timestamp <= _backupDescriptor.BackupVersionTime);
			}
			else
			{
				Tracer.Info("Checking for failed backups from the previous version timestamp", this, "GetFailedBackupVersions");
				// If PreviousBackupVersionTime is null, the lifted comparison is false and nothing
				// is selected.
				failedVersions = allVersions.Where(rec => rec.Payload is EntityTimestampPayload f && f.Timestamp > _backupDescriptor.PreviousBackupVersionTime);
			}

			var lastFailedBackupVersion = _lifespanManager.LastFailedBackupVersionUtc;
			if (lastFailedBackupVersion != null)
			{
				Tracer.Info("Checking for failed backups greater than the last recovered failed backup " + lastFailedBackupVersion.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this, "GetFailedBackupVersions");
				// Versions at or before the last recorded failed one are excluded. For example,
				// with a last failure at 08:00, a version at 08:00 is dropped and one at 09:00 is
				// kept.
				failedVersions = failedVersions.Where(rec => ((EntityTimestampPayload)rec.Payload).Timestamp > lastFailedBackupVersion.Value);
			}

			return failedVersions;
		}
	}

	public class RobustFailedBackupRecoveryManager : BaseFailedBackupRecoveryManager
	{
		public RobustFailedBackupRecoveryManager(IStore store, IRealmInfoProvider realmInfoProvider,
			ILocalFolderManager localFolderManager,
			ILocalFolderProvider localFolderProvider, ILifespanManager lifespanManager, ILinkSoloManager linkSoloManager,
			ITubeOptions tubeOptions, SessionContext sessionContext, EntitySessionOperationDescriptor sessionDescriptor,
			BackupOperationDescriptor backupDescriptor)
			: base(store, realmInfoProvider, localFolderManager, localFolderProvider, lifespanManager, linkSoloManager, sessionContext, sessionDescriptor,
				backupDescriptor)
		{
		}

		public override void RecoverFromFailedBackup()
		{
			if (!_lifespanManager.Initialized)
				throw new InvalidOperationException("Lifespan manager must be initialized before recovering from failed backups");
			if(!_linkSoloManager.Initialized)
				throw new InvalidOperationException("Link solo manager must be initialized before recovering from failed backups");

			var allVersions = _store.GetAllVersionsForEntity(_sessionDescriptor.Entity).ToArray();

			IEnumerable<FileMetadata> failedVersions;
			if (_backupDescriptor.IsFirstBackup)
			{
				Tracer.Info("Checking for failed backups before this first backup", this, "RecoverFromFailedBackup");
				failedVersions = allVersions.
					Where(rec => rec.Payload is EntityTimestampPayload t && t.Timestamp <= _backupDescriptor.BackupVersionTime);
			}
			else
			{
				Tracer.Info("Checking for failed backups from the previous version timestamp", this, "RecoverFromFailedBackup");
				failedVersions = allVersions.Where(rec => rec.Payload is EntityTimestampPayload f && f.Timestamp > _backupDescriptor.PreviousBackupVersionTime);
			}

			if (failedVersions.Any())
			{
				Tracer.Info("Found metadata with for failed backups", this, "RecoverFromFailedBackup");
				if(_backupDescriptor.CdpBackupType != CdpBackupType.Milestone)
					throw new InvalidOperationException("Recovery from failed backup can only be performed in milestones");

				// A null PreviousBackupVersionTime makes every comparison false, leaving
				// previousSuccessful null. Otherwise Max picks the newest version strictly older
				// than it.
				var previousSuccessfulVersions = allVersions.Where(rec =>
						rec.Payload is EntityTimestampPayload f && f.Timestamp < _backupDescriptor.PreviousBackupVersionTime)
					.Select(rec => ((EntityTimestampPayload) rec.Payload).Timestamp);

				DateTime? previousSuccessful = null;
				if (previousSuccessfulVersions.Any())
				{
					previousSuccessful = previousSuccessfulVersions.Max();
					Tracer.Info("Calculated the previous last successful as : " + previousSuccessful.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this, "RecoverFromFailedBackup");
				}

				// Grouping by timestamp handles all files of one version together, and the newest
				// version is processed first.
				foreach (var failedBackup in failedVersions.GroupBy(rec => ((EntityTimestampPayload) rec.Payload).Timestamp).OrderByDescending(grp => grp.Key))
				{
					Tracer.Info("Failed backup with version " + failedBackup.Key.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " found", this, "RecoverFromFailedBackup");
					// Either mapping category, encrypted or not, is accepted.
					var mapping = failedBackup.FirstOrDefault(rec =>
						rec.Category == FileCategory.Mapping_Encrypted ||
						rec.Category == FileCategory.Mapping_UnEncrypted);
					if (mapping != null)
					{
						// This call is not best-effort, so a failed deletion throws and stops the
						// remaining versions.
						RecoverFromFailedBackup(mapping, previousSuccessful);
					}
					else
					{
						Tracer.Info("- Warning - No mapping file found for backup version, cannot recover from failed backup", this, "RecoverFromFailedBackup");
						// Without a mapping file no blocks can be unlinked, so only this version's
						// files are removed; a failed deletion throws.
						DeleteBackupVersionFiles(_sessionDescriptor.Entity, failedBackup.Key);
					}
				}

				PurgeTempMappingSubfolder();
			}

			// This check runs whether or not failures were found, and throws if any timestamped
			// version at or after the current backup time remains.
			EnsureCurrentBackupVersionIsLatest();
		}
	}
}
