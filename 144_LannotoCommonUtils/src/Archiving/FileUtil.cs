/*
 * Archives, removes and prunes files described by FileDetail objects, tracing each step through
 * Tracer with ClassType as the source. Zip packs a set of files into one timestamped archive and
 * then deletes the originals it packed. DeleteEmptyDirectories can then clear the folders those
 * files left behind. PruneByAge and PruneBySize remove files older than a threshold, or the oldest
 * files until a byte limit is met, and like Zip they do this through FileDetail.Delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.Archiving
{
    internal static class FileUtil
    {
        public static readonly Type ClassType = typeof(FileUtil);

        /// <summary>
        /// Appended to each archive name; when set to null the archive gets no extension.
        /// </summary>
        public static string ZipExtension = ".zip";

        public static long Zip(IEnumerable<FileDetail> files, string destinationFolder)
        {
            // The name has one-second resolution, so two calls in the same second target the same
            // path, and OpenOrCreate with Update mode then adds entries to the archive already
            // there.
            string file = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss");
            string zipPath = Path.Combine(destinationFolder, file);
            if (ZipExtension != null)
            {
                zipPath += ZipExtension;
            }

            // Creates the destination folder when it is missing, so that the FileStream below can
            // open the path.
            string dir = Path.GetDirectoryName(zipPath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var zipped = new List<FileDetail>();
            using (var zipStream = new FileStream(zipPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Update, true))
            {
                foreach (var fileDetail in files)
                {
                    try
                    {
                        Tracer.Debug($"Zip {fileDetail}", ClassType, nameof(Zip));
                        // The entry name is the file's relative path, so the folder layout is kept
                        // inside the archive.
                        var entry = archive.CreateEntryFromFile(fileDetail.FullName, fileDetail.RelativePath, CompressionLevel.Optimal);
                        fileDetail.CompressedInfo = new FileInfo(zipPath);

                        // Gives the entry the source file's write time rather than the time it was
                        // added.
                        entry.LastWriteTime = fileDetail.LastWriteTimeUtc;

                        fileDetail.ZipPath = zipPath;
                        // The original is deleted only after the archive is disposed and its entries
                        // are written. An IOException skips just this file, which then stays on disk.
                        zipped.Add(fileDetail);
                    }
                    catch (IOException exception)
                    {
                        Tracer.Warn($"Failed to zip file {fileDetail}", exception);
                    }
                }
            }

            foreach (var fileDetail in zipped)
            {
                try
                {
                    fileDetail.Delete();
                }
                catch (IOException exception)
                {
                    Tracer.Warn($"Failed to delete file {fileDetail}", exception);
                }
            }

            // Returns the archive's size on disk once it is closed, including any entries it held
            // before this call.
            return new FileInfo(zipPath).Length;
        }

        public static int DeleteEmptyDirectories(IEnumerable<FileDetail> files)
        {
            Tracer.Info("Deleting empty folders", ClassType, nameof(DeleteEmptyDirectories));
            // Ordinal descending order puts a child such as a/b/c before its parent a/b, so the
            // parent is checked after the child is removed and can then be found empty too.
            var dirs = files.SelectMany(@file => @file.GetAncestorDirectoriesExcludingBase())
                .Distinct()
                .OrderByDescending(dir => dir, StringComparer.Ordinal);

            int count = 0;
            foreach (string dir in dirs)
            {
                // Only directories with no files or subdirectories left are deleted.
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Tracer.Debug("Delete " + dir, ClassType, nameof(DeleteEmptyDirectories));
                    Directory.Delete(dir);
                    count++;
                }
            }

            Tracer.Info($"Deleted {count} folders", ClassType, nameof(DeleteEmptyDirectories));
            return count;
        }

        public static bool PruneByAge(FileDetail file, DateTime threshold)
        {
            threshold = Tools.NormaliseThreshold(threshold);
            // Files written at or after the threshold are kept and false is returned; older ones
            // return whatever Delete reports.
            if (file.LastWriteTimeUtc >= threshold)
            {
                return false;
            }

            return file.Delete();
        }

        public static int PruneBySize(IEnumerable<FileDetail> files, long maxSize)
        {
            // Deferred query: files already deleted are filtered out both when summing and when
            // sorting.
            files = files.Where(file => !file.IsDeleted);
            long sizeBefore = files.Sum(@file => @file.Length);
            Tracer.Info($"Total size before pruning: {sizeBefore,15} ({StringUtilities.FormatBytesAsHumanReadable(sizeBefore)})", ClassType, nameof(PruneBySize));
            Tracer.Info($"Max size:                  {maxSize,15} ({StringUtilities.FormatBytesAsHumanReadable(maxSize)})", ClassType, nameof(PruneBySize));

            var backwardsFileDateSorter = files.OrderBy(file => file.LastWriteTimeUtc).GetEnumerator();
            int count = 0;
            // Deletes the oldest files first until the total fits. For example, with a total of
            // 150, a max of 100 and files of 30, 40 and 80 from oldest: 30 leaves 120, 40 leaves
            // 80, and the loop stops with count 2. A failed Delete leaves the total unchanged and
            // moves on to the next file.
            while (sizeBefore > maxSize && backwardsFileDateSorter.MoveNext())
            {
                if (backwardsFileDateSorter.Current.Delete())
                {
                    sizeBefore -= backwardsFileDateSorter.Current.Length;
                    count++;
                }
            }

            Tracer.Info($"Total size after pruning:  {sizeBefore,15} ({StringUtilities.FormatBytesAsHumanReadable(sizeBefore)})", ClassType, nameof(PruneBySize));
            Tracer.Info($"Deleted {count} files", ClassType, nameof(PruneBySize));

            // Returns how many files were deleted, which is zero when the total was already within
            // maxSize.
            return count;
        }
    }
}
