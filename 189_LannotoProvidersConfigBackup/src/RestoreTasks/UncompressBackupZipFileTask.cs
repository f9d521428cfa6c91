/*
 * Extracts the decrypted backup zip into a folder beside it under TempFolder, named after the zip
 * without its extension. The task records that folder as UnzipFolder and deletes the zip once
 * extraction succeeds. ExtractZipFile reads the archive with SharpZipLib, skips entries that are
 * not files, refuses any entry whose path resolves outside the target folder, and creates each
 * entry's subfolders before writing it.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.RestoreTasks {
    internal class UncompressBackupZipFileTask : IConfigBackupTask {
        public UncompressBackupZipFileTask() {
            Name = "UncompressBackupZipFile";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            //recast
            var restoreParameters = taskParams as ConfigRestoreParameters;
            if (restoreParameters == null) {
                throw new ArgumentException("no parameters");
            }
            //----------------------------------------------

            var outputFolder = Paths.Combine(restoreParameters.TempFolder, restoreParameters.DecryptedZipFile);

            // For TempFolder T and zip cfg.zip, the output path is T\cfg.zip and UnzipFolder is
            // T\cfg. A zip name with no dot makes LastIndexOf return -1, so Substring throws here,
            // before the try block.
            restoreParameters.UnzipFolder = outputFolder.Substring(0, outputFolder.LastIndexOf(".", StringComparison.Ordinal));

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Unzip location: " + restoreParameters.UnzipFolder);

            //uncompress
            try {

                log.Trace(this, MethodInfo.GetCurrentMethod(), "File to unzip: " + restoreParameters.DecryptedZipFile);


                // With the empty password the archive password is left unset.
                ExtractZipFile(restoreParameters.DecryptedZipFile,
                    "",
                    restoreParameters.UnzipFolder);

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Deleting zip file: " + restoreParameters.DecryptedZipFile);
                // The zip is deleted only after every entry is extracted. On any exception it
                // stays on disk.
                FileOp.SafeDelete(restoreParameters.DecryptedZipFile);
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }

        private void ExtractZipFile(string archiveFilenameIn, string password, string outFolder) {
            ZipFile zf = null;
            try {
                zf = new ZipFile(File.OpenRead(archiveFilenameIn));

                if (!string.IsNullOrEmpty(password))
                    zf.Password = password;

                // An empty outFolder means the current directory. The trailing separator makes the
                // prefix check below reject a sibling folder: for target T\cfg, a path under
                // T\cfg2 does not start with T\cfg\.
                var outFolderFullPath = Path.GetFullPath(string.IsNullOrEmpty(outFolder) ? "." : outFolder);
                if (!outFolderFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
                    outFolderFullPath += Path.DirectorySeparatorChar;
                }

                foreach (ZipEntry zipEntry in zf) {
                    if (!zipEntry.IsFile) {
                        continue;
                    }

                    var entryFileName = zipEntry.Name;

                    var buffer = new byte[4096];

                    var zipStream = zf.GetInputStream(zipEntry);

                    // An entry named ..\x.txt resolves to T\x.txt, fails the prefix check and
                    // throws. Files already extracted remain.
                    var fullZipToPath = Path.GetFullPath(Path.Combine(outFolderFullPath, entryFileName));
                    if (!fullZipToPath.StartsWith(outFolderFullPath, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("Zip entry is outside of the target folder: " + entryFileName);
                    }
                    var directoryName = Path.GetDirectoryName(fullZipToPath);
                    // Path.GetDirectoryName gives null only for a root path.
                    if (directoryName == null) {
                        throw new NullReferenceException("fullZipToPath");
                    }

                    if (directoryName.Length > 0) {
                        Directory.CreateDirectory(directoryName);
                    }

                    // File.Create overwrites an existing file of the same name.
                    using (var streamWriter = File.Create(fullZipToPath)) {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            } finally {
                if (zf != null) {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
        }

        public string Name { get; set; }
    }
}
