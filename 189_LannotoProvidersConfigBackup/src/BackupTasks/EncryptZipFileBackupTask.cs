/*
 * Turns the zip written at ZipFullFile into an encrypted file next to it, deletes the zip, and
 * stores the new path in EncryptedZipFullFileName for the rename step. Encryption and deletion
 * each log and rethrow on failure. If encryption fails, the zip is kept and no path is recorded.
 */
using Lannoto.Base.IO;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class EncryptZipFileBackupTask : IConfigBackupTask {

        public EncryptZipFileBackupTask() {
            Name = "EncryptZipFile";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("No parameters found");
            }

            var zipFile = prms.ZipFullFile;
            // Replace changes every ".zip" in the whole path, not only the extension; for example,
            // C:\tmp\Cfg.zip becomes C:\tmp\Cfg.enc. A null ZipFullFile throws here, before any
            // logging.
            var encFile = zipFile.Replace(".zip", ".enc");
            try {
                var encryptionKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, "<CONFIG_BACKUP_PASSWORD>", Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
                // Compression is set to None, so the zip content is only encrypted, using the
                // AES-256 key built above.
                ChannelExpress.Compress(zipFile, encFile, 1,
                    Lannoto.Common.Compression.CompressionAlgorithm.None, encryptionKey);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Encrypted successfully: " + encFile);
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "While encrypting: ", ex);
                throw;
            }

            try {
                FileOp.SafeDelete(zipFile);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Old zip file deleted: " + zipFile);
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            prms.EncryptedZipFullFileName = encFile;

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Encrypted zip file: " + prms.EncryptedZipFullFileName);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        public string Name { get; set; }
    }
}
