/*
 * Interfaces for working with one entity's backup history. A manager prepares, fetches and uploads
 * backup data, and builds an in-progress history entry. It also records results and statistics,
 * queries, updates and deletes history entries, and releases the entity's lock. The factory
 * creates a manager from a job and a source history entry, with one overload for each of the two
 * job types.
 */
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Common.Backup;
using Lannoto.Store.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Providers.Controllers.Common.Contracts
{
	public interface IEntityHistoryManager
	{
		void GetPreviousHistoryEntry();

		/// <summary>
		/// This overload prepares data through a store query operation for the given entity and can
		/// be cancelled. The next overload works from a backup folder path and takes no token.
		/// </summary>
		void PrepareBackupData(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, bool createBackupData,
			string targetWorkingDirectory, CancellationToken cancellationToken);

		void PrepareBackupData(string vmBackupFolder, bool createBackupData, string targetWorkingDirectory);

		void CheckEncryptionKeyHash();

		/// <summary>
		/// The upload callback is optional and defaults to null.
		/// </summary>
		void BuildInProgressEntry(System.Action uploadDb = null);

		/// <summary>
		/// By default this runs without verification and records a Success result.
		/// </summary>
		void ProcessSetBackupData(CancellationToken cancellationToken, bool verify = false,
			BaseResult result = BaseResult.Success, System.Action uploadDb = null);

		void BackupData(CancellationToken cancellationToken);

		/// <summary>
		/// Nullable, unlike VersionTimestamp below.
		/// </summary>
		System.DateTime? PrevVersionTimestamp { get; }

		System.DateTime VersionTimestamp { get; }

		IBackupHistoryManager BackupHistoryManager { get; }

		ICustomFileEntry NewBackupHistoryEntry { get; }

		/// <summary>
		/// This overload updates the history from a backup timestamp, while the next one updates it
		/// from a collection of statistics.
		/// </summary>
		BackupHistory UpdateBackupHistory(System.DateTime backupTimestamp);

		BackupHistory UpdateBackupHistory(ICollection<BackupStatistics> backupStatistics);

		/// <summary>
		/// The main error message and the upload callback are both optional.
		/// </summary>
		void EndCustomHistoryManager(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null,
			System.Action uploadDb = null);

		/// <summary>
		/// Backup files are included unless the caller passes false.
		/// </summary>
		ICustomFileEntry GetHistoryEntry(System.DateTime timestamp, TimestampType timestampType, bool includeBackupFiles = true);

		IEnumerable<BackupFile> GetRestoreFileList(BackupHistory historyEntry);

		void GetBackupData(CancellationToken cancellationToken);

		IEnumerable<ICustomFileEntry> GetLatestNonMaintainedHistoryEntries(int topEntries, bool includeBackupFiles = true);

		void UpdateHistoryEntry(ICustomFileEntry historyEntry);

		void GetBackupDataForRetention(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity,
			string targetWorkingDirectory, CancellationToken cancellationToken);

		/// <summary>
		/// Unlike the non-maintained query, here the caller must state whether backup files are
		/// included and which result to match.
		/// </summary>
		IEnumerable<BackupHistory> GetLatestHistoryEntries(int topEntries, BaseResult backupResult, bool includeBackupFiles);

		void DeleteHistoryEntries(IList<ICustomFileEntry> customFileEntries);

		void DeleteCustomFileFromTemp();

		/// <summary>
		/// Uploads the backup data prepared for the entity.
		/// </summary>
		void SetBackupData();

		/// <summary>
		/// Releases the lock on the entity's backup data.
		/// </summary>
		void Unlock();
	}

	public interface IEntityHistoryManagerFactory
	{
		// The job of Lannoto.Contracts, which carries the entity the manager works on (the
		// retention providers set job.Entity per entity).
		IEntityHistoryManager GetEntityHistoryManager(Lannoto.Contracts.Data.Jobs.Job job, BackupHistory sourceBackupHistoryEntry);

		// The job of Lannoto.Vmb.SharedContracts.Data, as the secondary-target copy (254's
		// SecondaryTargetLogicProvider) passes it.
		IEntityHistoryManager GetEntityHistoryManager(Job job, BackupHistory sourceBackupHistoryEntry);
	}
}
