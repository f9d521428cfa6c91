/*
 * Applies age-based retention to a virtual machine's backup folder. It loads the backup database
 * through the history manager, picks backup files from sessions older than a cutoff that a later
 * session has superseded, flags them and their history entries as Maintained, saves the database
 * and then removes the files from disk. Both PerformRetention overloads set the shared full-delete
 * flag and hand Initiate a delegate. That delegate turns the latest successful history entry into
 * a cutoff and calls MaintainPeriodFiles, which relies on GetFilesToMaintain for selection. Once
 * the database is loaded, Initiate writes it back even when it stops early or throws. Disk removal
 * goes through DeleteBackupFile, which deletes a version outright only when other versions remain
 * or full delete is allowed, and otherwise moves it and its paging helper files into a
 * DeletedFiles subfolder through TrashBackupFile.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Data.DataTransfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.ControllersV5.Helpers
{
    /// <summary>
    /// Holds the history manager that owns the backup database and file records, and the timestamp
    /// provider used to read and strip timestamps in backup file names.
    /// </summary>
    public class RetentionProvider : IRetentionProvider
    {
        /// <summary>
        /// Never null after construction: the constructor substitutes a BlankLogProvider when none
        /// is given, and each PerformRetention checks again.
        /// </summary>
        private ILogProvider logger;
        private readonly IBackupHistoryManager backupHistoryManager;
        private readonly IPathTimestampProvider timestampProvider;
        /// <summary>
        /// Set at the start of every PerformRetention call and read by MaintainPeriodFiles,
        /// GetFilesToMaintain and DeleteBackupFile. When true it lifts the guards that protect the
        /// latest backup and the last remaining version of a file. It stays in force until the next
        /// PerformRetention call on this instance.
        /// </summary>
        private bool v7ModeAllowFullDelete;

        /// <summary>
        /// Appended after a dot to the name of a backup file moved into the DeletedFiles folder;
        /// the paging-file moves use the same ".trash" text written inline.
        /// </summary>
        private const string TrashedFileExtension = "trash";

        public RetentionProvider(IBackupHistoryManager backupHistoryManager, IPathTimestampProvider timestampProvider, ILogProvider logger = null)
        {
            this.backupHistoryManager = backupHistoryManager;
            this.timestampProvider = timestampProvider;
            this.logger = logger ?? new Contracts.Interfaces.Logging.BlankLogProvider();
        }

        /// <summary>
        /// Day-count overload: the cutoff is measured back from the version timestamp of the latest
        /// successful backup, and full delete is always off.
        /// </summary>
        public RetentionResults PerformRetention(int numberOfDays)
        {
            if (logger == null) logger = new Contracts.Interfaces.Logging.BlankLogProvider();

            // Zero or negative day counts are rejected before any backup data is loaded, with the
            // message both traced and thrown.
            if (numberOfDays < 1)
            {
                var message = string.Format("The number of days provided is less than 1: {0}", numberOfDays);
                logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new Exception(message);
            }

            v7ModeAllowFullDelete = false;
            return Initiate(latestBackupHistoryEntry =>
            {
                // Example: a latest version timestamp of the 10th at 12:00 with numberOfDays 7
                // gives a cutoff of the 3rd at 12:00. Because numberOfDays is at least 1, this
                // cutoff is always strictly earlier than that timestamp, so the cutoff check in
                // MaintainPeriodFiles cannot throw on this path.
                var oneDay = new TimeSpan(numberOfDays, 0, 0, 0);
                var maintainedDate = latestBackupHistoryEntry.VersionTimestamp - oneDay; //We maintain backups starting from Friday - (7 days) = Friday.  Files kept from sunday to saturday in that case.
                return MaintainPeriodFiles(latestBackupHistoryEntry, maintainedDate);
            });
        }

        /// <summary>
        /// Date overload: the caller supplies the cutoff directly. With allowFullDelete true the
        /// cutoff may reach or pass the latest backup, and every version older than it can be
        /// removed.
        /// </summary>
        public RetentionResults PerformRetention(DateTime retentionCutOffDate, bool allowFullDelete = false)
        {
            if (logger == null) logger = new Contracts.Interfaces.Logging.BlankLogProvider();
            v7ModeAllowFullDelete = allowFullDelete;
            return Initiate(latestBackupHistoryEntry =>
            {
                return MaintainPeriodFiles(latestBackupHistoryEntry, retentionCutOffDate);
            });
        }

        /// <summary>
        /// Shared driver for both overloads. The delegate receives the latest successful history
        /// entry and returns the files chosen for deletion plus the history entries it newly
        /// marked. Null is returned whenever retention is skipped.
        /// </summary>
        private RetentionResults Initiate(Func<BackupHistory, LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>>> maintainPeriodFiles)
        {
            logger.Trace(MethodBase.GetCurrentMethod().Name, "Initiating retention job");

            // These two flags drive the finally block: the database is written back only if it was
            // loaded and not yet saved.
            var backupDataSaved = false;
            var originalLockedDataExists = false;
            try
            {
                //No backup data files, no retention job progress, just finish the job
                if (!backupHistoryManager.OriginalLockedDatabaseExists && !backupHistoryManager.OriginalUnlockedDatabaseExists)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "There is no BackupData (Locked or Unlocked) in this backup folder.  Therefore Retention has been stopped.");
                    return null;
                }

                // Loads the backup database; from here on the finally block must save it, hence
                // the flag on the next line.
                backupHistoryManager.GetBackupData(true);
                originalLockedDataExists = true;

                // Two lookups: the latest entry with a Successful result, used as the retention
                // anchor, and the latest entry of any result, used only to decide whether a backup
                // is still running.
                var latestSuccessfulBackupHistoryEntry = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Successful, true).FirstOrDefault();
                var latestBackupHistoryEntry = backupHistoryManager.GetLatestHistoryEntries(1, true).FirstOrDefault();

                //No backups have yet taken place, no retention job progress, just finish the job
                if (latestBackupHistoryEntry == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "No backups have yet taken place with this Virtual Machine, so the retention job is stopped");
                    return null;
                }

                //If no backups have been run yet, don't perform retention
                if (latestSuccessfulBackupHistoryEntry == null)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "No successful backups have yet taken place with this Virtual Machine, so the retention job is stopped");
                    return null;
                }

                //If the last backup (+ maintenance) is still ongoing, and no result yet, don't perform retention
                if (latestBackupHistoryEntry.BackupResult != BaseResult.Successful &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Aborted &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Failed &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Paused)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "The last backup taken of this Virtual Machine was not successful, aborted or failed.  It is either In Progress or Paused so the retention job is stopped");
                    return null;
                }

                // The anchor passed in is the latest successful entry, not the latest entry
                // overall, so a failed or aborted newer session never sets the cutoff.
                var maintainPeriodFileTuple = maintainPeriodFiles(latestSuccessfulBackupHistoryEntry);
                var backupFilesToMaintain = maintainPeriodFileTuple.Item1.ToList();

                //Marking certain files with period timestamps
                var maintainedPeriodHistoryEntryTimestamps = backupFilesToMaintain.Select(maintainedFile => maintainedFile.BackupFile.File.OperationTimestamp).Distinct();
                foreach (var maintainedPeriodHistoryEntryTimestamp in maintainedPeriodHistoryEntryTimestamps)
                {
                    var maintainedHistoryfileentry = backupHistoryManager.GetHistoryEntry(maintainedPeriodHistoryEntryTimestamp);
                    maintainedHistoryfileentry.Maintained = true;
                    backupHistoryManager.UpdateHistoryEntry(maintainedHistoryfileentry);
                }

                // The database is saved before any file leaves the disk, and backupDataSaved stops
                // the finally block from saving a second time.
                backupHistoryManager.SetBackupData();
                backupDataSaved = true;

                // The list returned by the delegate is both the set removed from disk and the file
                // list reported in the results.
                var notMaintainedFiles = backupFilesToMaintain;
                ExecuteRetentionOperations(notMaintainedFiles, backupHistoryManager.VirtualMachineDirectoryPath);
                // Results carry the removed files and only those history entries that
                // MaintainPeriodFiles newly flagged as Maintained.
                return new RetentionResults(notMaintainedFiles, maintainPeriodFileTuple.Item2);
            }
            finally
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Finished retention job");
                // Covers every early return and exception after the database was loaded, including
                // the null returns for missing or unfinished backups, so the loaded data is still
                // written back.
                if (originalLockedDataExists && !backupDataSaved)
                    backupHistoryManager.SetBackupData();
            }
        }

        /// <summary>
        /// Turns a cutoff into flagged records. It validates the cutoff, asks GetFilesToMaintain
        /// for deletion candidates, then sets Maintained on the histories and files in the database
        /// before wrapping the files for the caller.
        /// </summary>
        private LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>> MaintainPeriodFiles(BackupHistory latestBackupHistoryEntry, DateTime retentionCutoffDate)
        {
            var lastVersionTS = latestBackupHistoryEntry.VersionTimestamp;

            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("The retention cutoff date is {0}", retentionCutoffDate));
            logger.Trace(MethodBase.GetCurrentMethod().Name,  string.Format("The last backup VersionTS date is {0}", lastVersionTS));

            // Unless full delete is allowed, a cutoff at or after the latest version timestamp
            // would leave nothing protected, so it is rejected. Example: with a latest VTS on the
            // 10th, a cutoff on the 10th or later throws.
            if (retentionCutoffDate >= lastVersionTS && !v7ModeAllowFullDelete)
            {
                var message = string.Format("The retention cut off date ({0}) is greater or equal to the Version Timestamp of the latest backup ({1})", retentionCutoffDate, lastVersionTS);
                logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new Exception(message);
            }

            var historiesToMarkAsMaintained = new List<BackupHistory>();
            List<BackupHistory> newHistoriesToMarkAsMaintained;
            
            var maintainedCandidateFiles = GetFilesToMaintain(retentionCutoffDate, latestBackupHistoryEntry, out newHistoriesToMarkAsMaintained).ToList();
            
            // Entries already flagged by an earlier run are skipped, so the returned list holds
            // only histories flagged during this call.
            foreach (var newHistoryToMarkAsMaintained in newHistoriesToMarkAsMaintained)
            {
                if (!newHistoryToMarkAsMaintained.Maintained)
                {
                    newHistoryToMarkAsMaintained.Maintained = true;
                    backupHistoryManager.UpdateHistoryEntry(newHistoryToMarkAsMaintained);
                    historiesToMarkAsMaintained.Add(newHistoryToMarkAsMaintained);
                }
            }

            foreach (var maintainedCandidateFile in maintainedCandidateFiles)
            {
                // The query in GetFilesToMaintain returns only files not yet Maintained. Finding
                // one already flagged here means the same file was selected twice, and the run
                // stops with an exception.
                Enforce.Condition(!maintainedCandidateFile.File.Maintained, "The backup file should not have been set to Maintained at this point because we're running the maintainance process on it at the moment");
                maintainedCandidateFile.File.Maintained = true;
                // Each file record is updated right after being flagged; the database itself is
                // saved later, in Initiate.
                backupHistoryManager.BackupFilesManager.UpdateBackupFiles(new[] { maintainedCandidateFile.File });
            }

            // Every candidate is tagged with RetentionMaintained.Period and materialized with
            // ToList, so callers enumerate a fixed list.
            return new LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>>(maintainedCandidateFiles.Select(maintainedFile => new PostRetentionBackupFile(maintainedFile, RetentionMaintained.Period)).ToList(), historiesToMarkAsMaintained);
        }

        /// <summary>
        /// Removes each file in order. The bool from DeleteBackupFile is ignored, so a file that
        /// cannot be removed or trashed is skipped and the rest still go ahead.
        /// </summary>
        private void ExecuteRetentionOperations(IEnumerable<PostRetentionBackupFile> backupFiles, string absoluteBaseRepositoryPath)
        {
            foreach (var backupFile in backupFiles)
            {
                var file = backupFile.BackupFile.File;
                DeleteBackupFile(file, absoluteBaseRepositoryPath);
            }
        }

        /// <summary>
        /// Walks successful sessions oldest first and compares each with the next one. A file whose
        /// copy in the next session is missing or updated is superseded, and its version timestamp
        /// becomes the cutoff for its source path. Every stored copy of that path at or before the
        /// cutoff is then collected. The out list receives every session examined, whether or not
        /// anything in it is deleted.
        /// </summary>
        private IEnumerable<PreRetentionBackupFile> GetFilesToMaintain(DateTime retentionCutoffDate, BackupHistory latestBackupHistoryEntry, out List<BackupHistory> historyEntriesToMarkAsMaintained)
        {
            var filesToDelete = new List<PreRetentionBackupFile>();
            historyEntriesToMarkAsMaintained = new List<BackupHistory>();

            logger.Trace(MethodBase.GetCurrentMethod().Name, "GetFilesToMaintain.  Retention Cut Off Date: " + retentionCutoffDate.ToString());

            //Fail safe just in case this wasnt caught earlier in the chain
            if (retentionCutoffDate >= latestBackupHistoryEntry.OperationTimestamp || retentionCutoffDate >= latestBackupHistoryEntry.VersionTimestamp)
            {
                if (!v7ModeAllowFullDelete)
                {
                    throw new Exception("Cannot perform retention, because the cutoff timestamp is newer or equal to the latest backup timestamp (OTS or VTS).");
                }
            }

            // Int32.MaxValue asks for every successful entry, and sorting by OperationTimestamp
            // gives the oldest-first order the pairwise walk depends on.
            var backupHistory = backupHistoryManager.GetLatestHistoryEntries(Int32.MaxValue, BaseResult.Successful, true).OrderBy(history => history.OperationTimestamp).ToList();
            
            //Assert that the list is ordered by timestamp:
            var lastTimestamp = DateTime.MinValue;
            // The list is sorted by OTS but the walk compares version timestamps, so this confirms
            // VTS never decreases as well. Equal neighbouring VTS values are accepted.
            foreach (var backupHistoryEntry in backupHistory)
            {
                if (lastTimestamp > backupHistoryEntry.VersionTimestamp) //If we previously found a larger timestamp, then abort retention
                {
                    throw new Exception("Cannot perform retention, because the version timestamps in the Backup Database are not correctly sorted in ascending order.");
                }

                lastTimestamp = backupHistoryEntry.VersionTimestamp;
            }

            // Maps a source path to the newest superseded version timestamp found so far,
            // case-insensitively. Null means the path was seen but never superseded, and such
            // paths are skipped at the end.
            var fileCutoffTimeStamps = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);

            //Loop the backups in order, starting with the oldest operationTimestamp & versionTimestamp.
            for (var a = 0; a < backupHistory.Count - 1; a++)
            {
                var activeHistoryEntry = backupHistory[a];
                var nextHistoryEntry = backupHistory[a + 1];

                var activeHistoryString = "VTS = " + activeHistoryEntry.VersionTimestamp.ToString() + " OTS = " + activeHistoryEntry.OperationTimestamp.ToString();
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Checking whether to maintain history entry: " + activeHistoryString);

                var nextHistoryString = "VTS = " + nextHistoryEntry.VersionTimestamp.ToString() + " OTS = " + nextHistoryEntry.OperationTimestamp.ToString();
                logger.Trace(MethodBase.GetCurrentMethod().Name, "By comparing to next history entry: " + nextHistoryString);

                //Stop filling the file earlier than retentionCutoffDate
                if (activeHistoryEntry.VersionTimestamp >= retentionCutoffDate)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Newer than retentionCutoffDate.  Stop");
                    break;
                }
                //We never want to delete the files that belong to the latest backup.
                if (activeHistoryEntry.OperationTimestamp == latestBackupHistoryEntry.OperationTimestamp && !v7ModeAllowFullDelete)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Seems to be latest backup.  Stop");
                    break;
                }

                // Maintained and Excluded files are not considered here, so they set no cutoff,
                // and their path keeps whatever earlier cutoff it already has.
                foreach (var backupFile in activeHistoryEntry.Files.ToList())
                {
                    if (!backupFile.Maintained && !backupFile.Excluded) //If a file was selected by the periodic maintainer to not be deleted, then leave it in the backup set.
                    {
                        // Registering the path with null before the checks means a path that is
                        // seen but never superseded is still present, and the final pass skips it
                        // because it has no value.
                        if (!fileCutoffTimeStamps.ContainsKey(backupFile.SourceFilePath))
                            fileCutoffTimeStamps.Add(backupFile.SourceFilePath, null);

                        var backupfileString = "File = " + backupFile.SourceFilePath + "VTS = " + backupFile.VersionTimestamp.ToString() + " OTS = " + backupFile.OperationTimestamp.ToString() + " Updated = " + backupFile.Updated.ToString();
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "Checking whether to maintain backup file: " + backupfileString);

                        var activeSourceFilePath = backupFile.SourceFilePath;
                        bool fileDeletedInNextBackupSession = false;
                        var activeFileVTS = backupFile.VersionTimestamp;

                        // The path match is case-insensitive, consistent with the dictionary keys.
                        var fileLookup = nextHistoryEntry.Files.Where(f => f.SourceFilePath.Equals(activeSourceFilePath, StringComparison.OrdinalIgnoreCase)).ToList();

                        // If no copy is found, or exactly one is found with Updated set, this copy
                        // is superseded. Exactly one copy without Updated leaves the path's cutoff
                        // as it was, because the next session still relies on this copy. Several
                        // copies also leave it unchanged.
                        if (fileLookup.Count == 0)
                        {
                            fileDeletedInNextBackupSession = true;
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "File was not included in the next backup set.  We can delete it.: " + activeSourceFilePath);
                        }
                        else if (fileLookup.Count == 1 && fileLookup[0].Updated == true)
                        {
                            // An updated copy must carry a strictly newer version timestamp. An
                            // equal or older one means the database is inconsistent, and the whole
                            // run aborts.
                            if (activeFileVTS >= fileLookup[0].VersionTimestamp)
                            {
                                throw new Exception("Retention routine aborted due to incorrect version timestamp logic in the backup database.");
                            }

                            fileDeletedInNextBackupSession = true;
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "File was updated in the next backup set.  We can delete it.: " + activeSourceFilePath);
                        }
                        else if (fileLookup.Count > 1)
                        {
                            fileDeletedInNextBackupSession = false;
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "More than one matching file found in next backup - something went wrong.  Do not delete file.: " + activeSourceFilePath);
                        }

                        if (fileDeletedInNextBackupSession)
                        {
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "File Marked for deletion.  Update File Cutoff Timestamp.: " + activeSourceFilePath + " TS: " + activeFileVTS.ToString());
                            // Later sessions overwrite earlier values, so the final cutoff is the
                            // newest superseded version. Example: a file is backed up in session
                            // 1, updated in session 2 and not updated in session 3, with the
                            // cutoff between sessions 2 and 3. Session 1 against 2 sets the cutoff
                            // to session 1's VTS, and session 2 against 3 leaves it. Only the
                            // session 1 copy goes; session 2's copy stays for session 3.
                            fileCutoffTimeStamps[activeSourceFilePath] = activeFileVTS;
                        }
                    }
                }
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Mark history entry " + activeHistoryString + " as maintained");
                // Added after its files are checked, even if nothing in it was superseded. Entries
                // stopped by the break conditions above are never added.
                historyEntriesToMarkAsMaintained.Add(activeHistoryEntry); //Add history entry to indicate it has been Maintained (regardliss whether it was deleted or not)
            }

            //Additional step required for full retention ONLY
            if (v7ModeAllowFullDelete)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "V7 Mode - Processing last backup history entry");

                // Indexes the newest successful entry; with full delete this may be the anchor
                // session itself.
                var theLastBackupHistory = backupHistory[backupHistory.Count - 1];


                var historyStr = "VTS = " + theLastBackupHistory.VersionTimestamp.ToString() + " OTS = " + theLastBackupHistory.OperationTimestamp.ToString();
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Checking whether to maintain history entry: " + historyStr);


                //Stop filling the file earlier than retentionCutoffDate
                if (theLastBackupHistory.VersionTimestamp >= retentionCutoffDate)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Newer than retentionCutoffDate.  Stop");
                }
                else //We are sure the LAST HISTORY ENTRY IS OLDER than the cutoff date, therefore we can add all the files and mark it for deletion
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "V7 Mode - Older than retentionCutoffDate. Continue");

                    foreach (var backupFile in theLastBackupHistory.Files.ToList())
                    {
                        if (!backupFile.Maintained && !backupFile.Excluded) //If a file was selected by the periodic maintainer to not be deleted, then leave it in the backup set.
                        {
                            if (!fileCutoffTimeStamps.ContainsKey(backupFile.SourceFilePath))
                                fileCutoffTimeStamps.Add(backupFile.SourceFilePath, null);

                            var backupfileString = "File = " + backupFile.SourceFilePath + "VTS = " + backupFile.VersionTimestamp.ToString() + " OTS = " + backupFile.OperationTimestamp.ToString() + " Updated = " + backupFile.Updated.ToString();
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "Checking whether to maintain backup file: " + backupfileString);
                      
                            var activeSourceFilePath = backupFile.SourceFilePath;
                            var activeFileVTS = backupFile.VersionTimestamp;

                            logger.Trace(MethodBase.GetCurrentMethod().Name, "File Marked for deletion.  Update File Cutoff Timestamp.: " + activeSourceFilePath + " TS: " + activeFileVTS.ToString());
                            // No comparison is possible here, so every unflagged file in this
                            // session becomes its own cutoff. That selects all stored copies of
                            // its path up to and including this one.
                            fileCutoffTimeStamps[activeSourceFilePath] = activeFileVTS;                                                    

                        }
                        
                    }

                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Mark history entry " + historyStr + " as maintained");
                    historyEntriesToMarkAsMaintained.Add(theLastBackupHistory); //Add history entry to indicate it has been Maintained (regardliss whether it was deleted or not)
                }
            }

            //The files to delete are found now.
            foreach (var fileCutoffTimeStamp in fileCutoffTimeStamps)
            {
                var sourceFilePath = fileCutoffTimeStamp.Key;
                var fileCutoffDate = fileCutoffTimeStamp.Value;

                //Only add it if the file cutoff date shows that it has met the criteria to be deletetd.
                if (fileCutoffDate.HasValue)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Cutoff time for file {0} is {1}: ", sourceFilePath, fileCutoffDate.Value));

                    // For each superseded path, every stored copy that the files manager reports
                    // as at or before its cutoff, and that is neither Maintained nor Excluded, is
                    // listed oldest version first. The query covers all stored files, not just the
                    // sessions walked above.
                    foreach (var filesOfSourceFile in backupHistoryManager.BackupFilesManager
                                                            .QueryOlderThanOrEqualTo(fileCutoffDate.Value)
                                                            .Where(f => f.SourceFilePath.Equals(sourceFilePath, StringComparison.OrdinalIgnoreCase) && !f.Maintained && !f.Excluded)
                                                            .OrderBy(f => f.VersionTimestamp)
                                                            .ToList())
                    {
                        var filesStr = "File = " + filesOfSourceFile.SourceFilePath + "VTS = " + filesOfSourceFile.VersionTimestamp.ToString() + " OTS = " + filesOfSourceFile.OperationTimestamp.ToString() + " Updated = " + filesOfSourceFile.Updated.ToString();
                        logger.Trace(MethodBase.GetCurrentMethod().Name, "FILE NOT REQUIRED - MARK FOR DELETION: " + filesStr);
                        filesToDelete.Add(new PreRetentionBackupFile(filesOfSourceFile, RetentionOperation.Delete));
                    }
                }
            }

            return filesToDelete;
        }

        /// <summary>
        /// Returns true only if SafeDelete did not throw. Any exception is traced and reported as
        /// false, never rethrown.
        /// </summary>
        private bool PerformFileDeletion(string fileLocation)
        {
            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deleting file: {0}", fileLocation));
            try
            {
                FileOp.SafeDelete(fileLocation);
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("File deleted"));

                return true;
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to delete backup file", ex);
            }

            return false;
        }

        /// <summary>
        /// Returns false when the file is missing, has no timestamp in its name, or cannot be
        /// deleted or trashed; otherwise it returns true. A version that looks like the last one of
        /// its file is trashed instead of deleted unless full delete is on.
        /// </summary>
        private bool DeleteBackupFile(BackupFile backupFile, string absoluteBaseRepositoryPath)
        {            
            // Builds the absolute on-disk location of the file under the virtual machine directory
            // passed from Initiate.
            var backupfileLocation = backupHistoryManager.BackupFilesManager.ConstructAbsoluteRepositoryPath(backupFile, absoluteBaseRepositoryPath, backupFile.ToString());

            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("DELETING backup file: {0}", backupfileLocation));

            var directory = Paths.GetDirectoryName(backupfileLocation);
            // Holds the name part of the path as it sits on disk.
            var originalfileNameWithoutTimestamp = Paths.GetFileName(backupfileLocation);

            if (!FileOp.Exists(backupfileLocation))
                return false;

            // ExtractTimestamp returning DateTime.MinValue is treated as no timestamp, and such
            // files are left untouched.
            if (timestampProvider.ExtractTimestamp(originalfileNameWithoutTimestamp) == DateTime.MinValue)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Safety do not delete - this file does not have a timestamp. file: {0}", Paths.Combine(directory, originalfileNameWithoutTimestamp)));
                return false;
            }

            bool isLast = true;
            var originalFileNameWithoutTimestamp = timestampProvider.StripTimestamp(originalfileNameWithoutTimestamp);
            // The stripped name plus "-*" matches every timestamped version of the same file in
            // this folder, including the one being removed. A count of one or less therefore means
            // no other version remains.
            var searchStr = originalFileNameWithoutTimestamp + "-*";
            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Searching for file pattern: {0} in: {1}", searchStr, directory));

            // If the search throws, isLast keeps its initial true, so the file is trashed rather
            // than deleted.
            try
            {
                var matchingFiles = FolderSearch.GetFilePattern(directory, searchStr).ToList();
                isLast = matchingFiles.Count <= 1;

                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Matching files count: " + matchingFiles.Count));
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Cannot get file pattern", ex);
            }

            // Trashing keeps the last version recoverable; with full delete even the last version
            // is deleted outright.
            if (isLast && !v7ModeAllowFullDelete)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashing file: {0}", backupfileLocation));
                return TrashBackupFile(backupFile, backupfileLocation, originalFileNameWithoutTimestamp);
            }
            else
            {
                // If the main file cannot be deleted, its helper files are left in place and false
                // is returned.
                if (!PerformFileDeletion(backupfileLocation))
                    return false;
                else if (backupHistoryManager.BackupFilesManager.IsDeltaFile(backupFile))
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Checking for delta files"));
                    // Delta files have paging helper files beside them. Each one that exists is
                    // deleted, and a failed helper deletion does not change the true result.
                    foreach (var pagingFile in backupFile.GetPagingFileNames())
                    {
                        var pagingFileLocation = Paths.Combine(directory, pagingFile);
                        if (FileOp.Exists(pagingFileLocation))
                        {
                            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Found helper file to delete: {0}", pagingFileLocation));
                            
                            PerformFileDeletion(pagingFileLocation);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves the backup file into a DeletedFiles subfolder of its own folder with the trash
        /// extension added, then does the same for the paging helpers of a delta file. Returns
        /// false only when the main move fails; helper moves that fail are traced and ignored.
        /// </summary>
        private bool TrashBackupFile(BackupFile backupFile, string fileLocation, string originalFileNameWithoutTimestamp)
        {
            var directory = Paths.GetDirectoryName(fileLocation);
            var fileNameOnly = Paths.GetFileName(fileLocation);

            //New file extention
            var trashedFileString = string.Format("{0}.{1}", fileNameOnly, TrashedFileExtension);

            //New folder
            var trashedFilesDirectory = Paths.Combine(directory, "DeletedFiles");

            // A failure to create the folder is only traced, and the move below is still
            // attempted.
            if (!FolderOp.Exists(trashedFilesDirectory))
            {
                try
                {
                    FolderOp.Create(trashedFilesDirectory);
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Created trash folder: {0}", trashedFilesDirectory));
                }
                catch (Exception ex)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash backup file because trash directory " + trashedFilesDirectory + " cannot be created", ex);
                }
            }
            else
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trash folder exists: {0}", trashedFilesDirectory));
            }

            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashing backup file: {0}", Paths.Combine(trashedFilesDirectory, trashedFileString)));

            try
            {
                // A failure here returns false before any helper file is touched.
                FileOp.SafeMove(Paths.Combine(directory, fileNameOnly), Paths.Combine(trashedFilesDirectory, trashedFileString), true);
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashed file"));
            }
            catch (Exception ex)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash backup file", ex);
                return false;
            }

            if (backupHistoryManager.BackupFilesManager.IsDeltaFile(backupFile))
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Checking for paging db helper files"));

                var pagingFiles = backupFile.GetPagingFileNames();

                // The name the paging helper would have without a timestamp, derived from the
                // stripped backup file name. It is used only when no timestamped helper exists.
                var pagingFilesWithoutTimestamp = new string[]
                {
                    BackupFileTypes.PagingFile(originalFileNameWithoutTimestamp),
                };

                bool found = false;

                // GetPagingFileNames gives the timestamped helper names. Each one found in the
                // folder is moved into the trash folder with ".trash" appended.
                foreach (var pagingFile in pagingFiles)
                {
                    var pagingFileLocation = Paths.Combine(directory, pagingFile);

                    if (FileOp.Exists(pagingFileLocation))
                    {
                        found = true;
                        logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Found helper file to trash: {0}", pagingFileLocation));

                        var trashedPagingFile = Paths.Combine(trashedFilesDirectory, pagingFile + ".trash"); //Trashed files need to be like this so they are recoverable.  They cannotbe like file.avhdx.w3425415
                        try
                        {
                            FileOp.SafeMove(pagingFileLocation, trashedPagingFile, true);
                            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Trashed file: {0}", trashedPagingFile));
                        }
                        catch (Exception ex)
                        {
                            logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash paging file", ex);
                        }
                    }
                }

                // Falls back to the untimestamped helper only when no timestamped one was found.
                // Such a file goes to an ArchivedFiles subfolder instead of DeletedFiles.
                if (!found) //What if there were no timestamped extensions?  We need to preserve old files that were created by a previous app version if they still exist.
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Checking for helper files without timestamps"));

                    foreach (var pagingFileWithoutT in pagingFilesWithoutTimestamp)
                    {
                        var pagingFileWithoutTLocation = Paths.Combine(directory, pagingFileWithoutT);

                        if (FileOp.Exists(pagingFileWithoutTLocation))
                        {
                            // As with the trash folder, a failure to create this folder is only
                            // traced, and the move is still attempted.
                            var archivedFilesDirectory = Paths.Combine(directory, "ArchivedFiles");

                            if (!FolderOp.Exists(archivedFilesDirectory))
                            {
                                try
                                {
                                    FolderOp.Create(archivedFilesDirectory);
                                    logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Created archive folder: {0}", archivedFilesDirectory));
                                }
                                catch (Exception ex)
                                {
                                    logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to trash backup file because archive directory " + archivedFilesDirectory + " cannot be created", ex);
                                }
                            }
                            else
                            {
                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Archive folder exists: {0}", archivedFilesDirectory));
                            }


                            found = true;
                            logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Found helper file to archvie: {0}", pagingFileWithoutTLocation));
                            // The archived name gets the backup file's version timestamp,
                            // formatted by the timestamp provider and passed through
                            // BackupFileTypes.StandardExtension. The archived helper thus carries
                            // the version timestamp of the backup file it was moved with.
                            var archiveNameForFileWithoutT = backupFile.VersionTimestamp;
                            var archivedNameWithoutTimestamp = BackupFileTypes.StandardExtension(pagingFileWithoutT + timestampProvider.GetDateTimeExtension(archiveNameForFileWithoutT));

                            var archivedPagingFile = Paths.Combine(archivedFilesDirectory, archivedNameWithoutTimestamp + ".trash");
                            try
                            {
                                FileOp.SafeMove(pagingFileWithoutTLocation, archivedPagingFile, true);
                                logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Archived file"));
                            }
                            catch (Exception ex)
                            {
                                logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to archive paging file", ex);
                            }
                        }
                    }
                }
            }

            // Reached whenever the main file was moved, whatever happened to the helper files.
            return true;
        }
    }
}
