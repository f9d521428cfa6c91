/*
 * Interface for managing the custom history entries of backups. Its members get or create the
 * store, move backup data in and out, list entries for history and restore, add, update and delete
 * entries, and release a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Common.Backup;


namespace Lannoto.Providers.Deduplication.Contracts
{
	public interface ICustomFileEntryManager
	{
		void GetOrCreateIfNotExists(bool firstBackupMode = false);
		/// <summary>
		/// Both arguments are optional. By default the lock flag is true and the file mode is
		/// FileMode.CreateNew.
		/// </summary>
		void GetBackupData(bool lockAfterTransfer = true, FileMode fileMode = FileMode.CreateNew);
		void SetBackupData();
		IEnumerable<ICustomFileEntry> GetLatestHistoryEntries(BaseResult backupResult);
		ICustomFileEntry GetLastSuccessfulBackup();
		ICustomFileEntry GetHistoryEntry(DateTime timestamp);
		void AddHistoryEntry(ICustomFileEntry historyEntry);
		void UpdateHistoryEntry(ICustomFileEntry historyEntry);
		void Unlock();
		IEnumerable<ICustomFileEntry> GetRestoreableVersions();
		IEnumerable<ICustomFileEntry> GetLatestHistoryEntries();
		void GetBackupDataForRestore();
		void DeleteHistoryEntries(IList<ICustomFileEntry> customFileEntries);
		void DeleteCustomFileFromTemp();
	}
}
