/*
 * Trims the archive folder to at most RolloverCount files matching FilePattern, deleting the ones
 * that sort first by path. Each successful delete adds one to FilesDeleted. If a delete throws
 * part way, the counter shows how many files went before the error is logged and rethrown.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class DeleteOldBackupsTask : IConfigBackupTask {

        public DeleteOldBackupsTask() {
            Name = "DeleteOldBackups";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("no parameters");
            }


            log.Trace(this, MethodInfo.GetCurrentMethod(), "Archive location: " + prms.ArchiveFolder);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "File pattern: " + prms.FilePattern);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Rollover count: " + prms.RolloverCount);



            try {
                var currFiles = (FolderSearch.GetFilePattern(prms.ArchiveFolder, prms.FilePattern)).ToList();
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Total files found: " + currFiles.Count);

                // Nothing is deleted when the count is at or below the limit, for example 5 files
                // with RolloverCount 5.
                if(currFiles.Count > prms.RolloverCount) {
                    // This is the default culture-sensitive string sort on the full paths, so
                    // which files count as old depends entirely on how the names order. For
                    // example, with 7 files and RolloverCount 5, the first 2 in this order are
                    // deleted.
                    currFiles.Sort();

                    int filesToDeleteCount = currFiles.Count - prms.RolloverCount;
                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Files to delete: " + filesToDeleteCount);
                    if (filesToDeleteCount > 0) {
                        for (int i = 0; i < filesToDeleteCount; i++) {
                            var file = currFiles.ElementAt(i);
                            log.Trace(this, MethodInfo.GetCurrentMethod(), "Deleting " + file);
                            FileOp.SafeDelete(file);
                            prms.FilesDeleted++;
                        }
                    }
                }

            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        public string Name { get; set; }
    }
}
