/*
 * Finds the backup version chosen for restore in the archive folder and copies it into the temp
 * folder. DecryptBackupTask then picks it up through parms.BakFullFileToRestore. The file name is
 * built from FilePattern and RestoreVersion, and exactly one match must exist or the task throws.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.RestoreTasks
{
    public class FetchBackupFromArchiveTask : IConfigBackupTask
    {
        public string Name { get; set; }

        public FetchBackupFromArchiveTask()
        {
            Name = "FetchBackupFromArchive";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log)
        {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var parms = taskParams as ConfigRestoreParameters;

            if (parms == null)
            {
                throw new ArgumentException("no previous results");
            }

            try
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "DateTime to restore: " + parms.RestoreVersion.ToString("yyyy_MM_dd_HH_mm_ss"));
                // The name is FilePattern, then the version as yyyy_MM_dd_HH_mm_ss (19 characters:
                // 14 digits and 5 underscores), then .bak, so the pattern cfg_ yields a
                // 27-character name. It is stored in BackFilenameToRestore before the search, so
                // it is set even when no file is found.
                string fileToRestore = parms.FilePattern + parms.RestoreVersion.ToString("yyyy_MM_dd_HH_mm_ss") + ".bak";
                parms.BackFilenameToRestore = fileToRestore;

                log.Trace(this, MethodInfo.GetCurrentMethod(), "File to restore: " + fileToRestore);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Searching in : " + parms.ArchiveFolder);

                var dirList = FolderSearch.GetFilePattern(parms.ArchiveFolder, fileToRestore).ToList();

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Files found: " + dirList.Count);

                // Only one instance of the file should be found
                if (dirList.Count == 1)
                {
                    // The archived file is copied, not moved, into TempFolder under the same name,
                    // so DecryptBackupTask deleting BakFullFileToRestore never removes the
                    // archived original.
                    parms.BakFullFileToRestore = Paths.Combine(parms.TempFolder, fileToRestore);
                    FileOp.SafeCopy(dirList.First(), parms.BakFullFileToRestore, true);
                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Fetched backup file to restore: " + parms.BakFullFileToRestore);
                }
                else
                {
                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Error when searching for file");
                    // Zero matches and more than one match both end here, with the file name as
                    // the message; the catch below logs the exception again and rethrows it.
                    throw new FileNotFoundException(fileToRestore);
                }
            }
            catch (Exception ex)
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }
    }
}
