using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.Controllers.Helpers
{
    /// <summary>
    /// Applies a day-count or fixed-date retention policy to one virtual machine's backup store. It
    /// marks the older file versions and history entries as maintained in the backup database,
    /// saves it, and then deletes those files or moves them to a trash folder.
    /// </summary>
    public class RetentionProvider : IRetentionProvider
    {
        private const string TrashedFileExtension = "trash";

        private ILogProvider logger;
        private readonly IBackupHistoryManager backupHistoryManager;
        private readonly IPathTimestampProvider timestampProvider;

        /// <summary>
        /// RetentionProvider for traversing, ascertaining and executing removal of files 
        /// from the backup folders according provided parameters
        /// </summary>
        /// <param name="backupHistoryManager"></param>
        /// <param name="timestampProvider"></param>
        /// <param name="logger">Optional</param>
        public RetentionProvider(IBackupHistoryManager backupHistoryManager, IPathTimestampProvider timestampProvider, ILogProvider logger = null)
        {
            this.backupHistoryManager = backupHistoryManager;
            this.timestampProvider = timestampProvider;
            this.logger = logger ?? new BlankLogProvider();
        }

        public RetentionResults PerformRetention(int numberOfDays)
        {
            // The constructor already substitutes a blank logger, so this only matters if the
            // field is cleared after construction.
            if (logger == null)
                logger = new BlankLogProvider();

            // Zero or negative days would put the cutoff at or after the latest version, which
            // MaintainPeriodFiles rejects later anyway; failing here gives a clearer message.
            if (numberOfDays < 1)
            {
                var message = $"The number of days provided is less than 1: {numberOfDays}";
                logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new Exception(message);
            }

            // Initiate passes in the latest successful entry, so the cutoff is measured from the
            // last good backup rather than from the latest attempt.
            return Initiate(latestBackupHistoryEntry =>
            {
                var retentionPeriod = new TimeSpan(numberOfDays, 0, 0, 0);
                var latestVersionTs = latestBackupHistoryEntry.VersionTimestamp;
                // Example: a latest version timestamp of 10 March with numberOfDays 7 gives a
                // cutoff of 3 March, whatever the clock time is when the job runs.
                var retentionCutoffDate = latestVersionTs - retentionPeriod; //deliberately using the Version Timestamp and not the Operation Timestamp.

                return MaintainPeriodFiles(latestBackupHistoryEntry, retentionCutoffDate);
            });
        }

        public RetentionResults PerformRetention(DateTime retentionCutOffDate)
        {
            if (logger == null)
                logger = new BlankLogProvider();

            return Initiate(latestBackupHistoryEntry => MaintainPeriodFiles(latestBackupHistoryEntry, retentionCutOffDate));
        }

        /// <summary>
        /// Initialises the complete retention job by loading the backup history and 
        /// retrieving pertinent results to then execute file removal operations.
        /// </summary>
        /// <param name="maintainPeriodFiles"></param>
        /// <returns></returns>
        private RetentionResults Initiate(Func<BackupHistory, LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>>> maintainPeriodFiles)
        {
            logger.Trace(MethodBase.GetCurrentMethod().Name, "Initiating retention job");

            var dbSaved = false;
            var dbLoaded = false;

            try
            {
                if (backupHistoryManager.OriginalLockedDatabaseExists == false && backupHistoryManager.OriginalUnlockedDatabaseExists == false)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "There is no BackupData (Locked or Unlocked) in this backup folder.  Therefore Retention has been stopped.");
                    return null;
                }

                // Once this succeeds, the finally block always writes the database back, even when
                // an exception is thrown later.
                backupHistoryManager.GetBackupData(true);
                dbLoaded = true;

                // The entry handed to the period logic is the latest Successful one. The
                // unfiltered latest entry below is only used to check whether a run is still in
                // progress.
                var latesLockedBackupHistoryEntry = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Successful).FirstOrDefault();
                var latestBackupHistoryEntry = backupHistoryManager.GetLatestHistoryEntries(1).FirstOrDefault();

                if (latestBackupHistoryEntry == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "No backups have yet taken place with this Virtual Machine, so the retention job is stopped");
                    return null;
                }

                if (latesLockedBackupHistoryEntry == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "No successful backups have yet taken place with this Virtual Machine, so the retention job is stopped");
                    return null;
                }

                // Only a finished run of any outcome lets retention go ahead. Any other result
                // means a backup may still be writing to the store, so its files must not be moved
                // under it.
                if (latestBackupHistoryEntry.BackupResult != BaseResult.Successful &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Warning &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Failure &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Aborted)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "The last backup taken of this Virtual Machine was not successful, aborted or failed.  It is either In Progress or Paused so the retention job is stopped");
                    return null;
                }

                var result = maintainPeriodFiles.Invoke(latesLockedBackupHistoryEntry);

                // Materialised once so that the timestamps, the file operations and the returned
                // results all work from the same list.
                var maintainedFiles = result.Item1.ToList();
                //Item1 - maintaned backup files

                var distinctTimestamps = maintainedFiles.Select(maintainedFile => maintainedFile.BackupFile.File.OperationTimestamp).Distinct();

                //go through and mark the different backup histories as maintained
                foreach (var operationalTimestamp in distinctTimestamps)
                {
                    // This marks the history entries that own the maintained file versions. These
                    // can differ from the entries GetFilesToMaintain walked, because older
                    // versions are gathered by path and timestamp across the whole store.
                    var historyToUpdate = backupHistoryManager.GetHistoryEntry(operationalTimestamp);
                    historyToUpdate.Maintained = true;
                    backupHistoryManager.UpdateHistoryEntry(historyToUpdate);
                }

                // The database is saved before any file is touched. A crash during deletion then
                // leaves records flagged as maintained rather than records pointing at files that
                // are gone.
                backupHistoryManager.SetBackupData(); //save the database before the files are removed
                dbSaved = true;

                ExecuteRetentionOperations(maintainedFiles, backupHistoryManager.VirtualMachineDirectoryPath);

                //Item2 - history backup files
                return new RetentionResults(maintainedFiles, result.Item2);
            }
            finally
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Finished retention job");

                // When an early exception happens after loading, the in-memory changes are still
                // persisted. On the normal path the save has already run, so it is not repeated.
                if (dbLoaded && !dbSaved)
                {
                    backupHistoryManager.SetBackupData();
                }
            }
        }

        /// <summary>
        /// MaintainPeriodFiles wrapper
        /// </summary>
        /// <param name="latestBackupHistoryEntry"></param>
        /// <param name="retentionCutoffDate"></param>
        /// <returns>Maintained backup files</returns>
        private LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>> MaintainPeriodFiles(BackupHistory latestBackupHistoryEntry, DateTime retentionCutoffDate)
        {
            var latestVersion = latestBackupHistoryEntry.VersionTimestamp;

            logger.Trace(MethodBase.GetCurrentMethod().Name, $"The retention cutoff date is {retentionCutoffDate}");
            logger.Trace(MethodBase.GetCurrentMethod().Name, $"The last backup VersionTS date is {latestVersion}");

            // Requires the cutoff to be strictly before the latest version. Otherwise the newest
            // backup's own files could fall inside the retention window.
            if (retentionCutoffDate >= latestVersion)
            {
                var message = $"The retention cut off date ({retentionCutoffDate}) is greater or equal to the Version Timestamp of the latest backup ({latestVersion})";
                logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new Exception(message);
            }

            //GetFilesToMaintain
            List<BackupHistory> historyEntriesToMarkAsMaintained;
            var backupFilesToSetAsMaintained = new List<BackupHistory>();
            var filesToDelete = GetFilesToMaintain(retentionCutoffDate, latestBackupHistoryEntry, out historyEntriesToMarkAsMaintained).ToList();

            //mark every entry in the history as maintained, where we're deleting any files at all
            foreach (var backupHistory in historyEntriesToMarkAsMaintained)
            {
                // Only entries that change state are written and reported, so entries maintained
                // by an earlier run are left out of the returned list.
                if (backupHistory.Maintained == false)
                {
                    backupHistory.Maintained = true;
                    backupHistoryManager.UpdateHistoryEntry(backupHistory);
                    backupFilesToSetAsMaintained.Add(backupHistory);
                }
            }

            //mark the selected files for maintenance
            foreach (var maintainedFile in filesToDelete)
            {
                // Debug is not imported among this file's usings. GetFilesToMaintain skips files
                // that were already maintained, but only on its first pass, so an older version
                // found by the path query can still trip this.
                Debug.Assert(!maintainedFile.File.Maintained, "The backup file should not have been set to Maintained at this point because we're running the maintainance process on it at the moment");

                maintainedFile.File.Maintained = true;
                backupHistoryManager.BackupFilesManager.UpdateBackupFiles(new[] { maintainedFile.File });
            }

            // Each file is tagged RetentionMaintained.False here. It is the result passed on to
            // the file operations, not a record that the operation succeeded.
            var maintainedFilesWithOperation = filesToDelete
                .Select(maintainedFile => new PostRetentionBackupFile(maintainedFile, RetentionMaintained.False)).ToList();

            return new LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>>(maintainedFilesWithOperation,
                backupFilesToSetAsMaintained);
        }

        /// <summary>
        /// Delete/move given files
        /// </summary>
        /// <param name="backupFiles"></param>
        /// <param name="absoluteBaseRepositoryPath"></param>
        private void ExecuteRetentionOperations(IEnumerable<PostRetentionBackupFile> backupFiles, string absoluteBaseRepositoryPath)
        {
            foreach (var backupFileHolder in backupFiles)
            {
                var backupFile = backupFileHolder.BackupFile.File;

                DeleteBackupFile(backupFile, absoluteBaseRepositoryPath);
            }
        }

        /// <summary>
        /// For the given operationTimestamp, find all the backup files referenced by it, 
        /// and then for each, find all the older copies of the same file and put them on
        /// the list to be deleted pending certain logic (i.e., use only in conjunction with 
        /// maintainence report).
        /// </summary>
        /// <param name="retentionCutoffDate">Backups older than this date will be deleted</param>
        /// <param name="latestBackupHistoryEntry">Last Virtual Machine (VM) backup entry</param>
        /// <param name="historyEntriesToMarkAsMaintained">
        /// Backup history entries to mark as maintained.
        /// Where we are maintaining files, we need to mark the corresponding history
        /// entry as maintained, even if we didn't delete all the files it references. 
        /// </param>
        /// <returns></returns>
        private IEnumerable<PreRetentionBackupFile> GetFilesToMaintain(DateTime retentionCutoffDate, BackupHistory latestBackupHistoryEntry, out List<BackupHistory> historyEntriesToMarkAsMaintained)
        {
            var filesToDelete = new List<PreRetentionBackupFile>();

            historyEntriesToMarkAsMaintained = new List<BackupHistory>();

            logger.Trace(MethodBase.GetCurrentMethod().Name, "GetFilesToMaintain.  Retention Cut Off Date: " + retentionCutoffDate);

            // This repeats the caller's check, now also against the operation timestamp, so that
            // neither timestamp of the latest good backup can fall before the cutoff.
            if (retentionCutoffDate >= latestBackupHistoryEntry.OperationTimestamp ||
                retentionCutoffDate >= latestBackupHistoryEntry.VersionTimestamp)
            {
                throw new Exception("Cannot perform retention, because the cutoff timestamp is newer or equal to the latest backup timestamp (OTS or VTS).");
            }

            // Only successful entries are considered, so a failed or aborted run between two good
            // ones never decides which files are superseded.
            var sortedOperationalHistoryEntries = backupHistoryManager.GetLatestHistoryEntries(int.MaxValue, BaseResult.Successful)
                .OrderBy(history => history.OperationTimestamp)
                .ToList();

            //retention is dependent on the Operation Timestamps AND the version timestamps being sorted correctly, and therefore the Version Timestamps need to be sorted correctly too.
            var oldest = DateTime.MinValue;
            // After sorting by operation timestamp, the version timestamps must not decrease
            // either. The version cutoff comparisons below rely on the two orders matching.
            foreach (var entry in sortedOperationalHistoryEntries)
            {
                if (oldest > entry.VersionTimestamp)
                {
                    throw new Exception("Cannot perform retention, because the version timestamps in the Backup Database are not correctly sorted in ascending order.");
                }
                oldest = entry.VersionTimestamp;
            }

            // The key is the source path, compared case-insensitively. A null value means that
            // path is seen but not to be deleted. A timestamp means every stored version up to and
            // including that time can be removed.
            var filesToMarkAsUnmaintained = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);

            //Iterate through history entries from oldest to newest
            for (var i = 0; i < sortedOperationalHistoryEntries.Count - 1; i++)
            {
                var prev = sortedOperationalHistoryEntries[i];
                var next = sortedOperationalHistoryEntries[i + 1];

                var backupLogString = $"VTS = {prev.VersionTimestamp} OTS = {prev.OperationTimestamp}";
                logger.Trace(MethodBase.GetCurrentMethod().Name, $"Checking whether to maintain history entry: {backupLogString}");

                var backupNextLogString = $"VTS = {next.VersionTimestamp} OTS = {next.OperationTimestamp}";
                logger.Trace(MethodBase.GetCurrentMethod().Name, $"By comparing to next history entry: {backupNextLogString}");

                // Entries are in ascending order, so once one reaches the cutoff all later entries
                // do as well.
                if (prev.VersionTimestamp >= retentionCutoffDate)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Newer than retentionCutoffDate.  Stop");
                    break; // This file was created after the retention Cutoff date, we are all done.
                }

                if (prev.OperationTimestamp == latestBackupHistoryEntry.OperationTimestamp)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Seems to be latest backup.  Stop");
                    break; //We should never try and delete that relates to the latest backup because it could cause instability.
                }

                var allFilesOfOlderBackup = prev.Files.ToList();
                foreach (var file in allFilesOfOlderBackup)
                {
                    // Excluded files and versions already maintained are never used as a deletion
                    // anchor.
                    if (file.Maintained || file.Excluded)
                        continue;

                    if (!filesToMarkAsUnmaintained.ContainsKey(file.SourceFilePath))
                    {
                        // The path is registered even if no deletion follows, so the final pass
                        // sees every path that was examined.
                        filesToMarkAsUnmaintained.Add(file.SourceFilePath, null); // default value is null. The null signifies that we aren't planning on deleting this file.
                    }

                    var backupFilelogString = $"File = {file.SourceFilePath}VTS = {file.VersionTimestamp} OTS = {file.OperationTimestamp} Updated = {file.Updated}";
                    logger.Trace(MethodBase.GetCurrentMethod().Name, $"Checking whether to maintain backup file: {backupFilelogString}");

                    var fileHasBeenMarkedForDeletion = false;
                    var activeSourceFilePath = file.SourceFilePath;
                    var olderFile_VersionTimestamp = file.VersionTimestamp;
                    // A file counts as superseded only when the next successful backup either
                    // dropped it or holds exactly one updated copy of it. An unchanged copy in the
                    // next backup still depends on this version.
                    var filesInBackupUnderInvestigation = next.Files.Where(f => f.SourceFilePath.Equals(activeSourceFilePath, StringComparison.OrdinalIgnoreCase)).ToList();

                    if (filesInBackupUnderInvestigation.Count == 0)
                    {
                        //This file was not in the next snapshot, We can delete it (because this backup supercedes it)
                        fileHasBeenMarkedForDeletion = true;
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "File was not included in the next backup set.  We can delete it.: " + activeSourceFilePath);
                    }
                    else if (filesInBackupUnderInvestigation.Count == 1 && filesInBackupUnderInvestigation[0].Updated)
                    {
                        // An updated copy must have a newer version than the one it replaces.
                        // Anything else means the database is inconsistent, and the whole job
                        // stops instead of guessing.
                        if (olderFile_VersionTimestamp >= filesInBackupUnderInvestigation[0].VersionTimestamp)
                        {
                            throw new Exception("Retention routine aborted due to incorrect version timestamp logic in the backup database.");
                        }

                        //The File in this backup has been updated in a subsequent backup.  So we are safe to delete it.
                        fileHasBeenMarkedForDeletion = true;
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "File was updated in the next backup set.  We can delete it.: " + activeSourceFilePath);
                    }
                    else if (filesInBackupUnderInvestigation.Count > 1)
                    {
                        fileHasBeenMarkedForDeletion = false;
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "More than one matching file found in next backup - something went wrong.  Do not delete file.: " + activeSourceFilePath);
                    }

                    if (fileHasBeenMarkedForDeletion)
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "File Marked for deletion.  Update File Cutoff Timestamp.: " + activeSourceFilePath + " TS: " + olderFile_VersionTimestamp);
                        // Later iterations overwrite this value, so each path ends with the newest
                        // superseded version before the cutoff.
                        filesToMarkAsUnmaintained[activeSourceFilePath] = olderFile_VersionTimestamp;
                    }
                } //end search through files in backup under investigation

                logger.Trace(MethodBase.GetCurrentMethod().Name, $"Mark history entry {backupLogString} as maintained");

                // The entry is recorded even when none of its files were selected, as long as it
                // is older than the cutoff and is not the latest backup.
                historyEntriesToMarkAsMaintained.Add(prev);

            } //end iteration through history entries


            foreach (var kvp in filesToMarkAsUnmaintained)
            {
                var sourceFilePath = kvp.Key;
                var cutoffTime = kvp.Value;
                if (cutoffTime.HasValue)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, $"Cutoff time for file {sourceFilePath} is {cutoffTime}: ");
                    // This removes every stored version of the path up to the per-path cutoff that
                    // is neither maintained nor excluded, oldest first, including versions from
                    // entries outside the loop above.
                    var existingFiles = backupHistoryManager.BackupFilesManager
                        .QueryOlderThanOrEqualTo(cutoffTime.Value)
                        .Where(f => f.SourceFilePath.Equals(sourceFilePath, StringComparison.OrdinalIgnoreCase) && !f.Maintained && !f.Excluded)
                        .OrderBy(f => f.VersionTimestamp)
                        .ToList();

                    foreach (var file in existingFiles)
                    {
                        var backupLogString = $"File = {file.SourceFilePath}VTS = {file.VersionTimestamp} OTS = {file.OperationTimestamp} Updated = {file.Updated}";
                        logger.Trace(MethodBase.GetCurrentMethod().Name, $"FILE NOT REQUIRED - MARK FOR DELETION: {backupLogString}");
                        filesToDelete.Add(new PreRetentionBackupFile(file, RetentionOperation.DeleteFile));
                    }
                }
            }
            return filesToDelete;
        }

        /// <summary>
        /// Deletes a file from a given backup directory
        /// </summary>
        /// <param name="fileLocation">Absolute path to file</param>
        /// <returns></returns>
        private bool PerformFileDeletion(string fileLocation)
        {
            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deleting file: {0}", fileLocation));

            try
            {
                // Failures are logged and reported as false, so one locked file does not stop the
                // remaining deletions.
                FileOp.SafeDelete(fileLocation);
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("File deleted"));
                return true;
            }
            catch (Exception e)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to delete backup file", e);
                return false;
            }
        }

        /// <summary>
        /// Deletes the given backup file from the given absolute base repository path, or trashes it
        /// when it is the only timestamped copy of the file in its folder.
        /// </summary>
        /// <param name="backupFile"></param>
        /// <param name="absoluteBaseRepositoryPath"></param>
        /// <returns></returns>
        private bool DeleteBackupFile(BackupFile backupFile, string absoluteBaseRepositoryPath)
        {
            var fileLocation = backupHistoryManager.BackupFilesManager
                                                   .ConstructAbsoluteRepositoryPath(backupFile,
                                                                                    absoluteBaseRepositoryPath,
                                                                                    backupFile.ToString());

            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("DELETING backup file: {0}", fileLocation));

            var fileFolder = Paths.GetDirectoryName(fileLocation);
            var fileName = Paths.GetFileName(fileLocation);

            // A missing file is skipped quietly. Its database record has already been marked as
            // maintained.
            if (!FileOp.Exists(fileLocation))
            {
                return false; //seems not to exist
            }

            // A name with no extractable timestamp is never removed. DateTime.MinValue is the
            // provider's value for no timestamp.
            if (this.timestampProvider.ExtractTimestamp(fileName) == DateTime.MinValue)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Safety do not delete - this file does not have a timestamp. file: {0}", Paths.Combine(fileFolder, fileName)));
                return false; //no timestamps
            }

            //determine whether we should trash the backup file, or whether we should really delete it.
            //If there are other timestamped files which match the file filter then delete it, otherwise trash it.

            var careful = true; //set to false later is we are sure we can delete
            var searchPathRx = this.timestampProvider.StripTimestamp(fileName);
            // Example: for a name that strips to "disk", the pattern is "disk-*", which matches
            // every timestamped copy in the same folder.
            var searchPathWc = searchPathRx + "-*"; //matches everything with any timestamp

            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Searching for file pattern: {0} in: {1}", searchPathWc, fileFolder));

            try
            {
                var matchingFiles = FolderSearch.GetFilePattern(fileFolder, searchPathWc).ToList();
                // When the folder holds one match or fewer (the file itself), deleting it would
                // leave no copy, so it is trashed instead. If the search fails, careful stays true
                // and the file is trashed.
                careful = matchingFiles.Count <= 1;
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Matching files count: " + matchingFiles.Count));
            }
            catch (Exception e)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Cannot get file pattern", e);
            }

            if (careful)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashing file: {0}", fileLocation));
                return TrashBackupFile(backupFile, fileLocation, searchPathRx);
            }

            // we can delete it

            if (!PerformFileDeletion(fileLocation))
            {
                return false;
            }

            //now delete the paging db file if one exists
            if (this.backupHistoryManager.BackupFilesManager.IsDeltaFile(backupFile))
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Checking for delta files"));

                var helperFileNames = backupFile.GetPagingFileNames();

                foreach (var helperFileName in helperFileNames)
                {
                    var helperFilePath = Paths.Combine(fileFolder, helperFileName);

                    if (FileOp.Exists(helperFilePath))
                    {
                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Found helper file to delete: {0}", helperFilePath));
                        // Its result is ignored, so a helper that cannot be deleted does not
                        // change the return value.
                        this.PerformFileDeletion(helperFilePath);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Renames a given backup file by adding a .trash extension and moving the 
        /// file into a directory called "DeletedFiles" within the backup directory.
        /// </summary>
        /// <param name="backupFile"></param>
        /// <param name="fileLocation"></param>
        /// <param name="originalFileNameWithoutTimestamp"></param>
        /// <returns></returns>
        private bool TrashBackupFile(BackupFile backupFile, string fileLocation, string originalFileNameWithoutTimestamp)
        {
            var fileFolder = Paths.GetDirectoryName(fileLocation);
            var fileName = Paths.GetFileName(fileLocation);

            // Keeps the timestamped name and adds the .trash extension, so trashed copies cannot
            // match the "-*" search pattern again.
            var fileInTrashFolderFilename = $"{fileName}.{TrashedFileExtension}";
            var trashFolderLocation = Paths.Combine(fileFolder, "DeletedFiles");

            if (!FolderOp.Exists(trashFolderLocation))
            {
                try
                {
                    // If creation fails, the move below still runs and reports failure through its
                    // own catch.
                    FolderOp.Create(trashFolderLocation);
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Created trash folder: {0}", trashFolderLocation));
                }
                catch (Exception e)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash backup file because trash directory " + trashFolderLocation + " cannot be created", e);
                }
            }
            else
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trash folder exists: {0}", trashFolderLocation));
            }

            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashing backup file: {0}", Paths.Combine(trashFolderLocation, fileInTrashFolderFilename)));

            try
            {
                // The third argument is passed as true here and for every helper move below.
                FileOp.SafeMove(Paths.Combine(fileFolder, fileName), Paths.Combine(trashFolderLocation, fileInTrashFolderFilename), true);
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashed file"));
            }
            catch (Exception e)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash backup file", e);
                return false;
            }

            //trash the paging db helper files together with the db
            if (this.backupHistoryManager.BackupFilesManager.IsDeltaFile(backupFile))
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Checking for paging db helper files"));

                var helperFileNames = backupFile.GetPagingFileNames();
                // This is the paging helper named after the base file without a timestamp. It is
                // used only when no timestamped helper was found.
                var helperFilesWithoutTimestampe = new string[] { BackupFileTypes.PagingFile(originalFileNameWithoutTimestamp) };

                var foundHelperFileWithTimestamp = false;
                foreach (var helperFileName in helperFileNames)
                {
                    var helperFilePath = Paths.Combine(fileFolder, helperFileName);

                    if (FileOp.Exists(helperFilePath))
                    {
                        foundHelperFileWithTimestamp = true; //We don't need to wory about looking for the files without the timestamp, because we found one with a timestamp.

                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Found helper file to trash: {0}", helperFilePath));
                        var safeFileName = Paths.Combine(trashFolderLocation, helperFileName + ".trash");
                        try
                        {
                            FileOp.SafeMove(helperFilePath, safeFileName, true);
                            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashed file: {0}", safeFileName));
                        }
                        catch (Exception e)
                        {
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash paging file", e);
                        }
                    }
                }
                if (foundHelperFileWithTimestamp == false)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Checking for helper files without timestamps"));

                    foreach (var helperFileName in helperFilesWithoutTimestampe)
                    {
                        var helperFilePath = Paths.Combine(fileFolder, helperFileName);

                        if (FileOp.Exists(helperFilePath))
                        {
                            // Untimestamped helpers go to ArchivedFiles rather than DeletedFiles.
                            var archiveFolderLocation = Paths.Combine(fileFolder, "ArchivedFiles");

                            if (!FolderOp.Exists(archiveFolderLocation))
                            {
                                try
                                {
                                    FolderOp.Create(archiveFolderLocation);
                                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Created archive folder: {0}", archiveFolderLocation));
                                }
                                catch (Exception e)
                                {
                                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash backup file because archive directory " + archiveFolderLocation + " cannot be created", e);
                                }
                            }
                            else
                            {
                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Archive folder exists: {0}", archiveFolderLocation));
                            }

                            foundHelperFileWithTimestamp = true;

                            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Found helper file to archvie: {0}", helperFilePath));
                            // The file's version timestamp is added to the name, so archived
                            // helpers from different versions do not overwrite one another.
                            var archivedFileName = BackupFileTypes.StandardExtension(helperFileName + this.timestampProvider.GetDateTimeExtension(backupFile.VersionTimestamp));
                            var archivedFilePath = Paths.Combine(archiveFolderLocation, archivedFileName + ".trash");
                            try
                            {
                                FileOp.SafeMove(helperFilePath, archivedFilePath, true);
                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Archived file"));
                            }
                            catch (Exception e)
                            {
                                logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to archive paging file", e);
                            }
                        }
                    }
                }
            }

            // Returns true once the main file is moved, even if moving a helper fails.
            return true;
        }
    }
}
