/*
 * Rolls back a failed backup in a VM backup folder so the files on disk match the last successful
 * backup again. IsRollbackRequired and PerformRollback each load the backup history through the
 * history manager and save it back in a finally block. The first method reports whether the latest
 * entry failed, and the second undoes that entry. PerformRollback passes the last successful file
 * list and the failed file list to RollbackFileList, which deletes timestamped copies of plain
 * files. For delta-type files it works through a chain of renamed full files, reabsorbs deltas,
 * and restores the signature, paging and restore databases. Both public methods end by deleting
 * rollback archive folders and the shared temporary folder, which the database unpacking in
 * between uses as scratch space.
 */
namespace Lannoto.Providers.V6DT.Rollback
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using Base.IO;
	using Base.Utilities.SourceFileTypes;
	using Contracts.Data.BackupData;
	using Contracts.Data.Controllers;
	using Contracts.Data.DataTransfer;
	using Contracts.Interfaces.BackupData;
	using Contracts.Interfaces.Controllers.Helpers;
	using Contracts.Interfaces.Logging;
	using Contracts.Interfaces.PathBuilders;
	using Resources.Strings;
	using BackupFile = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile;
	using BackupHistory = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory;
	using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
	using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;
	using CancellationToken = System.Threading.CancellationToken;

	/// <summary>
	/// Built once per VM backup folder. Every path it touches is derived from that folder, from the
	/// path provider's translation of each source file, and from timestamp extensions.
	/// </summary>
	public class RollbackProvider : IRollbackProvider
	{
		private readonly string                         vmBackupFolder;
		private readonly IBackupHistoryManager          backupHistoryManager;
		private readonly IBackupPathProvider            backupPathProvider;
		private readonly IDirectoryMappingsManager      mappingsManager;
		private readonly IPathTimestampProvider         timestampProvider;
		/// <summary>
		/// Supplies the scratch folder where compressed databases are unpacked, edited and
		/// repacked. It is deleted once cleanup finishes in either public method.
		/// </summary>
		private readonly IPersistentTemporaryFolderProvider temporaryFolderProvider;
		private readonly ILogProvider                   logger;

		/// <summary>
		/// Full path of the verification database inside the VM backup folder. It is passed to
		/// every database transfer, and verification records are written to it whenever a paging
		/// file is moved back.
		/// </summary>
		private readonly string verificationDb;

		public RollbackProvider(
			string                           vmBackupFolder,
			IBackupHistoryManager            backupHistoryManager,
			IBackupPathProvider              backupPathProvider,
			IDirectoryMappingsManager        mappingsManager,
			IPathTimestampProvider           timestampProvider,
			IPersistentTemporaryFolderProvider temporaryFolderProvider,
			ILogProvider                     logger)
		{
			this.vmBackupFolder          = vmBackupFolder;
			this.backupHistoryManager    = backupHistoryManager;
			this.backupPathProvider      = backupPathProvider;
			this.mappingsManager         = mappingsManager;
			this.timestampProvider       = timestampProvider;
			this.temporaryFolderProvider = temporaryFolderProvider;
			this.logger                  = logger;

			// Derived once here, so it always points inside vmBackupFolder. RollbackFileList may
			// first rename an .altlck copy back to this name before the file is used.
			verificationDb = Paths.Combine(vmBackupFolder, FileAndFolderNames.VerificationDatabase);
		}

		/// <summary>
		/// Writes a trace line labelled with the runtime type name and the given method name. The
		/// exception overload is used only when an exception is supplied.
		/// </summary>
		private void Log(string methodName, string message, Exception ex = null)
		{
			if (ex != null)
			{
				this.logger.Trace(this.logger.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
			}
			else
			{
				this.logger.Trace(this.logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
			}
		}

		/// <summary>
		/// Every path one delta-type file can have during a backup, built for a pair of timestamps:
		/// the new one from the failed backup and the previous one from the last successful backup.
		/// FullFileNormalPrev and DeltaFileNormal resolve to the same path, because both wrap the
		/// previous-timestamp path in Delta_DataFile.
		/// </summary>
		private struct DeltaFileNames
		{
			public string FullFileNormal;
			public string FullFileNormalPrev;
			public string FullFileInter;
			public string FullFileUpdating;
			public string FullFileRolledBack;
			public string DeltaFileNew;
			public string DeltaFileNormal;
			public string DeltaFilePrev;
			public string DbDelta;
			public string DbDeltaPlain;
			public string DbDeltaTreated;
			public string DbDeltaArchived;
			public string DbRestore;
			public string DbPaging;
			public string DbPagingTimeStamp;
			public string DbSign;
			public string DbSignArchived;
		}

		/// <summary>
		/// Builds every name from one translated destination path. For example, a base path P with
		/// new extension N and previous extension V gives data files on P+N or P+V. The databases
		/// sit on P with no timestamp, and the archived copies sit in the rollback folder next to
		/// P, keyed by BackupFileName.
		/// </summary>
		private DeltaFileNames GetDeltaFileNames(BackupFile backupFile, DateTime newDateTime, DateTime previousDateTime)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Delta filenames:");

			string translationType;
			// Also stores the translated path on backupFile.TemporaryWorkingBackupFullPath.
			// RollbackFileList later passes that property to RestorePagingDb, so this method must
			// run first for the same file.
			string backupPath = backupFile.TemporaryWorkingBackupFullPath = this.backupPathProvider.TranslateDestination(this.mappingsManager, backupFile.SourceFilePath, out translationType);
			string backupPathExt = backupPath + this.timestampProvider.GetDateTimeExtension(newDateTime);
			string backupPathExtPrev = backupPath + this.timestampProvider.GetDateTimeExtension(previousDateTime);
			// The rollback folder sits beside the backup file. This is the folder that
			// RollbackCleanupFolders later deletes.
			string archiveFolder = Paths.Combine(Paths.GetDirectoryName(backupPath), FileAndFolderNames.RollbackFolder);
			Log(methodName, "backupPath = " + backupPath);
			Log(methodName, "backupPathExt = " + backupPathExt);
			Log(methodName, "backupPathExtPrev = " + backupPathExtPrev);
			Log(methodName, "archiveFolder = " + archiveFolder);

			return new DeltaFileNames
			{
				FullFileNormal       = BackupFileTypes.Delta_DataFile(backupPathExt),
				FullFileNormalPrev   = BackupFileTypes.Delta_DataFile(backupPathExtPrev),
				FullFileInter        = BackupFileTypes.Delta_DataFile_Inter(backupPathExt),
				FullFileUpdating     = BackupFileTypes.Delta_DataFile_Updating(backupPathExt),
				FullFileRolledBack   = BackupFileTypes.Delta_DataFile_RolledBack(backupPathExt),
				DeltaFileNew         = BackupFileTypes.Delta_DataFile_New(backupPathExt),
				DeltaFileNormal      = BackupFileTypes.Delta_DataFile(backupPathExtPrev),
				DeltaFilePrev        = BackupFileTypes.Delta_DataFile_Previous(backupPathExtPrev),
				DbDelta              = BackupFileTypes.Delta_DBFile(backupPath),
				DbDeltaPlain         = BackupFileTypes.Delta_DBFile_Plain(backupPath),
				DbDeltaTreated       = BackupFileTypes.Delta_DBFile_Treated(backupPath),
				DbDeltaArchived      = Paths.Combine(archiveFolder, BackupFileTypes.Delta_DBFile(backupFile.BackupFileName)),
				DbRestore            = BackupFileTypes.Delta_RestoreDB(backupPath),
				DbSign               = BackupFileTypes.Signature_File(backupPath),
				DbSignArchived       = Paths.Combine(archiveFolder, BackupFileTypes.Signature_File(backupFile.BackupFileName)),
				DbPaging             = BackupFileTypes.PagingFile(backupPath),
				DbPagingTimeStamp    = BackupFileTypes.StandardExtension(BackupFileTypes.PagingFile(backupPath) + timestampProvider.GetDateTimeExtension(previousDateTime)),
			};
		}

		/// <summary>
		/// Copies the signature database back from the rollback archive in two steps: it unpacks
		/// the archived copy into the temporary folder, then packs it onto the live signature path.
		/// With no archived copy, it only logs and leaves the live file untouched.
		/// </summary>
		private void RestoreSignatureDb(DeltaFileNames df)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			if (FileOp.Exists(df.DbSignArchived))
			{
				// Process signature db file
				string tempSignDb = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(df.DbSign));
				Log(methodName, "Restoring: " + df.DbSignArchived + " to " + tempSignDb);
				Databases.Transfer.GetDatabase(df.DbSignArchived, tempSignDb, this.verificationDb, this.temporaryFolderProvider.FolderPath, logger: this.logger);
				Log(methodName, "Completed, transferring back to: " + df.DbSign);
				Databases.Transfer.PutDatabase(tempSignDb, df.DbSign, this.verificationDb, this.temporaryFolderProvider.FolderPath, this.logger);
			}
			else
			{
				Log(methodName, "File does not exist: " + df.DbSignArchived);
			}
		}

		/// <summary>
		/// Puts back the paging database that belonged to the previous timestamp. It first tries
		/// the name stamped with that timestamp, then falls back to the newest timestamp found for
		/// the file's delta data. On success it records the move in the verification database.
		/// </summary>
		private void RestorePagingDb(DeltaFileNames df, string mainBackupFileNoTs, bool fullBackup = false)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			if (FileOp.Exists(df.DbPagingTimeStamp))
			{
				Log(methodName, "Restoring: " + df.DbPagingTimeStamp + " to " + df.DbPaging);
				// Overwrites the live paging file. The verification record below then ties the
				// archived name to the live name.
				FileOp.SafeMove(df.DbPagingTimeStamp, df.DbPaging, overwrite:true, isExternalLocation:true);
				Log(methodName, "File restored.");
				using (Databases.Verification verification = new Databases.Verification(verificationDb, this.logger))
				{
					verification.Open(this.temporaryFolderProvider.FolderPath);
					verification.RollbackArchival(df.DbPagingTimeStamp, df.DbPaging);
					// Set before disposal so that leaving the using block saves the verification
					// change.
					verification.SuccessfulUpdate = true;
				}
				Log(methodName, "Verification DB updated.");
			}
			else
			{
				Log(methodName, "File does not exist: " + df.DbPagingTimeStamp);
				Log(methodName, "Looking for older timestamp...");
				DateTime latestTimestamp;
				string timestampExt;
				// Looks for the newest existing timestamp of the delta data file under the
				// untimestamped base path. DateTime.MinValue comes back when none is found.
				timestampProvider.GetLatestTimestamp(mainBackupFileNoTs, BackupFileTypes.Delta_DataFile(string.Empty), out latestTimestamp, out timestampExt);
				Log(methodName, "Latest time stamp = " + latestTimestamp.ToString());
				if (latestTimestamp == DateTime.MinValue)
				{
					Log(methodName, "Archived paging file does not exist: " + df.DbPagingTimeStamp);
					// Only a full-backup rollback removes the live paging file when no archive
					// exists. An incremental rollback leaves it in place.
					if (fullBackup)
					{
						// Null this file due to it being past the retention limits, otherwise another retention would be required.
						DeleteFile(df.DbPaging);
					}
					return;
				}
				// Builds the archived name from the paging base name plus the standardized
				// extension of the latest timestamp found above.
				string archivedPagingFile = BackupFileTypes.PagingFile(mainBackupFileNoTs) + BackupFileTypes.StandardExtension(timestampProvider.GetDateTimeExtension(latestTimestamp));
				Log(methodName, "Previous paging file = " + archivedPagingFile);
				if (FileOp.Exists(archivedPagingFile))
				{
					Log(methodName, "Restoring: " + archivedPagingFile + " to " + df.DbPaging);
					FileOp.SafeMove(archivedPagingFile, df.DbPaging, overwrite:true, isExternalLocation:true);
					Log(methodName, "File restored.");
					using (Databases.Verification verification = new Databases.Verification(verificationDb, this.logger))
					{
						verification.Open(this.temporaryFolderProvider.FolderPath);
						verification.RollbackArchival(archivedPagingFile, df.DbPaging);
						verification.SuccessfulUpdate = true;
					}
					Log(methodName, "Verification DB updated.");
				}
				else
				{
					Log(methodName, "Archived paging file does not exist: " + archivedPagingFile);
				}
			}
		}

		/// <summary>
		/// Unpacks the paging database into the temporary folder and returns the unpacked path, or
		/// an empty string when no variant exists. The checks run in order: .altlck, then .locked,
		/// then the plain name. So if both .altlck and .locked exist, only the .altlck copy is
		/// renamed back and used, and the .locked file stays where it is.
		/// </summary>
		private string GetPagingDb(string pagingDb)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Decompressing paging db file: " + pagingDb);
			string tempPagingDb = "";

			if (FileOp.Exists(pagingDb + ".altlck"))
			{
				Log(methodName, "ALT LOCKED FILE EXISTS - renaming to original name");
				// The locked copy is renamed back to the plain name first, because GetDatabase is
				// always called on the plain name.
				FileOp.SafeMove(pagingDb + ".altlck", pagingDb, overwrite:true, isExternalLocation:true);
				Log(methodName, "Locked paging file exists, restore to temp folder (" + this.temporaryFolderProvider.FolderPath + ")");
				tempPagingDb = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(pagingDb));
				Databases.Transfer.GetDatabase(pagingDb, tempPagingDb, this.verificationDb, this.temporaryFolderProvider.FolderPath, false, this.logger);
			}
			else if (FileOp.Exists(pagingDb + ".locked"))
			{
				Log(methodName, "LOCKED FILE EXISTS - renaming to original name");
				FileOp.SafeMove(pagingDb + ".locked", pagingDb, overwrite:true, isExternalLocation:true);
				Log(methodName, "Locked paging file exists, restore to temp folder (" + this.temporaryFolderProvider.FolderPath + ")");
				tempPagingDb = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(pagingDb));
				Databases.Transfer.GetDatabase(pagingDb, tempPagingDb, this.verificationDb, this.temporaryFolderProvider.FolderPath, false, this.logger);
			}
			else if (FileOp.Exists(pagingDb))
			{
				Log(methodName, "Paging file exists, restore to temp folder (" + this.temporaryFolderProvider.FolderPath + ")");
				tempPagingDb = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(pagingDb));
				Databases.Transfer.GetDatabase(pagingDb, tempPagingDb, this.verificationDb, this.temporaryFolderProvider.FolderPath, false, this.logger);
			}
			else
			{
				Log(methodName, "Warning: paging file not found - could be plain text");
			}

			return tempPagingDb;
		}

		/// <summary>
		/// Same lookup order and return contract as GetPagingDb, but for the restore database. An
		/// empty result reaches RollbackRestoreDb, which then only deletes the cached restore
		/// folder and returns.
		/// </summary>
		private string GetRestoreDb(string restoreDb)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Decompressing restore db file: " + restoreDb);
			string tempRestoreUnlockedDb = "";

			if (FileOp.Exists(restoreDb + ".altlck"))
			{
				Log(methodName, "ALT LOCKED FILE EXISTS - renaming to original name");
				FileOp.SafeMove(restoreDb + ".altlck", restoreDb, overwrite:true, isExternalLocation:true);
				Log(methodName, "Restoring to temp folder (" + this.temporaryFolderProvider.FolderPath + ")");
				tempRestoreUnlockedDb = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(restoreDb));
				Databases.Transfer.GetDatabase(restoreDb, tempRestoreUnlockedDb, this.verificationDb, this.temporaryFolderProvider.FolderPath, false, this.logger);
			}
			else if (FileOp.Exists(restoreDb + ".locked"))
			{
				Log(methodName, "LOCKED FILE EXISTS - renaming to original name");
				FileOp.SafeMove(restoreDb + ".locked", restoreDb, overwrite:true, isExternalLocation:true);
				Log(methodName, "Restoring to temp folder (" + this.temporaryFolderProvider.FolderPath + ")");
				tempRestoreUnlockedDb = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(restoreDb));
				Databases.Transfer.GetDatabase(restoreDb, tempRestoreUnlockedDb, this.verificationDb, this.temporaryFolderProvider.FolderPath, false, this.logger);
			}
			else if (FileOp.Exists(restoreDb))
			{
				Log(methodName, "Restore DB exists, restore to temp folder (" + this.temporaryFolderProvider.FolderPath + ")");
				tempRestoreUnlockedDb = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(restoreDb));
				Databases.Transfer.GetDatabase(restoreDb, tempRestoreUnlockedDb, this.verificationDb, this.temporaryFolderProvider.FolderPath, false, this.logger);
			}
			else
			{
				Log(methodName, "*** WARNING: restore DB file not found - could be first backup");
			}

			return tempRestoreUnlockedDb;
		}

		/// <summary>
		/// Copies the archived delta database into the temporary folder and returns the copy's
		/// path, or an empty string when there is no archive. The random GUID suffix keeps names
		/// from colliding across files and repeated runs, which matters because the copy refuses to
		/// overwrite.
		/// </summary>
		private string GetArchivedDeltaDb(string deltaDbArchived)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			Log(methodName, "Getting Delta Db: " + deltaDbArchived);
			string tempDeltaDbPath = "";
			if (FileOp.Exists(deltaDbArchived))
			{
				Log(methodName, "Getting delta db from rollback folder...");

				tempDeltaDbPath = Paths.Combine(this.temporaryFolderProvider.FolderPath, Paths.GetFileName(deltaDbArchived)) + "_archived_" + Guid.NewGuid();

				Log(methodName, "Copying: " + deltaDbArchived + " to " + tempDeltaDbPath);
				FileOp.SafeCopy(deltaDbArchived, tempDeltaDbPath, overwrite:false);
				Log(methodName, "Copied");
			}
			else
			{
				Log(methodName, "Archived Delta Db File does not exist: " + deltaDbArchived);
			}

			return tempDeltaDbPath;
		}

		/// <summary>
		/// Deletes a file if it is present. A missing file is logged rather than treated as an
		/// error, so the Remove helpers below can run on any stage of a backup.
		/// </summary>
		private void DeleteFile(string fileName)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			if (FileOp.Exists(fileName))
			{
				Log(methodName, "Deleting: " + fileName);
				FileOp.SafeDelete(fileName);
			}
			else
			{
				Log(methodName, "File does not exist: " + fileName);
			}
		}

		/// <summary>
		/// Removes the three live delta database variants. Each caller runs this only after any
		/// reabsorb step has finished using the archived copy.
		/// </summary>
		private void RemoveDeltaDbs(DeltaFileNames df)
		{
			DeleteFile(df.DbDelta);
			DeleteFile(df.DbDeltaPlain);
			DeleteFile(df.DbDeltaTreated);
		}

		/// <summary>
		/// Removes the delta data files under the previous timestamp. This runs after the full file
		/// has been rebuilt or found intact.
		/// </summary>
		private void RemoveDeltaDataFiles(DeltaFileNames df)
		{
			DeleteFile(df.DeltaFileNormal);
			DeleteFile(df.DeltaFilePrev);
		}

		private void RemoveDeltaDataNew(DeltaFileNames df)
		{
			DeleteFile(df.DeltaFileNew);
		}

		private void RemoveNewFullBackup(DeltaFileNames df)
		{
			DeleteFile(df.FullFileNormal);
		}

		/// <summary>
		/// Removes the failed timestamp from the unpacked restore database and packs it back to its
		/// compressed location. With skipUpdateFullFile false, it also marks the previous timestamp
		/// as having its full file available. Any error is wrapped as ALTERR_ROLLBACK_304.
		/// </summary>
		private void RollbackRestoreDb(string restoreDbPath, string compRestoreDbPath, DateTime newDateTime, DateTime oldDateTime, bool skipUpdateFullFile=false)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			try
			{
				Log(methodName, "Rolling back: " + restoreDbPath);

				//DELETE THE DT RESTORE FOLDER AS NOT NEEDED AFTER A BAACKUP OPERATION
				var s = Paths.Combine(Paths.GetDirectoryName(compRestoreDbPath), FileAndFolderNames.CachedDtRestoreFolder);
				// The cached restore folder is removed even when no unpacked restore database
				// exists and the method returns early just below.
				Log(MethodBase.GetCurrentMethod().Name, "Deleting DT restore express folder: " + s);
				if (FolderOp.Exists(s))
				{
					FolderOp.Delete(s);
					Log(MethodBase.GetCurrentMethod().Name, "Done");
				}
				else
				{
					Log(MethodBase.GetCurrentMethod().Name, "Folder does not exist.");
				}

				if (!FileOp.Exists(restoreDbPath))
				{
					Log(methodName, "File does not exist");
					return;
				}

				// Substring(1) drops the first character of each extension before it is used as a
				// timestamp key in the restore database.
				string timestampExt    = timestampProvider.GetDateTimeExtension(newDateTime).Substring(1);
				string prevTimestampExt = timestampProvider.GetDateTimeExtension(oldDateTime).Substring(1);
				using (Databases.Restore restoreDBInst = new Databases.Restore(restoreDbPath,this.timestampProvider))
				{
					restoreDBInst.Open(true);
					restoreDBInst.DeleteTimestamp(timestampExt, prevTimestampExt);
					if (!skipUpdateFullFile)
					{
						// Skipped for a full-backup rollback, where the caller passes
						// skipUpdateFullFile true.
						restoreDBInst.UpdateFullFileAvailable(prevTimestampExt, true);
					}
					Log(methodName, "Successfully rolled back restore database.");
				}

				Log(methodName, "Copying back file to: " + compRestoreDbPath);
				// Writes the edited restore database back over the compressed path it was unpacked
				// from.
				Databases.Transfer.PutDatabase(restoreDbPath, compRestoreDbPath, verificationDb, this.temporaryFolderProvider.FolderPath, this.logger, true);
				Log(methodName, "Copied file.");
			}
			catch (Exception e)
			{
				Log(methodName, "Exception in RollBackRestoreDb", e);
				throw new Exception("ALTERR_ROLLBACK_304", e);
			}
		}

		#region Rollback

		/// <summary>
		/// Returns true only when the single latest history entry has a Failed result. Otherwise it
		/// deletes the rollback archive folders and the temporary folder and returns false. Any
		/// error is rethrown as ALTERR_ROLLBACK_305.
		/// </summary>
		public bool IsRollbackRequired()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			bool getOrCreateRequired = false;

			try
			{
				backupHistoryManager.GetOrCreateBackupData(CancellationToken.None);
				// Set only after loading succeeds, so the finally block saves the backup data only
				// when it was actually loaded.
				getOrCreateRequired = true;
				
				List<BackupHistory> latestBackupEntries = this.backupHistoryManager.GetLatestHistoryEntries(1, true).ToList();
				if (latestBackupEntries.Count == 0)
				{
					Log(methodName, "No backup history entries found");
				}
				else
				{
					// Only the one latest entry is examined, so a failure followed by a newer
					// entry of any other result never triggers a rollback here.
					BackupHistory failedBackupEntry = latestBackupEntries.FirstOrDefault(backupHistoryEntry => backupHistoryEntry.BackupResult == BaseResult.Failed);
					if (failedBackupEntry != null)
					{
						Log(methodName, "ROLLBACK REQUIRED FOR TIMESTAMP " + timestampProvider.GetDateTimeExtension(failedBackupEntry.VersionTimestamp).Substring(1));
						return true;
					}
				}

				RollbackCleanupFolders();
				if(this.temporaryFolderProvider != null)
				{
					this.temporaryFolderProvider.Delete();
				}

				return false;
			}
			catch (Exception e)
			{
				Log(methodName, "Error: Cannot check whether rollback is required!!!");
				throw new Exception("ALTERR_ROLLBACK_305", e);
			}
			finally
			{
				if (getOrCreateRequired)
				{
					backupHistoryManager.SetBackupData(CancellationToken.None);
				}
			}
		}

		/// <summary>
		/// Undoes the latest entry when its result is Failed, then records it as Aborted, Postponed
		/// or RolledBack. Aborted takes precedence over postponed, so passing both gives Aborted.
		/// If the latest entry did not fail, it returns without touching files, and the finally
		/// block still saves history. Errors are wrapped as ALTERR_ROLLBACK_306.
		/// </summary>
		public void PerformRollback(bool aborted = false, bool postponed = false)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			bool getOrCreateRequired = false;
			BackupHistory failedBackupEntry = null;
			bool rollbackSuccess = false;
			try
			{
				logger.DebugLogFileList(vmBackupFolder, "Pre-rollback file list");

				this.backupHistoryManager.GetOrCreateBackupData(CancellationToken.None);
				getOrCreateRequired = true;
				failedBackupEntry   = this.backupHistoryManager.GetLatestHistoryEntries(1, true).ToList().FirstOrDefault(backupHistoryEntry => backupHistoryEntry.BackupResult == BaseResult.Failed);

				if (failedBackupEntry == null)
				{
					Log(methodName, "Cannot find any failed backups pending rollback");
					return;
				}
				List<BackupFile> failedBackupFileList = failedBackupEntry.Files.ToList();

				BackupHistory latestSuccessBackupEntry = this.backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, true).ToList().FirstOrDefault();
				// When no earlier backup succeeded there is nothing to go back to, so the VM
				// folder is deleted with the two patterns below passed as filters.
				if (latestSuccessBackupEntry == null)
				{
					Log(methodName, "No successful backup history entries found - deleting folder " + this.vmBackupFolder);
					List<string> matchFileFilters = new List<string>
					{
						".*" + backupPathProvider.BackupDataDbFileName,
						FileAndFolderNames.CbtResetFlag
					};
					FolderOp.Delete(this.vmBackupFolder, matchFileFilters);
					Log(methodName, "Folder deleted");
					failedBackupEntry.BackupResult =
						aborted ? BaseResult.Aborted : 
						postponed ? BaseResult.Postponed :
						BaseResult.RolledBack;
					this.backupHistoryManager.UpdateHistoryEntry(failedBackupEntry);
					Log(methodName, "Updated history entry");
				}
				else
				{
					Log(methodName, "Rolling back to previous successful backup: " + timestampProvider.GetDateTimeExtension(latestSuccessBackupEntry.VersionTimestamp).Substring(1));
					// The restore file list of the last success is the baseline. RollbackFileList
					// also appends to this list any file that exists only in the failed backup.
					List<BackupFile> lastBackupFileList = this.backupHistoryManager.GetRestoreFileList(latestSuccessBackupEntry).ToList();
					foreach (BackupFile bf in lastBackupFileList)
					{
						Log(methodName, "Last successful entry backup file: " + bf.SourceFilePath);
					}
					RollbackFileList(lastBackupFileList, failedBackupFileList);

					failedBackupEntry.BackupResult = aborted ? BaseResult.Aborted : postponed ? BaseResult.Postponed : BaseResult.RolledBack;
					this.backupHistoryManager.UpdateHistoryEntry(failedBackupEntry);
				}

				RollbackCleanupFolders();
				if(this.temporaryFolderProvider != null)
				{
					this.temporaryFolderProvider.Delete();
				}
				Log(methodName, "*** ROLLBACK SUCCESS ***");
				rollbackSuccess = true;
			}
			catch (Exception e)
			{
				Log(methodName, "Exception in Perform Rollback... exiting");
				throw new Exception("ALTERR_ROLLBACK_306", e);
			}
			finally
			{
				if (getOrCreateRequired)
				{
					if (failedBackupEntry != null)
					{
						try
						{
							this.backupHistoryManager.SetBackupData(null, null, null, null, null, null,
								CancellationToken.None,
								operationTimestamp: failedBackupEntry.OperationTimestamp,
								result: failedBackupEntry.BackupResult);
						}
						catch (Exception ex)
						{
							if (rollbackSuccess)
							{
								throw new Exception("ALTERR_ROLLBACK_307", ex);
							}
						}
					}
					else
					{
						this.backupHistoryManager.SetBackupData(CancellationToken.None);
					}
				}
				logger.DebugLogFileList(vmBackupFolder, "Post-rollback file list");
			}
		}

		/// <summary>
		/// Undoes each file the failed backup modified. Paths are compared case-insensitively, the
		/// baseline list is mutated in place, and any failure is wrapped as ALTERR_ROLLBACK_016.
		/// </summary>
		private void RollbackFileList(List<BackupFile> backupFileList, List<BackupFile> failedBackupFileList)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			try
			{
				Log(methodName, "Checking for files that are new");
				foreach (BackupFile failedBackupFile in failedBackupFileList)
				{
					// A file present only in the failed backup is added by reference. For that
					// file, backupFile and the failed entry are the same object, so both
					// timestamps passed to GetDeltaFileNames are equal.
					if (!backupFileList.Any(backupFile => failedBackupFile.SourceFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
					{
						Log(methodName, "NOT FOUND IN PREVIOUS LIST: " + failedBackupFile.SourceFilePath);
						backupFileList.Add(failedBackupFile);
					}
				}

				// Renames the verification database back from its .altlck copy only when the plain
				// file is missing, so an existing verification database is never replaced.
				if (!FileOp.Exists(verificationDb) && FileOp.Exists(verificationDb + ".altlck"))
				{
					Log(methodName, "VERIFICATION DB FILE NEEDS TO BE ROLLED BACK: " + verificationDb);
					FileOp.SafeMove(verificationDb + ".altlck", verificationDb, overwrite:false);
				}

				foreach (BackupFile backupFile in backupFileList)
				{
					DateTime? failedBackupTimestamp = null;
					bool failedBackupModified = false;
					bool failedBackupIsFull = false;
					foreach (BackupFile failedBackupFile in failedBackupFileList)
					{
						if (failedBackupFile.SourceFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase))
						{
							// Records whether the failed entry was a full backup before checking
							// Modified. An unmodified file still skips all rollback work below.
							failedBackupIsFull = failedBackupFile.FullBackupReason != Lannoto.Vmb.SharedContracts.Data.DataTransfer.FullBackupReason.None;
							if (!failedBackupFile.Modified)
							{
								break;
							}
							failedBackupModified = true;
							failedBackupTimestamp = failedBackupFile.VersionTimestamp;
							break;
						}
					}
					if (!failedBackupModified)
					{
						Log(methodName, "File was not updated: " + backupFile.SourceFilePath);
						continue;
					}

					Log(methodName, "Rolling back file: " + backupFile.SourceFilePath);

					// Non-delta files are stored as one timestamped copy per backup. Rolling back
					// therefore only deletes the copy made under the failed timestamp.
					if (!SourceFileTypes.IsFileDeltaType(backupFile.BackupFileName))
					{
						string translationType;
						string backupPath = backupPathProvider.TranslateDestination(mappingsManager, backupFile.SourceFilePath, out translationType);
						backupPath = BackupFileTypes.StandardExtension(backupPath + timestampProvider.GetDateTimeExtension(failedBackupTimestamp.Value));
						Log(methodName, "Backup path = " + backupPath);

						if (FileOp.Exists(backupPath))
						{
							Log(methodName, "Deleting file: " + backupPath);
							FileOp.SafeDelete(backupPath);
						}
						else
						{
							Log(methodName, "File does not exist: " + backupPath);
						}
						continue;
					}

					// The new timestamp is the failed backup's and the previous one is this file's
					// last successful version. All names for this file derive from that pair.
					DeltaFileNames deltaFileNames = GetDeltaFileNames(backupFile, failedBackupTimestamp.Value, backupFile.VersionTimestamp);

					string tempRestoreUnlockedDb = GetRestoreDb(deltaFileNames.DbRestore);
					// A failed full backup is undone by deleting everything it wrote and restoring
					// the archived signature and paging databases. There is no full file to
					// rebuild, so the restore database update skips marking the previous full
					// file.
					if (failedBackupIsFull)
					{
						Log(methodName, "Rolling back full backup");
						RemoveDeltaDataNew(deltaFileNames);
						RemoveNewFullBackup(deltaFileNames);
						RemoveDeltaDbs(deltaFileNames);
						RestoreSignatureDb(deltaFileNames);
						RestorePagingDb(deltaFileNames, backupFile.TemporaryWorkingBackupFullPath, true);
						RollbackRestoreDb(tempRestoreUnlockedDb, deltaFileNames.DbRestore, failedBackupTimestamp.Value, backupFile.VersionTimestamp, skipUpdateFullFile:true);
						continue;
					}

					RemoveDeltaDataNew(deltaFileNames);

					// The branches test the full file's possible names in a fixed order. Each one
					// brings the file back under the previous-timestamp name from wherever an
					// interrupted backup or an earlier rollback left it.
					if (FileOp.Exists(deltaFileNames.FullFileInter))
					{
						Log(methodName, "FULLFILEINTER");
						RemoveDeltaDataFiles(deltaFileNames);
						RemoveDeltaDbs(deltaFileNames);

						Log(methodName, "Moving: " + deltaFileNames.FullFileInter + " to " + deltaFileNames.FullFileNormalPrev);
						// The intermediate copy is simply renamed back to the previous-timestamp
						// name.
						FileOp.SafeMove(deltaFileNames.FullFileInter, deltaFileNames.FullFileNormalPrev, overwrite:true, isExternalLocation:true);

					}
					else if (FileOp.Exists(deltaFileNames.FullFileUpdating))
					{
						Log(methodName, "FULLFILEUPDATING");

						string timestampExt = timestampProvider.GetDateTimeExtension(backupFile.VersionTimestamp).Substring(1);
						Log(methodName, "Reabsorbing");
						// Prefers the delta file under its previous-suffixed name when one exists,
						// and otherwise uses the plain delta data file.
						string deltaPath = FileOp.Exists(deltaFileNames.DeltaFilePrev) ? deltaFileNames.DeltaFilePrev : deltaFileNames.DeltaFileNormal;
						ReabsorbDelta reabsorbDelta = new ReabsorbDelta(verificationDb, this.temporaryFolderProvider.FolderPath, this.timestampProvider, this.logger);
						// The archived delta database and the paging database are unpacked into
						// the temporary folder just for this call. The compressed paging path is
						// passed separately from its unpacked copy.
						reabsorbDelta.Run(
							fullFileName:        deltaFileNames.FullFileUpdating,
							deltaDataFile:       deltaPath,
							deltaDbFile:         GetArchivedDeltaDb(deltaFileNames.DbDeltaArchived),
							pagingFile:          GetPagingDb(deltaFileNames.DbPaging),
							restoreDbFile:       tempRestoreUnlockedDb,
							compPagingDb:        deltaFileNames.DbPaging,
							timeStampToRestore:  timestampExt);

						Log(methodName, "Moving: " + deltaFileNames.FullFileUpdating + " to " + deltaFileNames.FullFileRolledBack);
						// Moving through the rolled-back name marks reabsorption as done. If the
						// process stops before the final move, the next rollback takes the
						// FullFileRolledBack branch and does not reabsorb twice.
						FileOp.SafeMove(deltaFileNames.FullFileUpdating, deltaFileNames.FullFileRolledBack, overwrite:true, isExternalLocation:true);

						RemoveDeltaDataFiles(deltaFileNames);
						RemoveDeltaDbs(deltaFileNames);

						Log(methodName, "Moving: " + deltaFileNames.FullFileRolledBack + " to " + deltaFileNames.FullFileNormalPrev);
						FileOp.SafeMove(deltaFileNames.FullFileRolledBack, deltaFileNames.FullFileNormalPrev, overwrite:true, isExternalLocation:true);
					}
					else if (FileOp.Exists(deltaFileNames.FullFileNormal))
					{
						Log(methodName, "FULLFILENORMAL");

						string timestampExt = timestampProvider.GetDateTimeExtension(backupFile.VersionTimestamp).Substring(1);
						Log(methodName, "Reabsorbing");
						string deltaPath      = FileOp.Exists(deltaFileNames.DeltaFilePrev) ? deltaFileNames.DeltaFilePrev : deltaFileNames.DeltaFileNormal;
						ReabsorbDelta reabsorbDelta = new ReabsorbDelta(verificationDb, this.temporaryFolderProvider.FolderPath, this.timestampProvider, this.logger);
						reabsorbDelta.Run(
							fullFileName: deltaFileNames.FullFileNormal,
							deltaDataFile: deltaPath,
							deltaDbFile: GetArchivedDeltaDb(deltaFileNames.DbDeltaArchived),
							pagingFile: GetPagingDb(deltaFileNames.DbPaging),
							restoreDbFile: tempRestoreUnlockedDb,
							compPagingDb: deltaFileNames.DbPaging,
							timeStampToRestore: timestampExt);

						Log(methodName, "Moving: " + deltaFileNames.FullFileNormal + " to " + deltaFileNames.FullFileRolledBack);
						FileOp.SafeMove(deltaFileNames.FullFileNormal, deltaFileNames.FullFileRolledBack, overwrite:true, isExternalLocation:true);

						RemoveDeltaDataFiles(deltaFileNames);
						RemoveDeltaDbs(deltaFileNames);

						Log(methodName, "Moving: " + deltaFileNames.FullFileRolledBack + " to " + deltaFileNames.FullFileNormalPrev);
						FileOp.SafeMove(deltaFileNames.FullFileRolledBack, deltaFileNames.FullFileNormalPrev, overwrite:true, isExternalLocation:true);
					}
					else if (FileOp.Exists(deltaFileNames.FullFileRolledBack))
					{
						// An earlier rollback already reabsorbed this file, so only the cleanup
						// and the final rename remain.
						Log(methodName, "FULLFILEROLLEDBACK");

						RemoveDeltaDataFiles(deltaFileNames);
						RemoveDeltaDbs(deltaFileNames);

						Log(methodName, "Moving: " + deltaFileNames.FullFileRolledBack + " to " + deltaFileNames.FullFileNormalPrev);
						FileOp.SafeMove(deltaFileNames.FullFileRolledBack, deltaFileNames.FullFileNormalPrev, overwrite:true, isExternalLocation:true);
					}
					else if (FileOp.Exists(deltaFileNames.FullFileNormalPrev))
					{
						Log(methodName, "No action taken on full file");
						// The full file is already under its previous name, so only leftover delta
						// databases are removed.
						RemoveDeltaDbs(deltaFileNames);
					}
					else
					{
						Log(methodName, "Error - Cannot find any files and this is not a first backup!");
						throw new Exception("ALTERR_ROLLBACK_045");
					}

					// Runs for every delta-type file that took any branch except the full-backup
					// one. The previous signature database and the restore history then match the
					// restored full file.
					RestoreSignatureDb(deltaFileNames);
					RollbackRestoreDb(tempRestoreUnlockedDb, deltaFileNames.DbRestore, failedBackupTimestamp.Value, backupFile.VersionTimestamp);
				}
			}
			catch (Exception e)
			{
				Log(methodName, "ROLLBACK FAILED");
				throw new Exception("ALTERR_ROLLBACK_016", e);
			}
		}

		/// <summary>
		/// Deletes rollback archive folders found exactly two levels below the VM backup folder. A
		/// folder counts as an archive when its full path contains the rollback folder name
		/// anywhere. Errors are wrapped as ALTERR_ROLLBACK_107.
		/// </summary>
		private void RollbackCleanupFolders()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			try
			{
				Log(methodName, "Cleaning up rollback archive folders");

				List<string> foldersToCheck = new List<string>();
				// Only the direct children are listed here, and only their children are tested
				// below. An archive at any other depth is left in place.
				List<string> folderList = FolderSearch.GetDirectories(vmBackupFolder).ToList();
				Log(methodName, "Found " + folderList.Count + " parent folders");
				foreach (string folder in folderList)
				{
					Log(methodName, "Checking: " + folder);
					List<string> childFolderList = FolderSearch.GetDirectories(folder).ToList();
					Log(methodName, "Found " + childFolderList.Count + " child folders");
					foldersToCheck.AddRange(childFolderList);
				}
				foreach (string folderPath in foldersToCheck)
				{
					if (FolderOp.Exists(folderPath))
					{
						if (folderPath.Contains(FileAndFolderNames.RollbackFolder))
						{
							Log(methodName, "Folder is a rollback archive: " + folderPath);
							// Called with an empty filter list, in contrast to the two patterns
							// used when the whole VM folder is deleted.
							FolderOp.Delete(folderPath, new List<string>());
							Log(methodName, "Folder deleted");
						}
						else
						{
							Log(methodName, "Folder is not a rollback archive: " + folderPath);
						}
					}
					else
					{
						Log(methodName, "Folder does not exist: " + folderPath);
					}
				}
				Log(methodName, "Finished cleaning up rollback archive folders successfully");
			}
			catch (Exception e)
			{
				Log(methodName, "Exception when deleting rollback archive");
				throw new Exception("ALTERR_ROLLBACK_107", e);
			}
		}

		#endregion // Rollback

	}

}
