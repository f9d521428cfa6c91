/*
 * Points BakFullFileName at the .bak file inside TempFolder, so a following archive copy reads it
 * from there. It only recomputes the path: it touches no files and has no try block, so nothing
 * here is logged as an exception.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class PrepareBackupSourceLocationTask : IConfigBackupTask {

        public PrepareBackupSourceLocationTask() {
            Name = "PrepareBackupSourceLocation";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("no task parameters");
            }

            //The bak file is in the temp folder after creation and now
            //the task lunch is the archive folder
            prms.BakFullFileName = Paths.Combine(prms.TempFolder, prms.BakFileName);

            log.Trace(this, MethodInfo.GetCurrentMethod(), ".bak filename: " + prms.BakFileName);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Bak file current location: " + prms.BakFullFileName);

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        public string Name { get; set; }
    }
}
