/*
 * Turns the fetched encrypted .bak backup into a plain zip by decrypting and decompressing it with
 * a key built from a fixed passphrase, then deletes the .bak. It reads parms.BakFullFileToRestore,
 * which FetchBackupFromArchiveTask sets. It writes parms.DecryptedZipFile only after both
 * decryption and deletion succeed, and every failure is logged and rethrown.
 */
using Lannoto.Base.IO;
using Lannoto.Common.Compression;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.RestoreTasks
{
    public class DecryptBackupTask : IConfigBackupTask
    {
        public string Name { get; set; }

        public DecryptBackupTask()
        {
            Name = "DecryptBackupTask";
        }


        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log)
        {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");
            var parms = taskParams as ConfigRestoreParameters;

            if (parms == null)
            {
                throw new ArgumentException("No parameters found");
            }

            var fileToDecrypt = parms.BakFullFileToRestore;
            // The zip path is derived from the .bak path by text replacement, e.g.
            // C:\tmp\cfg_x.bak gives C:\tmp\cfg_x.zip in the same folder.
            var unzippedFile = fileToDecrypt.Replace(".bak", ".zip");

            log.Trace(this, MethodInfo.GetCurrentMethod(), "filetoDecrypt: " + fileToDecrypt);

            // decrypt
            try
            {
                // The key is built from a fixed passphrase and pepper with 100000 iterations, so
                // backups need no user input here; these values must match the ones used when the
                // backup was written (EncryptZipFileBackupTask's hidden password).
                EncryptionKey key = EncryptionKey.Create(EncryptionAlgorithm.Aes256,
                   "<CONFIG_BACKUP_PASSWORD>",
                   Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper,
                   100000);

                // Decryption and decompression happen in one pass from file to file. The
                // compression algorithm and key must be the ones used when the backup was written,
                // and any exception is logged and rethrown before the .bak is touched.
                ChannelExpress.Decompress(
                       fileToDecrypt,                                       // Input file
                       unzippedFile,                                        // Output file
                       1,                                                   // BlockSize
                       CompressionAlgorithm.CAMiniZ,                        // CompressionAlgorithm
                       key,                                                 //   << Encryption key to use
                       null);                                               // Telemetry

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Decrypted successfully: " + unzippedFile);
            }
            catch (Exception ex)
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "While decrypting: ", ex);
                throw;
            }

            // The .bak is deleted only after a successful decrypt, since a decrypt failure
            // rethrows above. A delete failure also rethrows, so DecryptedZipFile stays unset even
            // though the zip was already written.
            try
            {
                FileOp.SafeDelete(fileToDecrypt);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Old bak file deleted: " + fileToDecrypt);
            }
            catch (Exception ex)
            {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            parms.DecryptedZipFile = unzippedFile;
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }
    }
}
