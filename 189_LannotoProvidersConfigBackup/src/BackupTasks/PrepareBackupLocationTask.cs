/*
 * Asks the BackupLocationPoolManager carried in the parameters to prepare BackupLocation. The task
 * changes no parameter fields itself.
 */
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class PrepareBackupLocationTask : IConfigBackupTask {

        public PrepareBackupLocationTask() {
            Name = "PrepareBackupLocation";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("no parameters");
            }

            try {
                // A null BackupLocationPoolManager throws inside the try. It is then logged with
                // the message below and rethrown, like any failure of the preparation itself.
                prms.BackupLocationPoolManager.PrepareBackupLocation(prms.BackupLocation);

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Backup location prepared");
            } catch(Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Could not prepare backup location", ex);
                throw;
            }


            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        public string Name { get; set; }
    }
}
