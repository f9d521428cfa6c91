/*
 * Moves the encrypted file to a name ending in .bak and records the new full path and the bare
 * file name in BakFullFileName and BakFileName. The archive copy and cleanup steps read these
 * fields. A failed move is logged and rethrown, leaving both fields as they were.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class RenameZipFileBackupTask : IConfigBackupTask {

        public RenameZipFileBackupTask() {
            Name = "RenameZipFileToBak";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("no previous results");
            }

            var origFullFileName = prms.EncryptedZipFullFileName;
            // Replace changes every ".enc" in the path; for example, C:\tmp\Cfg.enc becomes
            // C:\tmp\Cfg.bak. A null EncryptedZipFullFileName throws here, outside the try, with
            // no trace.
            var targetFullFileName = origFullFileName.Replace(".enc", ".bak");

            log.Trace(this, MethodInfo.GetCurrentMethod(), "origFullFileName: " + origFullFileName);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "targetFullFileName: " + targetFullFileName);

            try {
                FileOp.SafeMove(origFullFileName, targetFullFileName, true);

                prms.BakFullFileName = targetFullFileName;
                // Only the file name, for example Cfg.bak, is kept here.
                prms.BakFileName = Paths.GetFileName(prms.BakFullFileName);

                log.Trace(this, MethodInfo.GetCurrentMethod(), "result bakFileName: " + prms.BakFileName);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "result bakFullFileName: " + prms.BakFullFileName);

            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        public string Name { get; set; }
    }
}
