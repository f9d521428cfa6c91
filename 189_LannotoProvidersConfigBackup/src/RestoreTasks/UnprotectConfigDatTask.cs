/*
 * Checks that the parameters are restore parameters and logs the task's start and end. It reads
 * and changes nothing else.
 */
using System;
using System.Reflection;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.RestoreTasks {
    public class UnprotectConfigDatTask : IConfigBackupTask {
        public UnprotectConfigDatTask() {
            Name = "UnprotectConfigDatTask";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            //recast
            var restoreParameters = taskParams as ConfigRestoreParameters;
            // Any parameter object that is not ConfigRestoreParameters ends the task with an
            // ArgumentException before the completion log line.
            if (restoreParameters == null) {
                throw new ArgumentException("no parameters");
            }
            //----------------------------------------------

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }

        public string Name { get; set; }
    }
}
