using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Paths = Lannoto.Base.IO.Paths;

namespace Lannoto.Providers.Controllers.Helpers
{
    /// <summary>
    /// Retention service for V6 data store (ExtBase)
    /// </summary>
    public class RetentionProviderV6 : IRetentionProvider
    {
        #region Private Fields

        /// <summary>
        /// Reassignable rather than readonly because both PerformRetention overloads put a
        /// BlankLogProvider back if it is null.
        /// </summary>
        private ILogProvider logger;
        private readonly IBackupHistoryManager backupHistoryManager;
        private readonly IPathTimestampProvider timestampProvider;
        /// <summary>
        /// Instance state set by both overloads: the date-based one stores the value passed in,
        /// and the day-based one clears it before running.
        /// </summary>
        private bool v7ModeAllowFullDelete = false;
        private const string TrashedFileExtension = "trash";

        #endregion

        /// <summary>
        /// Perform retention processing using a specific regime
        /// </summary>
        /// <param name="backupHistoryManager">The History Manager</param>
        /// <param name="timestampProvider">The timestamp provider</param>
        /// <param name="logger">(optional) The logger</param>
        public RetentionProviderV6(IBackupHistoryManager backupHistoryManager, IPathTimestampProvider timestampProvider, ILogProvider logger = null)
        {
            this.backupHistoryManager = backupHistoryManager;
            this.timestampProvider = timestampProvider;
            // A missing logger becomes a no-op logger, so every later Trace call can run without a
            // null check.
            this.logger = (logger == null) ? new BlankLogProvider() : logger;
        }

        /// <summary>
        /// Performs the retention based on the number of days
        /// </summary>
        /// <param name="numberOfDays">The number of days.</param>
        /// <returns></returns>
        public RetentionResults PerformRetention(int numberOfDays)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            v7ModeAllowFullDelete = false;

            // Zero or negative days would put the cutoff at or after the latest version timestamp,
            // which MaintainPeriodFiles rejects anyway; failing here gives a clearer message
            // before the database is locked.
            if (numberOfDays < 1)
            {
                string message = $"The number of days provided is less than 1: {numberOfDays}";
                logger.Trace(MethodInfo.GetCurrentMethod().Name, message);
                throw new Exception(message);
            }

            // The cutoff is worked out inside the callback because it depends on the latest
            // successful history entry, which only exists once Initiate has loaded the backup
            // data.
            return Initiate((latestBackupHistoryEntry) => {
                // Days are counted from the latest successful backup, not from now. With
                // numberOfDays = 7 and a latest version at the 20th 10:00, the cutoff is the 13th
                // 10:00.
                TimeSpan retentionPeriod = new TimeSpan(numberOfDays, 0, 0, 0);

                // Work out the retention cutoff date, this is the latest backup at the moment minus the 
                // number of days.  Any files that are older than this, and that are superceded by newer versions,
                // will be deleted.
                DateTime retentionCutoffDate = latestBackupHistoryEntry.VersionTimestamp - retentionPeriod;

                return MaintainPeriodFiles(latestBackupHistoryEntry, retentionCutoffDate);            
            });
        }

        /// <summary>
        /// Performs retention based on a specific date and time.  Setting the allowFullDelete parameter to tru allows for a scenario
        /// where all older backup files can be deleted (for example, if the VM no longer exists)
        /// </summary>
        /// <param name="retentionCutOffDate">The retention cut off date.</param>
        /// <param name="allowFullDelete">if set to <c>true</c> [allow full delete].</param>
        /// <returns></returns>
        /// <exception cref="Exception">Cannot perform retention, because the cutoff timestamp is newer or equal to the latest backup timestamp (OTS or VTS).</exception>
        /// <exception cref="Exception">Retention routine aborted due to incorrect version timestamp logic in the backup database.</exception>
        public RetentionResults PerformRetention(DateTime retentionCutOffDate, bool allowFullDelete = false)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            // This has to be set before Initiate runs, because MaintainPeriodFiles,
            // GetFilesToMaintain and DeleteBackupFile all read the field rather than taking a
            // parameter.
            v7ModeAllowFullDelete = allowFullDelete;

