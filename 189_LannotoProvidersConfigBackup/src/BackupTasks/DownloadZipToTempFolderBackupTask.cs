/*
 * Fetches the remote file named BakFileName through FileTrasfer into a new subfolder of the temp
 * folder. It stores the local path in BakFullFileName before the download. It sets
 * DestinationFolder only after DownloadFile returns, so later steps find the downloaded file.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class DownloadZipToTempFolderBackupTask : IConfigBackupTask {
        public string Name { get; set; }

        public DownloadZipToTempFolderBackupTask() {
            Name = "DownloadFromWcfToTempFolder";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("No parameters found");
            }

            // This check runs before the try block, so a missing transfer object throws without
            // being traced.
            if (prms.FileTrasfer == null) {
                throw new ArgumentNullException("FileTrasfer");
            }


            try {
                var destinationFolder = Paths.Combine(prms.TempFolder, prms.FolderName);
                FolderOp.Create(destinationFolder);

                // For example, TempFolder C:\tmp, FolderName Cfg and BakFileName cfg.bak give
                // C:\tmp\Cfg\cfg.bak. The remote name and the local file name are the same.
                prms.BakFullFileName = Paths.Combine(destinationFolder, prms.BakFileName);

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Downloading: " + prms.BakFileName + " to: " + prms.BakFullFileName);

                prms.FileTrasfer.DownloadFile(prms.BakFileName, prms.BakFullFileName, log);

                prms.DestinationFolder = destinationFolder;

            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }
    }
}
