/*
 * Copies the finished .bak file into the archive folder under the same file name. It is one step
 * of a backup run whose tasks share a ConfigBackupParameters object. It reads BakFullFileName and
 * BakFileName as left by earlier steps and writes nothing back, so later steps see the parameters
 * unchanged.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class CopyToArchiveBackupTask : IConfigBackupTask {

        public CopyToArchiveBackupTask() {
            Name = "CopyToArchive";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("no task parameters");
            }

            var origFullFileName = prms.BakFullFileName;
            var bakFileName = prms.BakFileName;
            var archiveLocation = prms.ArchiveFolder;

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Archive location: " + archiveLocation);
            log.Trace(this, MethodInfo.GetCurrentMethod(), ".bak filename: " + origFullFileName);

            // Only the file name is kept from the source path. For example, ArchiveFolder D:\arch
            // and BakFileName cfg.bak give D:\arch\cfg.bak.
            var targetFullFileName = Paths.Combine(archiveLocation, bakFileName);


            try {
                FileOp.SafeCopy(origFullFileName, targetFullFileName, true);
            } catch (Exception ex) {
                // A failed copy is logged and rethrown, so the run sees the error.
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);

                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        public string Name { get; set; }
    }
}
