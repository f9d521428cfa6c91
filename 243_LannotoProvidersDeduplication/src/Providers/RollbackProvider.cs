/*
 * Detects and clears a failed latest backup in a VM backup folder's history. IsRollbackRequired
 * reports whether the newest history entry failed. PerformRollback relabels that entry as Aborted,
 * Postponed or RanWithExceptionWarnings when a successful entry exists, and logs the folder's file
 * list before and after. Both methods load backup data through GetOrCreateBackupData and, once
 * that load has succeeded, write it back through SetBackupData in their finally blocks. Errors are
 * logged and swallowed, except a SetBackupData failure after PerformRollback has reached its
 * success log.
 */
using System;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class RollbackProvider : Lannoto.Contracts.Interfaces.Controllers.Helpers.IRollbackProvider
    {
        private readonly string vmBackupFolder;
        private readonly IBackupHistoryManager backupHistoryManager;
        private readonly IBackupPathProviderV7 backupPathProvider;
        private readonly IPathTimestampProvider timestampProvider;
        private readonly ILogProvider logger;
        public RollbackProvider(string vmBackupFolder, IBackupHistoryManager backupHistoryManager, IBackupPathProviderV7 backupPathProvider,
            IPathTimestampProvider timestampProvider, ILogProvider logger)
        {
            this.vmBackupFolder = vmBackupFolder;
            this.backupHistoryManager = backupHistoryManager;
            this.backupPathProvider = backupPathProvider;
            this.timestampProvider = timestampProvider;
            this.logger = logger;
        }

        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex != null)
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            else
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
        }

        public bool IsRollbackRequired()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            // Set only after the load returns, so the finally block calls SetBackupData only when
            // loading succeeded.
            var dataInitialized = false;
            try
            {
                backupHistoryManager.GetOrCreateBackupData(true);
                dataInitialized = true;
                // Only one entry is fetched, so a failure older than the most recent entry is not
                // reported.
                var historyEntries = backupHistoryManager.GetLatestHistoryEntries(1, overriden: true).ToList();
                if (historyEntries.Count == 0)
                {
                    Log(methodName, "No backup history entries found");
                    return false;
                }

                var latestBackup = historyEntries.FirstOrDefault(backupHistoryEntry =>
                    backupHistoryEntry.BackupResult == BaseResult.Failed);
                if (latestBackup != null)
                {
                    Log(methodName, $"ROLLBACK REQUIRED FOR TIMESTAMP {timestampProvider.GetDateTimeExtension(latestBackup.VersionTimestamp).Substring(1)}");
                    return true;
                }
            }
            catch (Exception)
            {
                Log(methodName, "Error: Cannot check whether rollback is required!!!");
            }
            finally
            {
                if (dataInitialized)
                    backupHistoryManager.SetBackupData(false);
            }

            return false;
        }
        
        public void PerformRollback(bool aborted = false, bool postponed = false)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            var dataInitialized = false;
            var failedHistory = (Lannoto.Contracts.Data.BackupData.BackupHistory)null;
            // Becomes true only after the success log; the finally block then rethrows a
            // SetBackupData error instead of swallowing it.
            var fail = false;
            try
            {
                logger.DebugLogFileList(vmBackupFolder, "Pre-rollback file list");
                backupHistoryManager.GetOrCreateBackupData(false);
                dataInitialized = true;
                var historyEntries = backupHistoryManager.GetLatestHistoryEntries(1, overriden: true).ToList();
                failedHistory = historyEntries.FirstOrDefault(backupHistoryEntry =>
                    backupHistoryEntry.BackupResult == BaseResult.Failed);
                if (failedHistory == null)
                {
                    Log(methodName, "Cannot find any failed backups pending rollback");
                    return;
                }
                // When no successful entry exists, the failed entry keeps its Failed result and
                // the method still logs success.
                var store = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success).ToList();

                var lastGoodBackup = store.FirstOrDefault();
                if (lastGoodBackup != null)
                {
                    Log(methodName,
                        $"Rolling back to previous successful backup: {timestampProvider.GetDateTimeExtension(lastGoodBackup.VersionTimestamp).Substring(1)}");

                    // The restore file list is only logged here, not acted on.
                    var files = backupHistoryManager.GetRestoreFileList(lastGoodBackup).ToList();
                    foreach (var file in files)
                    {
                        Log(methodName, $"Last successful entry backup file: {file.SourceFilePath}");
                    }

                    // Aborted wins over postponed: aborted=true with postponed=true gives Aborted,
                    // and neither flag gives RanWithExceptionWarnings.
                    failedHistory.BackupResult = aborted ? BaseResult.Aborted : postponed ? BaseResult.Postponed : BaseResult.RanWithExceptionWarnings;
                    backupHistoryManager.UpdateHistoryEntry(failedHistory);
                }

                Log(methodName, "*** ROLLBACK SUCCESS ***");
                fail = true;
            }
            catch (Exception)
            {
                Log(methodName, "Exception in Perform Rollback... exiting");
            }
            finally
            {
                if (dataInitialized)
                {
                    if (failedHistory != null)
                    {
                        try
                        {
                            // Writes the failed entry's operation timestamp and its current
                            // result, which is still Failed if an exception came before the
                            // relabel.
                            backupHistoryManager.SetBackupData(null, null, null, null,
                                failedHistory.OperationTimestamp, failedHistory.BackupResult, true);
                        }
                        catch (Exception ex)
                        {
                            if (fail)
                                throw new Exception("ALTERR_ROLLBACK_307", ex);
                        }
                    }
                    else
                    {
                        // With no failed entry found, the data is written back with false, as
                        // IsRollbackRequired does.
                        backupHistoryManager.SetBackupData(false);
                    }
                }
                // Being in finally, the listing runs after an early return or a logged exception
                // as well.
                logger.DebugLogFileList(vmBackupFolder, "Post-rollback file list");
            }
        }
    }
}
