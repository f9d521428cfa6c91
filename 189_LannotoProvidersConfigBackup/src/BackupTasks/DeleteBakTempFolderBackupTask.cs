/*
 * Cleans up after a backup by deleting the temp folder recorded in DestinationTempFolder and then
 * the .bak file at BakFullFileName. The folder goes first. If deleting it throws, the error is
 * logged with the path and rethrown, and the .bak file is left in place.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class DeleteBakTempFolderBackupTask : IConfigBackupTask {

        public DeleteBakTempFolderBackupTask() {
            // Name is only a label used in the trace lines and can be changed through the setter.
            Name = "DeleteBackTempFolder";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("no parameters");
            }

            // The compression task sets DestinationTempFolder at its end, to the folder it zipped.
            var destinationFolder = prms.DestinationTempFolder;

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Bak temp folder to delete: " + destinationFolder);
            try {
                FolderOp.Delete(destinationFolder, null);

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Deleted " + destinationFolder);
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "EXCEPTION deleting folder: " + destinationFolder);
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);

                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Bak temp file to delete: " + prms.BakFullFileName);
            try {
                // This is reached only after the folder delete succeeded. A failure here is logged
                // with the file path and rethrown, so the run stops with the folder already gone.
                FileOp.SafeDelete(prms.BakFullFileName);

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Deleted " + prms.BakFullFileName);
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "EXCEPTION deleting file: " + prms.BakFullFileName);
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);

                throw;
            }


            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }



        public string Name { get; set; }
    }
}
