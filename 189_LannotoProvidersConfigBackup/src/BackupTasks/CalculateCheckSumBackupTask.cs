/*
 * Computes an MD5 hash of the backup file named in the shared backup parameters and stores it back
 * on those parameters as BakChecksum. Run first casts the parameters to ConfigBackupParameters,
 * then reads the whole file through a read-only stream, hashes it and logs the hash as hex.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Lannoto.Base.Security;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class CalculateCheckSumBackupTask : IConfigBackupTask {
        public CalculateCheckSumBackupTask() {
            Name = "CalculateCheckSum";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            //recast
            var backupParams = taskParams as ConfigBackupParameters;
            // The 'as' cast gives null for any parameter object that is not
            // ConfigBackupParameters, so the task stops here rather than hashing with no file
            // path.
            if (backupParams == null) {
                throw new ArgumentException("no previous results");
            }
            //----

            log.Trace(this, MethodInfo.GetCurrentMethod(), "BakFileName: " + backupParams.BakFullFileName);

            try {

                //-------------------------------------------------------

                MD5 md5 = MD5.Create();

                byte[] hash = null;
                // FileShare.Read lets other readers keep the file open. The stream is disposed
                // before the hash is stored.
                using (var fs = new CompatibleFileStream(backupParams.BakFullFileName, FileMode.Open, FileAccess.Read, FileShare.Read, log)) {
                    hash = md5.ComputeHash(fs);
                }

                backupParams.BakChecksum = hash;

                // BitConverter.ToString writes dash-separated hex pairs, for example "0A-1B-FF".
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Hash calculated as: " + BitConverter.ToString(hash));

            } catch (Exception ex) {
                // Any failure, such as a missing file, is logged and rethrown unchanged, so
                // BakChecksum keeps whatever value it had before.
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }

        public string Name { get; set; }
    }
}