            return Initiate((latestBackupHistoryEntry) =>{

                // The fixed date is used as given. The check against the latest version timestamp
                // happens later in MaintainPeriodFiles and is skipped when full delete is allowed.
                DateTime retentionCutoffDate = retentionCutOffDate;

                return MaintainPeriodFiles(latestBackupHistoryEntry, retentionCutoffDate);
            });
        }

        /// <summary>
        /// Performs the retention.
        /// </summary>
        /// <param name="maintainPeriodFiles">The function that will provide the logic for file marking depending on the retentions regime</param>
        /// <exception cref="Exception">Cannot perform retention, because the cutoff timestamp is newer or equal to the latest backup timestamp (OTS or VTS).
        /// or
        /// Retention routine aborted due to incorrect version timestamp logic in the backup database.</exception>
        private RetentionResults Initiate(Func<BackupHistory, LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>>> maintainPeriodFiles)
        {
            logger.Trace(MethodInfo.GetCurrentMethod().Name, "Initiating retention job");

            // The two flags drive the finally block: the data is written back there only if it was
            // loaded and the normal save has not yet happened.
            bool locked = false;
            bool getBackupDataPerformed = false;
            try
            {
                // With neither a locked nor an unlocked database there is nothing to load.
                // Returning here, before GetBackupData, leaves the finally block with nothing to
                // save.
                if (!backupHistoryManager.OriginalLockedDatabaseExists && !backupHistoryManager.OriginalUnlockedDatabaseExists)
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "There is no BackupData (Locked or Unlocked) in this backup folder.  Therefore Retention has been stopped.");
                    return null;
                }

                // Lock the backup database - always load the local copy from the share back to the working folder and 
                // copy back and unlock, or mark as backed up, when complete.  this prevents path depth from becoming
                // too long on a network share.
                backupHistoryManager.GetBackupData(true);
                // Set straight after loading, so that any exception from here on still writes the
                // data back and releases the lock in the finally block.
                getBackupDataPerformed = true;

                //Get the latest non - in - progress entry
                BackupHistory latestNonInProgressEntry = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success).FirstOrDefault();

                // Get the latest backup entry irrespective of whether in progress or not
                BackupHistory latestBackupHistoryEntry = backupHistoryManager.GetLatestHistoryEntries(1, true).FirstOrDefault();

                // If there have not been any backups performed, then return
                if (latestBackupHistoryEntry == null)
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "No backups have yet taken place with this Virtual Machine, so the retention job is stopped");
                    return null;
                }

                // If there has not been a successful backup, then return
                if (latestNonInProgressEntry == null)
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "No successful backups have yet taken place with this Virtual Machine, so the retention job is stopped");
                    return null;
                }

                // If the last backup taken is not completed or failed and not paused or in progress, then return
                if (latestBackupHistoryEntry.BackupResult != BaseResult.Success &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Failed &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Fatal &&
                    latestBackupHistoryEntry.BackupResult != BaseResult.Aborted)
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "The last backup taken of this Virtual Machine was not successful, aborted or failed.  It is either In Progress or Paused so the retention job is stopped");
                    return null;
                }

                // The callback gets the latest successful entry, not the latest entry overall, so
                // the cutoff and the "latest backup is kept" rule refer to a backup that actually
                // completed.
                var processedFiles = maintainPeriodFiles.Invoke(latestNonInProgressEntry);

                // Materialised once because the list is enumerated three times: to mark entries,
                // to delete files and for the result.
                var maintainedFiles = processedFiles.Item1.ToList();
                
                //Mark all history entries that are not deleted and not checked as maintained
                var uncheckedHEs = maintainedFiles.Select(maintainedFile => maintainedFile.BackupFile.File.OperationTimestamp).Distinct();
                // Each operation timestamp owning a removed file is looked up and marked once.
                // Distinct keeps an entry with several removed files from being updated again and
                // again.
                foreach (var ots in  uncheckedHEs)
                {
                    var historyEntry = backupHistoryManager.GetHistoryEntry(ots, TimestampType.OperationTimestamp);
                    historyEntry.Maintained = true;
                    backupHistoryManager.UpdateHistoryEntry(historyEntry);
                }
                
                // Save the database changes
                backupHistoryManager.SetBackupData();
                // The flag is set only after the save returns, so a failed save is tried once more
                // in the finally block. Files are deleted only after the database already records
                // them as maintained.
                locked = true;

                // Delete the files from the safe list which we have identified as safe to delete
                ExecuteRetentionOperations(maintainedFiles, backupHistoryManager.VirtualMachineDirectoryPath);

                // Null is returned, not an empty result, whenever retention stops early; callers
                // have to handle both.
                return new RetentionResults(maintainedFiles, processedFiles.Item2);
            }
            finally
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Finished retention job");
                // This covers every early return and exception after the load. Without it the
                // database would stay locked in the working folder.
                if (getBackupDataPerformed && !locked)
                {
                    backupHistoryManager.SetBackupData();
                }
            }
        }

        /// <summary>
        /// Checks each file in backup history entry with previous one and decides whether to maintain the older one or not
        /// </summary>
        /// <param name="latestBackupHistoryEntry">The last non in progress backup history entry.</param>
        /// <param name="retentionCutoffDate">The retention cutoff date.</param>
        /// <returns>Returns files to maintain</returns>
        /// Scenarios:
        /// One temporary VM, many passes per backup. retentionCutoffDate < OTS  | Retention Conditions - OTS Not equal
        /// Many passes per backup.           retentionCutoffDate < OTS, VTS  | Retention Conditions - OTS Not equal, Backup File TS not equal
        /// Planned VM removal                retentionCutoffDate  >= OTS, VTS| Exceptional - no maintainance - if v7ModeAllowFullDelete is true we'll do MaintainPeriodFiles
        private LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>> MaintainPeriodFiles(BackupHistory latestBackupHistoryEntry, DateTime retentionCutoffDate)
        {
            // Validation
            DateTime latestBHEVersionTS = latestBackupHistoryEntry.VersionTimestamp;

            logger.Trace(MethodInfo.GetCurrentMethod().Name, $"The retention cutoff date is {retentionCutoffDate}");
            logger.Trace(MethodInfo.GetCurrentMethod().Name, $"The last backup VersionTS date is {latestBHEVersionTS}");

            // For the day-based overload this cannot normally trip, because the cutoff is at least
            // one day before this timestamp. It guards the fixed-date overload unless full delete
            // is allowed.
            if (retentionCutoffDate >= latestBHEVersionTS &&
                !v7ModeAllowFullDelete)
            {
                string message = $"The retention cut off date ({retentionCutoffDate}) is greater or equal to the Version Timestamp of the latest backup ({latestBHEVersionTS})";
                logger.Trace(MethodInfo.GetCurrentMethod().Name, message);
                throw new Exception(message);
            }

            var modifiedBackupHistory = new List<BackupHistory>();
            List<BackupHistory> historyEntries;
            // The out list collects every history entry the scan walked past, including ones whose
            // files all stay. Only those not already maintained are updated here and reported.
            var filesToMaintain = GetFilesToMaintain(retentionCutoffDate, latestBackupHistoryEntry, out historyEntries).ToList();

            // Marking BHE as maintained
            foreach (var entry in historyEntries)
            {
                if (!entry.Maintained)
                {
                    entry.Maintained = true;
                    backupHistoryManager.UpdateHistoryEntry(entry);
                    modifiedBackupHistory.Add(entry);
                }
            }

            //Mark backupFiles has maintained
            foreach (var toMaintain in filesToMaintain)
            {
                // GetFilesToMaintain only starts from files not yet maintained. A file already
                // marked at this point means the same version was picked twice or an earlier run
                // was left half done, and the run is stopped before anything is deleted.
                Enforce.Condition(
                    toMaintain.File.Maintained == false,
                    "The backup file should not have been set to Maintained at this point because we're running the maintainance process on it at the moment");

                toMaintain.File.Maintained = true;
                // Each file is saved on its own. If a later Enforce check throws, the earlier
                // updates remain in memory, and the finally block in Initiate still writes the
                // data back.
                backupHistoryManager.BackupFilesManager.UpdateBackupFiles(new[] {toMaintain.File});
            }

            return new LannotoTuple<IEnumerable<PostRetentionBackupFile>, IEnumerable<BackupHistory>>(filesToMaintain.Select(maintainedFile => new PostRetentionBackupFile(maintainedFile, RetentionMaintained.Default)).ToList(), modifiedBackupHistory);
        }

        /// <summary>
        /// Deletion results are ignored. A file that cannot be removed stays on disk but is still
        /// marked maintained in the database.
        /// </summary>
        private void ExecuteRetentionOperations(IEnumerable<PostRetentionBackupFile> backupFiles, string absoluteBaseRepositoryPath)
        {
            foreach (var backupFileOp in backupFiles)
            {
                BackupFile backupFile = backupFileOp.BackupFile.File;
                DeleteBackupFile(backupFile, absoluteBaseRepositoryPath);
            }
        }

        private IEnumerable<PreRetentionBackupFile> GetFilesToMaintain(DateTime retentionCutoffDate, BackupHistory latestBackupHistoryEntry, out List<BackupHistory> historyEntriesToMarkAsMaintained)
        {
            var retentionFileOps = new List<PreRetentionBackupFile>();
            historyEntriesToMarkAsMaintained = new List<BackupHistory>();

            logger.Trace(MethodInfo.GetCurrentMethod().Name, "GetFilesToMaintain.  Retention Cut Off Date: " + retentionCutoffDate.ToString());

            // This is a stricter form of the check in MaintainPeriodFiles: it also tests the
            // operation timestamp, so a cutoff between the version and operation timestamps is
            // rejected here.
            if ((retentionCutoffDate >= latestBackupHistoryEntry.OperationTimestamp) 
                || (retentionCutoffDate >= latestBackupHistoryEntry.VersionTimestamp))
            {
                if(!v7ModeAllowFullDelete) //Do not throw if this is a V7 cleanup
                {
                    throw new Exception(
                        "Cannot perform retention, because the cutoff timestamp is newer or equal to the latest backup timestamp (OTS or VTS).");
                }
            }

            // Int32.MaxValue means every successful entry. Sorting by operation timestamp and then
            // checking version timestamps below requires the two orders to agree.
            var historyEntries = backupHistoryManager.GetLatestHistoryEntries(Int32.MaxValue, BaseResult.Success).OrderBy(history => history.OperationTimestamp).ToList();
            
            // Validation
            DateTime prevVTS = DateTime.MinValue;
            foreach (var historyEntry in historyEntries)
            {
                // Equal version timestamps on neighbouring entries pass; only a strict decrease
                // fails.
                if (prevVTS > historyEntry.VersionTimestamp)
                {
                    throw new Exception("Cannot perform retention, because the version timestamps in the Backup Database are not correctly sorted in ascending order.");
                }
                prevVTS = historyEntry.VersionTimestamp;
            }

            //Will store entries to be deleted when we are already looking into this specific backup entry
            Dictionary<string, DateTime?> filesToBeDeleted = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);

            //Iterating through the backup entries until the one before latest entry
            for (int backupHECounter = 0; backupHECounter < historyEntries.Count - 1; backupHECounter++)
            {
                var currentHE = historyEntries[backupHECounter];
                var nextHE = historyEntries[backupHECounter + 1];

                string activeVersion = "VTS = " + currentHE.VersionTimestamp + " OTS = " + currentHE.OperationTimestamp;
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Checking whether to maintain history entry: " + activeVersion);

                string refVersion = "VTS = " + nextHE.VersionTimestamp + " OTS = " + nextHE.OperationTimestamp;
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "By comparing to next history entry: " + refVersion);

                // Entries are in ascending order, so once one reaches the cutoff every later one
                // does too, and the scan stops. An entry exactly at the cutoff is kept.
                if (currentHE.VersionTimestamp >= retentionCutoffDate)
                {
                    //Version needs maintenance active backup. No need to check for more files
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "Newer than retentionCutoffDate.  Stop");
                    break;
                }

                // Stops at the latest successful backup even if it is older than the cutoff, so
                // its files are always kept unless full delete is allowed.
                if (currentHE.OperationTimestamp == latestBackupHistoryEntry.OperationTimestamp && 
                    !v7ModeAllowFullDelete)
                {
                    //Last non in-progress backup entry has to be maintained. No need to check for more
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "Seems to be latest backup.  Stop");
                    break;
                }

                //Iterating over each backup file in current history entry
                foreach (var backupFile in currentHE.Files.ToList())
                {
                    // Excluded files and files already maintained are never considered, so their
                    // versions do not become cutoff points.
                    if (backupFile.Maintained == false && backupFile.Excluded == false)
                    {
                        if (filesToBeDeleted.ContainsKey(backupFile.SourceFilePath) == false)
                        {
                            filesToBeDeleted.Add(backupFile.SourceFilePath, null);
                        }

                        string activeFile = "File = " + backupFile.SourceFilePath + "VTS = " + backupFile.VersionTimestamp + " OTS = " + backupFile.OperationTimestamp + " Updated = " + backupFile.Updated;
                        logger.Trace(MethodInfo.GetCurrentMethod().Name, "Checking whether to maintain backup file: " + activeFile);

                        bool canBeDeleted = false;
                        string activeSourceFilePath = backupFile.SourceFilePath;
                        DateTime activeVersionTimestamp = backupFile.VersionTimestamp;

                        // The match is by path only, ignoring case. A file that is in the next set
                        // but not flagged as updated matches once and stays undecided, because it
                        // still holds the current data.
                        var matchingNextFiles = nextHE.Files.Where(f => f.SourceFilePath.Equals(activeSourceFilePath, StringComparison.OrdinalIgnoreCase)).ToList();

                        // A file missing from the next set is treated as superseded, so its older
                        // versions go even though no newer copy exists.
                        if (matchingNextFiles.Count == 0)
                        {
                            canBeDeleted = true;
                            logger.Trace(MethodInfo.GetCurrentMethod().Name, "File was not included in the next backup set.  We can delete it.: " + activeSourceFilePath);
                        }
                        else if (matchingNextFiles.Count == 1 && matchingNextFiles[0].Updated)
                        {
                            // An updated copy in the next set must have a strictly newer version
                            // timestamp. Otherwise the database is taken as inconsistent and the
                            // whole run is aborted.
                            if (activeVersionTimestamp >= matchingNextFiles[0].VersionTimestamp)
                            {
                                throw new Exception("Retention routine aborted due to incorrect version timestamp logic in the backup database.");
                            }
                            canBeDeleted = true;
                            logger.Trace(MethodInfo.GetCurrentMethod().Name, "File was updated in the next backup set.  We can delete it.: " + activeSourceFilePath);
                        }
                        else if (matchingNextFiles.Count > 1)
                        {
                            canBeDeleted = false;
                            logger.Trace(MethodInfo.GetCurrentMethod().Name, "More than one matching file found in next backup - something went wrong.  Do not delete file.: " + activeSourceFilePath);
                        }

                        if (canBeDeleted)
                        {
                            logger.Trace(MethodInfo.GetCurrentMethod().Name, "File Marked for deletion.  Update File Cutoff Timestamp.: " + activeSourceFilePath + " TS: " + activeVersionTimestamp);
                            // Later entries overwrite earlier ones, so the stored timestamp
                            // becomes the newest superseded version of that path. Every version up
                            // to and including it is removed below.
                            filesToBeDeleted[activeSourceFilePath] = activeVersionTimestamp;
                        }
                    }
                }

                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Mark history entry " + activeVersion + " as maintained");
                // The entry is added even when none of its files qualified. Reaching it in the
                // scan is what makes it maintained.
                historyEntriesToMarkAsMaintained.Add(currentHE);
            }

            if (v7ModeAllowFullDelete)
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "V7 Mode - Processing last backup history entry");
                // Full delete mode treats the final entry as having no successor. Every eligible
                // file in it is marked without a next-set check, which can remove the last copy.
                // An empty successful history would fail here with an index error.
                var lastHE = historyEntries[historyEntries.Count - 1];

                string lastVersion = "VTS = " + lastHE.VersionTimestamp + " OTS = " + lastHE.OperationTimestamp;
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Checking whether to maintain history entry: " + lastVersion);

                if (lastHE.VersionTimestamp >= retentionCutoffDate)
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "Newer than retentionCutoffDate.  Stop");
                }
                else
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "V7 Mode - Older than retentionCutoffDate. Continue");

                    foreach (var backupFile in lastHE.Files.ToList())
                    {
                        if (backupFile.Maintained == false && backupFile.Excluded == false)
                        {
                            if (filesToBeDeleted.ContainsKey(backupFile.SourceFilePath) == false)
                            {
                                filesToBeDeleted.Add(backupFile.SourceFilePath, null);
                            }

                            string activeFile = "File = " + backupFile.SourceFilePath + "VTS = " + backupFile.VersionTimestamp + " OTS = " + backupFile.OperationTimestamp + " Updated = " + backupFile.Updated;
                            logger.Trace(MethodInfo.GetCurrentMethod().Name, "Checking whether to maintain backup file: " + activeFile);

                            string activeSourceFilePath = backupFile.SourceFilePath;
                            DateTime activeVersionTimestamp = backupFile.VersionTimestamp;

                            logger.Trace(MethodInfo.GetCurrentMethod().Name, "File Marked for deletion.  Update File Cutoff Timestamp.: " + activeSourceFilePath + " TS: " + activeVersionTimestamp);
                            filesToBeDeleted[activeSourceFilePath] = activeVersionTimestamp;
                        }
                    }

                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "Mark history entry " + lastVersion + " as maintained");
                    historyEntriesToMarkAsMaintained.Add(lastHE);
                }
            }

            // Paths that stayed null are skipped, so a file that was seen but never superseded
            // keeps all of its versions.
            foreach (var fileToBeDeleted in filesToBeDeleted)
            {
                string sourceFilePath = fileToBeDeleted.Key;
                DateTime? fileCutoffTimestamp = fileToBeDeleted.Value;

                if (fileCutoffTimestamp.HasValue)
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Cutoff time for file {0} is {1}: ", sourceFilePath, fileCutoffTimestamp));

                    // The query spans all backup files, not just the scanned entries, so older
                    // versions from entries outside the scan are caught as well. Each path is then
                    // sorted oldest first.
                    var olderFiles = backupHistoryManager.BackupFilesManager.QueryOlderThanOrEqualTo(fileCutoffTimestamp.Value, TimestampType.VersionTimestamp)
                        .Where(f => f.SourceFilePath.Equals(sourceFilePath, StringComparison.OrdinalIgnoreCase))
                        .Where(f => f.Maintained == false)
                        .OrderBy(f => f.VersionTimestamp)
                        .ToList();

                    foreach (var olderFile in olderFiles)
                    {
                        string olderFileVersion = "File = " + olderFile.SourceFilePath + "VTS = " + olderFile.VersionTimestamp + " OTS = " + olderFile.OperationTimestamp + " Updated = " + olderFile.Updated;
                        logger.Trace(MethodInfo.GetCurrentMethod().Name, "FILE NOT REQUIRED - MARK FOR DELETION: " + olderFileVersion);
                        retentionFileOps.Add(new PreRetentionBackupFile(olderFile, RetentionOperation.Delete));
                    }
                }
            }

            return retentionFileOps;
        }

        private bool PerformFileDeletion(string fileLocation)
        {
            logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Deleting file: {0}", fileLocation));
            
            try
            {
                // Failures are logged and reported as false, never thrown, so one locked file does
                // not stop the rest of the retention run.
                FileOp.SafeDelete(fileLocation);
                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("File deleted"));
                return true;
            }
            catch (Exception e)
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Unable to delete backup file", e);
                return false;
            }
        }

        private bool DeleteBackupFile(BackupFile backupFile, string absoluteBaseRepositoryPath)
        {
            // Returning false when the file is missing makes a repeated run over the same records
            // harmless.
            string fileLocation = backupHistoryManager.BackupFilesManager.ConstructAbsoluteRepositoryPath(backupFile, absoluteBaseRepositoryPath, backupFile.ToString());

            logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("DELETING backup file: {0}", fileLocation));
            string fileLocationDir = Paths.GetDirectoryName(fileLocation);
            string fileName = Paths.GetFileName(fileLocation);

            if (!FileOp.Exists(fileLocation))
            {
                return false;
            }

            // The timestamp is used below to build a search pattern and to rename archive copies.
            // A name without one cannot be tied to a version, so it is left alone.
            if (timestampProvider.ExtractTimestamp(fileName) == DateTime.MinValue)
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Safety do not delete - this file does not have a timestamp. file: {0}", Paths.Combine(fileLocationDir, fileName)));
                return false;
            }

            bool singleFileExists = true;
            string fileNameWithoutTimestamp = timestampProvider.StripTimestamp(fileName);
            // Matches every stored version of the same file, such as "disk-*" for
            // "disk-<timestamp>". It is used to tell whether this is the only copy on disk.
            string filePattern = fileNameWithoutTimestamp + "-*";

            logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Searching for file pattern: {0} in: {1}", filePattern, fileLocationDir));
            try
            {
                var filePatternFiles = FolderSearch.GetFilePattern(fileLocationDir, filePattern).ToList();
                // The default of true is kept if the search throws, so a failed listing leads to
                // trashing rather than deleting.
                singleFileExists = (filePatternFiles.Count <= 1);
                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Matching files count: " + filePatternFiles.Count));
            }
            catch (Exception e)
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Cannot get file pattern", e);
            }

            // We now need to check whether this is a safe and complete copy.  There could be problems, such as network connections or power failures
            // that would mean that the copy is incomplete and consequentially we would prefer to keep the older one until we are sure the copy is
            // good.

            if (singleFileExists && !v7ModeAllowFullDelete) {

                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Trashing file: {0}", fileLocation));
                return TrashBackupFile(backupFile, fileLocation, fileNameWithoutTimestamp);
            }
            // Helper files are touched only after the main file is gone, so a failed delete never
            // leaves a backup without its paging files.
            if (!PerformFileDeletion(fileLocation))
            {
                return false;
            }

            // Version 3.4.5 - check for delta/gcbt files and if not found, do not delete.  We should only be removing delta/gcbt files
            // if the repository subsequently contains new versions in both the new 3.4.5 file or in the older .dmp file format
            if (backupHistoryManager.BackupFilesManager.IsDeltaFile(backupFile))
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Checking for delta files"));
                foreach (string pagingFileName in backupFile.GetPagingFileNames())
                {
                    string pagingFilePath = Paths.Combine(fileLocationDir, pagingFileName);

                    if (FileOp.Exists(pagingFilePath))
                    {
                        logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Found helper file to delete: {0}", pagingFilePath));

                        // Failures here are logged and ignored. The method still reports success
                        // for the backup file itself.
                        PerformFileDeletion(pagingFilePath);
                    }
                }
            }

            return true;
        }

        private bool TrashBackupFile(BackupFile backupFile, string fileLocation, string originalFileNameWithoutTimestamp)
        {
            string fileLocationDir = Paths.GetDirectoryName(fileLocation);
            string fileName = Paths.GetFileName(fileLocation);

            // The trash name keeps the full original name, timestamp included, and adds the
            // suffix, so trashed versions of the same file do not collide.
            string destinationFileName = $"{fileName}.{TrashedFileExtension}";
            string trashLocation = Paths.Combine(fileLocationDir, "DeletedFiles");

            if (!FolderOp.Exists(trashLocation))
            {
                try
                {
                    FolderOp.Create(trashLocation);
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Created trash folder: {0}", trashLocation));
                }
                catch (Exception createFolderException)
                {
                    // Creation failure is only logged. The move below will then most likely throw
                    // and return false, leaving the file in place.
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "Unable to trash backup file because trash directory " + trashLocation + " cannot be created", createFolderException);
                }
            }
            else
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Trash folder exists: {0}", trashLocation));
            }

            logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Trashing backup file: {0}", Paths.Combine(trashLocation, destinationFileName)));

            try
            {
                // The final argument presumably allows overwriting an existing trash file of the
                // same name.
                FileOp.SafeMove(Paths.Combine(fileLocationDir, fileName), Paths.Combine(trashLocation, destinationFileName), true);
                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Trashed file"));
            }
            catch (Exception e)
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Unable to trash backup file", e);
                return false;
            }


            // Version 3.4.5 - check for delta/gcbt files and if not found, do not delete
            if (backupHistoryManager.BackupFilesManager.IsDeltaFile(backupFile))
            {
                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Checking for paging db helper files"));

                IEnumerable<string> pagingFileNames = backupFile.GetPagingFileNames();
                // This is the helper name derived from the timestamp-stripped file name. It is
                // only tried when none of the per-version paging files were found.
                string[] v6ExtFileNames = new string[] { BackupFileTypes.PagingFile(originalFileNameWithoutTimestamp) };

                bool foundHelperFile = false;
                foreach (string pagingFileName in pagingFileNames)
                {
                    string pagingFilePath = Paths.Combine(fileLocationDir, pagingFileName);

                    if (FileOp.Exists(pagingFilePath))
                    {
                        foundHelperFile = true;

                        logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Found helper file to trash: {0}", pagingFilePath));

                        // The suffix is written as a literal here. It has to stay equal to
                        // TrashedFileExtension so that all trashed files share one form.
                        string destinationPagingFileName = Paths.Combine(trashLocation, pagingFileName + ".trash");
                        try
                        {
                            FileOp.SafeMove(pagingFilePath, destinationPagingFileName, true);
                            logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Trashed file: {0}", destinationPagingFileName));
                        }
                        catch (Exception e)
                        {
                            logger.Trace(MethodInfo.GetCurrentMethod().Name, "Unable to trash paging file", e);
                        }
                    }
                }

                // It falls back to a helper without a timestamp only when no versioned helper was
                // found. The helper is moved to ArchivedFiles, not trash, and renamed with this
                // file's version timestamp so it keeps a stamped name.
                if (foundHelperFile == false)
                {
                    logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Checking for helper files without timestamps"));

                    foreach (string v6ExtFileName in v6ExtFileNames)
                    {
                        string v6ExtFilePath = Paths.Combine(fileLocationDir, v6ExtFileName);

                        if (FileOp.Exists(v6ExtFilePath))
                        {
                            string archiveFolder = Paths.Combine(fileLocationDir, "ArchivedFiles");
                            if (!FolderOp.Exists(archiveFolder))
                            {
                                try
                                {
                                    FolderOp.Create(archiveFolder);
                                    logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Created archive folder: {0}", archiveFolder));
                                }
                                catch (Exception createFolderException)
                                {
                                    logger.Trace(MethodInfo.GetCurrentMethod().Name, "Unable to trash backup file because archive directory " + archiveFolder + " cannot be created", createFolderException);
                                }
                            }
                            else
                            {
                                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Archive folder exists: {0}", archiveFolder));
                            }

                            foundHelperFile = true;

                            logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Found helper file to archvie: {0}", v6ExtFilePath));

                            // The timestamp comes from the backup file's version timestamp, not
                            // from the helper's own name, so the archived copy is tied to the
                            // version that was just trashed.
                            string standardFileName = BackupFileTypes.StandardExtension(v6ExtFileName + timestampProvider.GetDateTimeExtension(backupFile.VersionTimestamp));

                            string destinationV6ExtFileName = Paths.Combine(archiveFolder, standardFileName + ".trash");
                            try
                            {
                                FileOp.SafeMove(v6ExtFilePath, destinationV6ExtFileName, true);
                                logger.Trace(MethodInfo.GetCurrentMethod().Name, string.Format("Archived file"));
                            }
                            catch (Exception e)
                            {
                                logger.Trace(MethodInfo.GetCurrentMethod().Name, "Unable to archive paging file", e);
                            }
                        }
                    }
                }
            }

            // Only a failed move of the main file returns false. Failures with helper files or the
            // archive still count as success.
            return true;
        }
    }
}
