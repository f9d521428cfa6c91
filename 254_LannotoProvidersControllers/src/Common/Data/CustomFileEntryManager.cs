using Lannoto.Base.IO;
using Lannoto.Common.Backup;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Common.Mappers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Interfaces;
using Lannoto.WindowsAgent.Providers.Common.Databases;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Controllers.Common.Data
{
	/// <summary>
	/// Manages the entries of a custom file in respect to versions.
	/// </summary>
	public partial class CustomFileEntryManager : ICustomFileEntryManager
	{
		private readonly ILogProvider logger;
		private readonly EntityCustomPayload entityCustomPayload;

		/// <summary>
		/// Builds a new BackupResultsOperations on every access, so each call reads the file at
		/// TempCustomFilePath as it is at that moment.
		/// </summary>
		private IBackupResultsOperations CustomFileEntryInTemp
		{ get { return new BackupResultsOperations(TempCustomFilePath); } }

		public CustomFileEntryManager(EntityCustomPayload entityCustomPayload, string workingDirectory, ILogProvider logger)
		{
			// The workingDirectory argument is not stored; TempCustomFilePath is resolved
			// elsewhere in this partial class.
			this.entityCustomPayload = entityCustomPayload; ;
			// A null logger is replaced, so the Trace calls below never need a null check.
			this.logger = logger ?? new BlankLogProvider();
		}

		#region Public Methods

		private void CreateCustomFileDirectory()
		{
			string directoryPath = Paths.GetDirectoryName(TempCustomFilePath);
			if (!Lannoto.Base.IO.FolderOp.Exists(directoryPath))
			{
				Lannoto.Base.IO.FolderOp.Create(directoryPath);
			}
		}

		/// <summary>
		/// Adds an entry to the map
		/// </summary>
		public void AddHistoryEntry(ICustomFileEntry historyEntry)
		{
			// The entry must be a PhysicalMachineFileEntry; any other ICustomFileEntry fails this
			// cast with InvalidCastException.
			CustomFileEntryInTemp.WriteResult((PhysicalMachineFileEntry)historyEntry);
		}

		public void GetBackupData(bool lockAfterTransfer = true, FileMode fileMode = FileMode.CreateNew)
		{
			//Not applicable in this implementation
		}

		public IEnumerable<ICustomFileEntry> GetLatestHistoryEntries(BaseResult backupResult)
		{
			// Sorted newest first, so the first element is the latest version with that result.
			return CustomFileEntryInTemp.GetAllBackupResults().
				Where(entry => entry.Result == backupResult.ToResultType()).
				Select(entry => entry.ToPhysicalMachineFileEntry()).
				OrderByDescending(entry => entry.VersionTimestamp);
		}

		public IEnumerable<ICustomFileEntry> GetLatestHistoryEntries()
		{
			return CustomFileEntryInTemp.GetAllBackupResults().Select(entry => entry.ToPhysicalMachineFileEntry())
				.OrderByDescending(entry => entry.VersionTimestamp);
		}

		public ICustomFileEntry GetLastSuccessfulBackup()
		{
			// Returns null when there is no successful entry at all.
			return CustomFileEntryInTemp.GetAllSuccessfulBackups().OrderByDescending(entry => entry.VersionTimestamp)
				.FirstOrDefault();
		}

		public void GetOrCreateIfNotExists(bool firstBackupMode)
		{
			// Not required for this
		}

		/// <summary>
		/// Traces the custom file upload.
		/// Once completed, unlocks the file
		/// 
		/// Exceptions are not caught
		/// </summary>
		public void SetBackupData()
		{
			try
			{
				// The finally makes Unlock run even if tracing throws, and the exception still
				// reaches the caller.
				logger.Trace(this, MethodBase.GetCurrentMethod(), $@"Uploading custom file from: { TempCustomFilePath }");
			}
			finally
			{
				Unlock();
			}
		}

		public void Unlock()
		{
			//Unlock File -> Not currently supported.
		}

		public void UpdateHistoryEntry(ICustomFileEntry historyEntry)
		{
			// Updating writes the entry again through AddHistoryEntry rather than changing the
			// existing row in place.
			AddHistoryEntry(historyEntry);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Returns the Individual History Entry specified by the Version Timestamp
		/// </summary>
		public ICustomFileEntry GetHistoryEntry(DateTime timestamp)
		{
			// Matches on exact DateTime equality, so the timestamp must equal the stored one tick
			// for tick; with no match the result is null.
			return CustomFileEntryInTemp.GetAllBackupResults().Where(entry => entry.VersionTimestamp == timestamp)
				.Select(entry => entry.ToPhysicalMachineFileEntry()).FirstOrDefault();
		}

		/// <summary>
		/// Gets the version files which are available for a restore operation
		/// </summary>
		public IEnumerable<ICustomFileEntry> GetRestoreableVersions()
		{
			// The file is read from TempCustomFilePath only, since GetBackupData does nothing
			// here.
			GetBackupData(false, FileMode.CreateNew);
			return CustomFileEntryInTemp.GetAllSuccessfulBackups();
		}

		/// <summary>
		/// Download the custom file for restore
		/// </summary>
		public void GetBackupDataForRestore()
		{
			GetBackupData(false, FileMode.Create);
		}

		public void DeleteCustomFileFromTemp()
		{
			if (FileOp.Exists(TempCustomFilePath))
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), @"Deleting " + TempCustomFilePath);
				// The existence check means a missing file is traced and skipped, not treated as
				// an error.
				FileOp.SafeDelete(TempCustomFilePath);
			}
			else
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), @"File not found : " + TempCustomFilePath + ", skipping delete");
			}
		}

		/// <summary>
		/// Deletes the specified versions from the custom file.
		/// </summary>
		public void DeleteHistoryEntries(IList<ICustomFileEntry> customFileEntries)
		{
			var deleteVersionsList = new List<DateTime>();
			foreach (var customFileEntry in customFileEntries)
			{
				// string.Format gets an already built interpolated string, so any brace in the
				// text would break the format call.
				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format($"Deleting version : { customFileEntry.VersionTimestamp }"));
				deleteVersionsList.Add(customFileEntry.VersionTimestamp);
			}
			// All versions go in one call after the loop; an empty list still reaches
			// DeleteVersions.
			CustomFileEntryInTemp.DeleteVersions(deleteVersionsList);
		}

		#endregion
	}
}
