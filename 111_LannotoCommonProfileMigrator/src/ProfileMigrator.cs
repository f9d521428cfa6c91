/*
 * Packs a profile directory into one uncompressed zip at its root, moves selected profile files to
 * a new location and then clears the source, and unpacks that zip into a target directory. The
 * fixed ArchivedProfile.zip at the source root links the three: archiving writes it, migration
 * leaves it out of both copying and deletion, and extraction reads it from the given source path.
 * Each async operation has a blocking wrapper. Failures during archiving, copying and deleting
 * reach callers as a plain Exception with a stage message and the cause as inner exception, while
 * ExtractArchive lets its exceptions through unwrapped.
 */
using Lannoto.Common.ProfileMigrator.Contracts;
using Lannoto.Common.Tracing;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Lannoto.Common.ProfileMigrator
{
    /// <summary>
    /// Stateless entry point, apart from the static SharpZipLib code page it sets before writing.
    /// </summary>
    public static class ProfileMigrator
    {
        /// <summary>
        /// Relative name of the archive inside a directory, used to build, skip and find it in
        /// every method.
        /// </summary>
        private const string ZipFileName = "ArchivedProfile.zip";

        /// <summary>
        /// Zips every file under sourcePath, recursively, into sourcePath's root, reopens the
        /// result to test it and returns its full path. Path validation runs before the try block,
        /// so its failure is not wrapped.
        /// </summary>
        public static async Task<string> ArchiveAsync(string sourcePath)
        {
            Utils.ValidateDirectoryAndExistance(sourcePath, "Source path");
            Tracer.Info("Source path is valid", typeof(ProfileMigrator), nameof(ArchiveAsync));

            try
            {
                // Listed before the zip exists, and an existing zip throws below, so the new
                // archive is not part of this snapshot.
                var files = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);

                var targetZipFilePath = Path.Combine(sourcePath, ZipFileName);

                if (File.Exists(targetZipFilePath))
                {
                    throw new Exception("Zip file already exists");
                }

                var buffer = new byte[4096];
                // ZipStrings.CodePage is a static setting, so this changes entry-name encoding for
                // every zip operation in the process, ExtractArchive included.
                ZipStrings.CodePage = 0;
                using (ZipOutputStream zipOutputStream = new ZipOutputStream(File.Create(targetZipFilePath)))
                {
                    Tracer.Info("Created empty zip file", typeof(ProfileMigrator), nameof(ArchiveAsync));
                    // Closing the zip stream then also closes the FileStream from File.Create,
                    // releasing the file before ZipFile reopens it for testing.
                    zipOutputStream.IsStreamOwner = true;
                    // Level 0 stores entries without compression.
                    zipOutputStream.SetLevel(0);

                    Tracer.Info("Starting zipping of files", typeof(ProfileMigrator), nameof(ArchiveAsync));
                    try
                    {
                        foreach (var filePath in files)
                        {
                            if (filePath == targetZipFilePath)
                            {
                                Tracer.Info("Skipping old zip file from archive", typeof(ProfileMigrator), nameof(ArchiveAsync));
                                continue;
                            }
                            try
                            {
                                // ExtractArchive later combines this entry name with its target
                                // path, so whatever DifferentiatePath returns decides the
                                // extracted layout.
                                var entry = new ZipEntry(Utils.DifferentiatePath(sourcePath, filePath));
                                zipOutputStream.PutNextEntry(entry);
                                using (FileStream fs = File.OpenRead(filePath))
                                {
                                    int sourceBytes;
                                    // Each pass reads up to 4096 bytes, and the last pass reads
                                    // and writes 0 bytes, which ends the loop. Example: a
                                    // 10,000-byte file takes passes of 4096, 4096, 1808 and 0
                                    // bytes.
                                    do
                                    {
                                        sourceBytes = await fs.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                                        await zipOutputStream.WriteAsync(buffer, 0, sourceBytes).ConfigureAwait(false);
                                    } while (sourceBytes > 0);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The outer catch wraps this again, so the failing file path is in
                                // the inner exception.
                                throw new Exception($"Failed to zip file: {filePath}", ex);
                            }
                        }
                    }
                    finally
                    {
                        // Finish writes the zip's central directory; in the finally block it also
                        // runs while an entry failure is propagating.
                        zipOutputStream.Finish();
                        zipOutputStream.Close();
                        zipOutputStream.Dispose();
                    }
                    Tracer.Info("Finished zipping of files", typeof(ProfileMigrator), nameof(ArchiveAsync));
                }

                /* Validate zip integrity */
                Tracer.Info("Starting zip file validation", typeof(ProfileMigrator), nameof(ArchiveAsync));
                using (var zipFile = new ZipFile(targetZipFilePath))
                {
                    // Passing true also reads each entry's data and checks it, so a truncated or
                    // damaged archive is caught here instead of at extraction.
                    if (!zipFile.TestArchive(true))
                    {
                        throw new InvalidDataException("Zip file validation failed");
                    }
                }
                Tracer.Info("Finished zip file validation", typeof(ProfileMigrator), nameof(ArchiveAsync));

                return targetZipFilePath;
            }
            catch (Exception ex)
            {
                // Covers the "already exists" and validation failures too; callers see only this
                // message with the cause inside.
                throw new Exception("An error occurred while zipping", ex);
            }
        }

        /// <summary>
        /// Blocking wrapper; GetResult rethrows the original exception rather than an
        /// AggregateException, and the async code's ConfigureAwait(false) keeps its continuations
        /// off the caller's synchronization context.
        /// </summary>
        public static string Archive(string zipPath, List<string> rootFolders)
            => ArchiveAsync(zipPath, rootFolders).GetAwaiter().GetResult();

        /// <summary>
        /// Like the single-directory overload, but only files under the named subfolders of zipPath
        /// are archived, with missing subfolders skipped and traced. Entry names are taken relative
        /// to zipPath, so each subfolder name stays part of its entries' paths.
        /// </summary>
        public static async Task<string> ArchiveAsync(string zipPath, List<string> rootFolders)
        {
            Utils.ValidateDirectoryAndExistance(zipPath, "Source path");
            Tracer.Info("Source path is valid", typeof(ProfileMigrator), nameof(ArchiveAsync));

            try
            {
                var targetZipFilePath = Path.Combine(zipPath, ZipFileName);
                if (File.Exists(targetZipFilePath))
                {
                    throw new Exception("Zip file already exists");
                }

                var buffer = new byte[4096];
                ZipStrings.CodePage = 0;
                using (ZipOutputStream zipOutputStream = new ZipOutputStream(File.Create(targetZipFilePath)))
                {
                    Tracer.Info("Created empty zip file", typeof(ProfileMigrator), nameof(ArchiveAsync));
                    zipOutputStream.IsStreamOwner = true;
                    zipOutputStream.SetLevel(0);

                    Tracer.Info("Starting zipping of files", typeof(ProfileMigrator), nameof(ArchiveAsync));
                    try
                    {
                        // A folder listed twice has its files written twice under the same entry
                        // names.
                        foreach (var rootFolder in rootFolders)
                        {
                            var rootFolderFullPath = Path.Combine(zipPath, rootFolder);
                            if (!Directory.Exists(rootFolderFullPath))
                            {
                                Tracer.Info($"Skipping {rootFolderFullPath} since it doesn't exist", typeof(ProfileMigrator), nameof(ArchiveAsync));
                                continue;
                            }

                            // Listed after the zip was created: for a root folder of "",
                            // Path.Combine returns zipPath itself, so the new zip appears here and
                            // the check below skips it.
                            var files = Directory.GetFiles(rootFolderFullPath, "*.*", SearchOption.AllDirectories);
                            foreach (var filePath in files)
                            {
                                if (filePath == targetZipFilePath)
                                {
                                    Tracer.Info("Skipping old zip file from archive", typeof(ProfileMigrator), nameof(ArchiveAsync));
                                    continue;
                                }
                                try
                                {
                                    var entry = new ZipEntry(Utils.DifferentiatePath(zipPath, filePath));
                                    zipOutputStream.PutNextEntry(entry);
                                    using (FileStream fs = File.OpenRead(filePath))
                                    {
                                        int sourceBytes;
                                        do
                                        {
                                            sourceBytes = await fs.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                                            await zipOutputStream.WriteAsync(buffer, 0, sourceBytes).ConfigureAwait(false);
                                        } while (sourceBytes > 0);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception($"Failed to zip file: {filePath}", ex);
                                }
                            }
                        }
                    }
                    finally
                    {
                        zipOutputStream.Finish();
                        zipOutputStream.Close();
                        zipOutputStream.Dispose();
                    }
                    Tracer.Info("Finished zipping of files", typeof(ProfileMigrator), nameof(ArchiveAsync));
                }

                /* Validate zip integrity */
                Tracer.Info("Starting zip file validation", typeof(ProfileMigrator), nameof(ArchiveAsync));
                using (var zipFile = new ZipFile(targetZipFilePath))
                {
                    if (!zipFile.TestArchive(true))
                    {
                        throw new InvalidDataException("Zip file validation failed");
                    }
                }
                Tracer.Info("Finished zip file validation", typeof(ProfileMigrator), nameof(ArchiveAsync));

                return targetZipFilePath;
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while zipping", ex);
            }
        }

        /// <summary>
        /// Blocking wrapper for the single-directory overload.
        /// </summary>
        public static string Archive(string sourcePath)
            => ArchiveAsync(sourcePath).GetAwaiter().GetResult();

        /// <summary>
        /// Copies or hands off the source files named in fileActions, then deletes the source
        /// contents. Keys are matched against full paths as Directory.GetFiles returns them,
        /// starting with sourcePath exactly as passed. A file with no key is neither copied nor
        /// acted on but is still deleted in the second phase.
        /// </summary>
        public static async Task MigrateAsync(string sourcePath, string targetPath, Dictionary<string, FileAction> fileActions, Action<string> deleteAction)
        {
            Utils.ValidateDirectoryAndExistance(sourcePath, "Source path");
            // The target only has to be a valid path; it is created below if missing.
            Utils.ValidateDirectory(targetPath, "Target path");
            Tracer.Info("Source and Target paths valid.", typeof(ProfileMigrator), nameof(MigrateAsync));

            if (!Directory.Exists(targetPath))
            {
                Tracer.Info($"Creating target path: {targetPath}", typeof(ProfileMigrator), nameof(MigrateAsync));
                Directory.CreateDirectory(targetPath);
            }

            if (fileActions == null)
            {
                throw new ArgumentException("Invalid fileActions parameter");
            }

            // This one snapshot drives both phases, so files appearing during the copy are not
            // deleted one by one.
            var sourceFilePaths = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);

            try
            {
                Tracer.Info("Starting copying of files.", typeof(ProfileMigrator), nameof(MigrateAsync));
                foreach (var sourceFilePath in sourceFilePaths)
                {
                    // A key with a non-null Action runs that callback instead of copying; a key
                    // mapped to null, or to a FileAction with a null Action, is copied.
                    if (fileActions.TryGetValue(sourceFilePath, out FileAction fileAction))
                    {
                        if (fileAction != null && fileAction.Action != null)
                        {
                            Tracer.Info($"Invoking action and skipping copy for {sourceFilePath}.", typeof(ProfileMigrator), nameof(MigrateAsync));
                            fileAction.Action?.Invoke();
                        }
                        else
                        {
                            var relativePath = Utils.DifferentiatePath(sourcePath, sourceFilePath);
                            // The archive is only reached here when it has a key with no action;
                            // without a key it is skipped by the lookup above.
                            if (relativePath == ZipFileName)
                            {
                                Tracer.Info("Skipped zip file from copy", typeof(ProfileMigrator), nameof(MigrateAsync));
                                continue;
                            }

                            // Opened for reading only and shared, so read-only files and files
                            // open elsewhere can still be copied.
                            using (var sourceStream = File.Open(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                var targetFilePath = Path.Combine(targetPath, relativePath);
                                // Example: for source C:\p and relative path Sub\a.txt this
                                // creates the target's Sub folder; an existing folder is left as
                                // is.
                                Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                                Tracer.Info($"Copying {sourceFilePath} to {targetFilePath}", typeof(ProfileMigrator), nameof(MigrateAsync));
                                // File.Create truncates an existing target file, so a repeated run
                                // overwrites earlier copies.
                                using (var destinationStream = File.Create(targetFilePath))
                                {
                                    await sourceStream.CopyToAsync(destinationStream).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
                Tracer.Info("Finished copying of files", typeof(ProfileMigrator), nameof(MigrateAsync));
            }
            catch (Exception ex)
            {
                // Any copy failure ends the method here, so the deletion phase never runs and the
                // source stays intact, though the target may hold some copies.
                throw new Exception("An error occurred while copying the files from source to target", ex);
            }

            try
            {
                // Built the same way as the snapshot entries, so plain string equality finds the
                // root zip and leaves it in place for ExtractArchive.
                var zipFilePath = Path.Combine(sourcePath, ZipFileName);

                Tracer.Info($"Starting deleting of files from {sourcePath}", typeof(ProfileMigrator), nameof(MigrateAsync));
                foreach (var sourceFilePath in sourceFilePaths)
                {
                    if (sourceFilePath == zipFilePath)
                    {
                        Tracer.Info("Skipped zip file from deletion", typeof(ProfileMigrator), nameof(MigrateAsync));
                    }
                    else if (deleteAction != null)
                    {
                        Tracer.Info($"Invoking delete action for {sourceFilePath}.", typeof(ProfileMigrator), nameof(MigrateAsync));
                        // A supplied deleteAction fully replaces File.Delete and receives file
                        // paths here and directory paths below, so it must handle both.
                        deleteAction(sourceFilePath);
                    }
                    else
                    {
                        File.Delete(sourceFilePath);
                    }
                }
                Tracer.Info($"Finished deleting of files", typeof(ProfileMigrator), nameof(MigrateAsync));

                Tracer.Info("Starting deleting of empty directories", typeof(ProfileMigrator), nameof(MigrateAsync));
                // Only top-level directories are listed; recursive Directory.Delete removes each
                // whole subtree, including files not in the snapshot, while unlisted files at the
                // root remain.
                foreach (var sourceFolder in Directory.GetDirectories(sourcePath))
                {
                    if (deleteAction != null)
                    {
                        Tracer.Info($"Invoking delete action for {sourceFolder}.", typeof(ProfileMigrator), nameof(MigrateAsync));
                        deleteAction(sourceFolder);
                    }
                    else
                    {
                        Directory.Delete(sourceFolder, true);
                    }
                }
                Tracer.Info("Finished deleting of directories", typeof(ProfileMigrator), nameof(MigrateAsync));
            }
            catch (Exception ex)
            {
                // Deletion stops at the first failure, so part of the source may already be gone.
                throw new Exception("An error occurred while deleting source files and directories", ex);
            }
        }

        public static void Migrate(string sourcePath, string targetPath, Dictionary<string, FileAction> fileActions, Action<string> deleteAction)
            => MigrateAsync(sourcePath, targetPath, fileActions, deleteAction).GetAwaiter().GetResult();

        /// <summary>
        /// Extracts each file entry of sourcePath's ArchivedProfile.zip under targetPath,
        /// overwriting existing files, and optionally deletes the zip afterwards. Both directories
        /// must already exist.
        /// </summary>
        public static void ExtractArchive(string sourcePath, string targetPath, bool deleteArchiveWhenDone = false)
        {
            Utils.ValidateDirectoryAndExistance(sourcePath, "Source path");
            Utils.ValidateDirectoryAndExistance(targetPath, "Target path");

            var fullZipToPath = Path.Combine(sourcePath, ZipFileName);
            Tracer.Info($"Starting Uncompressing zip in {fullZipToPath}", typeof(ProfileMigrator), nameof(ExtractArchive));

            if (!File.Exists(fullZipToPath))
            {
                throw new Exception("Zip file does not exist");
            }

            var fullTargetPath = Path.GetFullPath(targetPath);
            // The trailing separator makes the prefix check below stop at a directory boundary.
            // Example: with target C:\out, a path C:\outside\f.txt starts with C:\out but not with
            // C:\out\.
            if (!fullTargetPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullTargetPath += Path.DirectorySeparatorChar;
            }

            /* Extract archive */
            ZipFile zipFile = null;
            try
            {
                zipFile = new ZipFile(File.OpenRead(fullZipToPath));

                foreach (ZipEntry entry in zipFile)
                {
                    // Directory entries are skipped; directories are created from each file's own
                    // path below.
                    if (!entry.IsFile)
                    {
                        continue;
                    }

                    var entryFileName = entry.Name;
                    byte[] buffer = new byte[4096];
                    var zipStream = zipFile.GetInputStream(entry);

                    // GetFullPath resolves ".." segments, so an entry named ..\x.txt under C:\out
                    // becomes C:\x.txt and fails the prefix check.
                    var fullNewFileName = Path.GetFullPath(Path.Combine(targetPath, entryFileName));
                    if (!fullNewFileName.StartsWith(fullTargetPath, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException($"Zip entry {entryFileName} lies outside the target path");
                    }
                    var directoryName = Path.GetDirectoryName(fullNewFileName);

                    if (directoryName == null)
                    {
                        throw new NullReferenceException(nameof(fullZipToPath));
                    }

                    if (directoryName.Length > 0)
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    // File.Create overwrites a file already at this path.
                    using (var streamWriter = File.Create(fullNewFileName))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    // The ZipFile was built on a FileStream; setting ownership before Close makes
                    // Close dispose that stream too, releasing the file before the optional
                    // delete.
                    zipFile.IsStreamOwner = true;
                    zipFile.Close();
                }
            }

            /* Delete zip */
            if (deleteArchiveWhenDone)
            {
                // Reached only after every entry was written, since any exception above skips the
                // deletion.
                Tracer.Info($"Deleting zip file in {fullZipToPath}", typeof(ProfileMigrator), nameof(ExtractArchive));
                File.Delete(fullZipToPath);
            }
            Tracer.Info($"Finished Uncompressing zip in {fullZipToPath}", typeof(ProfileMigrator), nameof(ExtractArchive));
        }
    }
}
