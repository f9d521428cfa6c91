/*
 * Moves log files older than a day from the log root and its session subfolders into an archive
 * folder. When a rotation is due, it zips everything there into one timestamped archive and trims
 * old archives by size. RotateLogs drives each run under a static lock: it moves files,
 * re-measures the archive size at most every 12 hours, reads the last rotation time and asks
 * TimeToRotate whether to rotate. A rotation zips the archive's .log and .altcom files, records
 * the rotation time, deletes the zipped originals, then deletes the oldest zips until the archive
 * fits its limit. Two .dat files in the archive folder carry the last measurement time and the
 * last rotation time from one run to the next.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Logging
{
    /// <summary>
    /// Instances keep only what the constructor gives them; the state shared between runs is the
    /// static Lock and the two timestamp files under archivePath.
    /// </summary>
    public class LogRotationProvider : ILogRotationProvider
    {
        private readonly ILogProvider logProvider;
        private readonly string logRoot;
        private readonly string archivePath;
        /// <summary>
        /// TimeToRotate compares this against the archive folder's measured size without its .zip
        /// and .dat files, not against the log root's size.
        /// </summary>
        private readonly long sizeLimitOfParentLogFolderInMb;
        /// <summary>
        /// Upper bound in whole megabytes for the whole archive folder, zips included, enforced by
        /// TrimLogArchiveBySize after each rotation.
        /// </summary>
        private readonly long sizeLimitOfLogArchiveFolderInMb;
        /// <summary>
        /// Sizes are divided by this with integer division, so they are truncated to whole
        /// megabytes: 1,572,864 bytes counts as 1.
        /// </summary>
        private const int Megabyte = 1048576;
        /// <summary>
        /// Serves two rules: the archive size is re-measured only when the last measurement is more
        /// than this many hours old, and the calendar rotation fires during hour 12 on the first
        /// day of a month.
        /// </summary>
        private const int LogRotationMaxTimeInHours = 12;
        /// <summary>
        /// File name, under archivePath, of the timestamp of the last archive size measurement.
        /// </summary>
        private readonly string jsonRotationFile2 = "lastsizecalc.dat";
        /// <summary>
        /// File name, under archivePath, of the timestamp of the last rotation.
        /// </summary>
        private readonly string jsonRotationFile = "lastlogrotation.dat";
        /// <summary>
        /// Static, so all instances in the process share it and no two rotations run at once, even
        /// from different instances.
        /// </summary>
        private static readonly object Lock = new object();

        public LogRotationProvider(ILogProvider logProvider, string logRoot, string archivePath, long sizeLimitOfParentLogFolderInMb = 256, long sizeLimitOfLogArchiveFolderInMb = 2048)
        {
            this.logProvider = logProvider;
            this.logRoot = logRoot;
            this.archivePath = archivePath;
            this.sizeLimitOfParentLogFolderInMb = sizeLimitOfParentLogFolderInMb;
            this.sizeLimitOfLogArchiveFolderInMb = sizeLimitOfLogArchiveFolderInMb;
        }

        public void RotateLogs()
        {
            // Entered before the try, so the finally block calls Exit only once the lock is
            // actually held.
            System.Threading.Monitor.Enter(Lock);
            try
            {
                // Moving comes first, so files older than a day are already in the archive when it
                // is measured and zipped.
                MoveSubFolderFiles(logRoot);
                DateTime lastSizeCalcDt;
                GetLastFolderSizeCalculationTime(archivePath, out lastSizeCalcDt);
                logProvider.Trace("RotateLogFolder", "lastSizeCalcDt: " + lastSizeCalcDt);
                // Stays 0 whenever the measurement is skipped, so in those runs the size rule in
                // TimeToRotate cannot fire and only the calendar rule can start a rotation.
                long logFolderSize = 0;
                // With no timestamp file, lastSizeCalcDt is MinValue, the difference is huge and
                // the size is measured.
                if ((DateTime.Now.Subtract(lastSizeCalcDt).TotalHours) > LogRotationMaxTimeInHours)
                {
                    logProvider.Trace("RotateLogFolder", $"Greater than {LogRotationMaxTimeInHours} hours ago");
                    //we want to exclude the .dat and .zip files when calculating the size
                    logFolderSize = FolderOp.GetSize(archivePath, new List<string> { @"\b\w+(-\w+)*\.(zip|dat)\b" }) / Megabyte;
                    logProvider.Trace("RotateLogFolder", "logFolderSize excluding zip files: " + logFolderSize);
                    logProvider.Trace("RotateLogFolder", "Save last folder size calc...");
                    // Saved after measuring, so runs during the next 12 hours skip the
                    // measurement.
                    SaveLastFolderSizeCalculationTime(archivePath);
                    logProvider.Trace("RotateLogFolder", "Saved last folder size calc");
                }
                DateTime lastRotationDateTime;
                try
                {
                    GetLastRotationTime(archivePath, out lastRotationDateTime);
                }
                catch
                {
                    // A timestamp file that ParseExact rejects ends up here; MinValue lets the
                    // one-hour guard in TimeToRotate pass.
                    lastRotationDateTime = DateTime.MinValue;
                }

                if (TimeToRotate(lastRotationDateTime, (long)logFolderSize, sizeLimitOfParentLogFolderInMb))
                {
                    logProvider.Trace("RotateLogFolder", "Starting log rotation");
                    logProvider.Trace("RotateLogFolder", "LastRotationDT: " + lastRotationDateTime.ToString("dd/MM/yyyy HH:mm:ss"));
                    logProvider.Trace("RotateLogFolder", "LogFolderSize (Mb): " + logFolderSize.ToString());
                    logProvider.Trace("RotateLogFolder", "LogFolderSizeLimit (Mb): " + sizeLimitOfParentLogFolderInMb.ToString());
                    // Holds the paths written into the zip, or null if compression failed.
                    List<string> filesToCleanUp = ZipArchive();
                    try
                    {
                        // Wrapped on its own so a failure to save the time is traced and cleanup
                        // still runs; the next run then still sees the older rotation time.
                        SaveRotationTime(archivePath);
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Exception during saverotationtime: " + ex.Message);
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                    }
                    // Only files that were written into the zip are listed, so nothing is deleted
                    // that was not archived.
                    CleanUp(filesToCleanUp);
                    // Runs after cleanup, so the space freed by deleting the originals counts
                    // before any zip is removed.
                    TrimLogArchiveBySize(archivePath, sizeLimitOfLogArchiveFolderInMb);
                    logProvider.Trace("RotateLogFolder", "Rotation and Zipping Done");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace("RotateLogFolder", "Exception during GetLastFolderSizeCalculationTime / SaveLastFolderSizeCalculationTime: " + ex.Message);
                logProvider.Trace("RotateLogFolder", ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(Lock);
            }
        }

        /// <summary>
        /// Gives MinValue when the file is missing or its content does not parse, which in both
        /// cases forces a new measurement.
        /// </summary>
        private void GetLastFolderSizeCalculationTime(string filePath, out DateTime lastTime)
        {
            var combinePath = @Paths.Combine(filePath, this.jsonRotationFile2);
            if (!@FileOp.Exists(combinePath))
            {
                lastTime = DateTime.MinValue;
                return;
            }

            // The file must hold a timestamp in the "u" format, for example "2020-01-31
            // 12:00:00Z"; any other content is treated as MinValue, so the size is measured again.
            if (!DateTime.TryParseExact(File.ReadAllText(combinePath), "u", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastTime))
                lastTime = DateTime.MinValue;
        }

        /// <summary>
        /// Creates the archive folder when it is missing, since a first run may get here before
        /// anything was moved into it.
        /// </summary>
        private void SaveLastFolderSizeCalculationTime(string filePath)
        {
            if (!@FolderOp.Exists(filePath))
            {
                @FolderOp.Create(filePath);
            }

            var combinePath = @Paths.Combine(filePath, this.jsonRotationFile2);
            if (@FileOp.Exists(combinePath))
            {
                @FileOp.SafeDelete(combinePath);
            }

            // Written in the "u" pattern, the one GetLastFolderSizeCalculationTime parses.
            File.WriteAllText(combinePath, DateTime.Now.ToString("u"));
        }

        /// <summary>
        /// Unlike the size timestamp, a file that does not parse makes ParseExact throw; RotateLogs
        /// catches that and uses MinValue.
        /// </summary>
        private void GetLastRotationTime(string filePath, out DateTime lastTime)
        {
            var combinePath = @Paths.Combine(filePath, this.jsonRotationFile);
            if (!@FileOp.Exists(combinePath))
            {
                lastTime = DateTime.MinValue;
                return;
            }

            lastTime = DateTime.ParseExact(File.ReadAllText(combinePath), "u", CultureInfo.InvariantCulture);
        }

        private void SaveRotationTime(string filePath)
        {
            if (!@FolderOp.Exists(filePath))
            {
                @FolderOp.Create(filePath);
            }

            // Overwrites any earlier timestamp, so the file holds only the latest rotation time.
            File.WriteAllText(@Paths.Combine(filePath, this.jsonRotationFile), DateTime.Now.ToString("u"));
        }

        private bool TimeToRotate(DateTime lastRotationDateTime, long folderSize, long sizeLimit)
        {
            DateTime now = DateTime.Now;
            // Checked first, so it outranks both rotation reasons: with a rotation at 12:05 on day
            // 1 and a run at 12:40, 35 minutes have passed and the result is false even though the
            // calendar rule would match.
            if (now - lastRotationDateTime <= new TimeSpan(0, 1, 0, 0))
            {
                logProvider.Trace("TimeToRotate", "Reason for not rotating: Logs were rotated within this hour");
                return false;
            }
            // Any run in that hour rotates regardless of size; after the first one, the one-hour
            // guard blocks the rest of that hour.
            if (now.Hour == LogRotationMaxTimeInHours && now.Day == 1)
            {
                logProvider.Trace("TimeToRotate", "Reason for log rotation: 12th hour of first day of month");
                return true;
            }
            // Strictly greater: a measured 256 against a limit of 256 does not rotate.
            if (folderSize > sizeLimit)
            {
                logProvider.Trace("TimeToRotate", "Reason for log rotation: Folder size exceeds size limit");
                return true;
            }
            return false;
        }

        private void MoveFiles(string folder, List<string> files)
        {
            if (files == null || !files.Any())
                return;

            // Takes the part of folder after logRoot by position, so folder must begin with
            // logRoot. Example: logRoot "C:\logs" and folder "C:\logs\session1" give "session1",
            // so files go under archivePath\session1; for logRoot itself the part is empty.
            var partialPath = folder.Substring(logRoot.Length).Trim().TrimStart(@"\".ToCharArray());
            var targetFolder = @Paths.Combine(archivePath, partialPath);

            if (!@FolderOp.Exists(targetFolder))
            {
                @FolderOp.Create(targetFolder);
            }

            // Files written within the last 24 hours are left in place as they may still be in
            // use.
            var yesterday = DateTime.Now.AddDays(-1);

            foreach (var filePath in files)
            {
                try
                {
                    if (File.GetLastWriteTime(filePath) > yesterday)
                        continue;

                    // Paths containing "inProgress" go to the else-if branch and are moved only
                    // once their last write is more than a day old.
                    if (!filePath.Contains("inProgress"))
                    {
                        // The destination uses only the file name, so a file from any nested
                        // subfolder lands directly in targetFolder.
                        var destFile = @Paths.Combine(targetFolder, @Paths.GetFileName(filePath));
                        // An existing destination file is never overwritten; the source then stays
                        // in the log folder and is offered again on the next run.
                        if (!@FileOp.Exists(destFile))
                        {
                            @FileOp.SafeMove(filePath, destFile, false);
                        }
                    }
                    else if (File.GetLastWriteTime(filePath) < DateTime.Now.Subtract(TimeSpan.FromDays(1)))
                    {
                        //its an in progress file thats probably ancient

                        var destFile = @Paths.Combine(targetFolder, @Paths.GetFileName(filePath));
                        if (!@FileOp.Exists(destFile))
                        {
                            @FileOp.SafeMove(filePath, destFile, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure affects only this file, and the loop goes on with the rest.
                    logProvider.Trace("RotateLogFolder", "Failed to Move File " + filePath, e);
                }
            }
        }

        private void MoveSubFolderFiles(string currentFolder)
        {
            //Files will always be in log folder root and in subdirectory
            //Subdirectories will always be an event session e.g. folder 'backup session guid' contains .log's that belong to backup

            var directories = @FolderSearch.GetDirectories(currentFolder);
            if (directories != null)
            {
                foreach (var directory in directories)
                {
                    // Skipping the archive folder keeps already archived files from being moved
                    // into a nested copy of themselves.
                    if (@Paths.Compare(directory, archivePath))
                        continue; //ignore the archive folder & any contents

                    // Each top-level directory is handled as one unit, with its .log and .altcom
                    // files gathered into one list.
                    var logs = @FolderSearch.GetFilePatternRecursive(directory, "*.log").ToList();
                    var altCom = @FolderSearch.GetFilePatternRecursive(directory, "*.altcom");
                    logs.AddRange(altCom);
                    MoveFiles(directory, logs);
                }
            }

            // Root files are listed from logRoot without recursion, since the subfolders were
            // handled above.
            var rootLogs = @FolderSearch.GetFilePattern(logRoot, "*.log").ToList();
            var rootAltCom = @FolderSearch.GetFilePattern(logRoot, "*.altcom");
            rootLogs.AddRange(rootAltCom);
            MoveFiles(currentFolder, rootLogs);
        }

        private List<string> ZipArchive()
        {
            List<string> filesToCleanUp = null;
            var now = DateTime.Now;
            // This timestamp name sorts in time order as text, which TrimLogArchiveBySize uses to
            // find the newest zip.
            var targetSubFolder = now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            var outPath = @Paths.Combine(archivePath, targetSubFolder + ".zip");

            try
            {
                var debugLabel = "ZipArchive";
                logProvider.Trace(debugLabel, "Compressing " + archivePath + " -> " + outPath);
                // No password is passed.
                filesToCleanUp = Compress(outPath, null, archivePath);
            }
            catch (Exception e)
            {
                logProvider.Trace("ZipArchive", "Exception during folder compression");
                logProvider.Trace("ZipArchive", "ArchiveSessionFolder: " + archivePath);
                logProvider.Trace("ZipArchive", "ZipFileName: " + outPath);
                // Stores both paths in the exception's Data, so the traced exception carries them.
                e.Data["archivesessionfolder"] = archivePath;
                e.Data["zipfilename"] = outPath;
                logProvider.Trace("ZipArchive", e);
                // A partly written zip is deleted, so a broken archive is neither kept nor counted
                // by later trims.
                if (@FileOp.Exists(outPath))
                {
                    try
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Deleting ZipFile: " + outPath);
                        @FileOp.SafeDelete(outPath);
                    }
                    catch
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Exception when deleting ZipFile: " + e.Message);
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), e);
                    }
                }
            }

            return filesToCleanUp;
        }

        private List<string> Compress(string outPathname, string password, string folderName)
        {
            List<string> filesToCleanUp;

            using (FileStream fsOut = File.Create(outPathname))
            using (var zipStream = new ZipOutputStream(fsOut))
            {
                // Level 3 on SharpZipLib's 0–9 scale, favouring speed over a smaller file.
                zipStream.SetLevel(3);
                zipStream.Password = password;
                // folderName are the folders we are to be recursive on and add logs from
                var folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);
                filesToCleanUp = CompressFolder(folderName, zipStream, folderOffset);
                // With IsStreamOwner set, Close also closes fsOut and finishes the zip before the
                // using blocks dispose both streams.
                zipStream.IsStreamOwner = true;
                zipStream.Close();
            }

            return filesToCleanUp;
        }

        /// <summary>
        /// Works depth first: the files in path, then each subfolder with the same offset,
        /// returning every path that was zipped.
        /// </summary>
        private List<string> CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            var filesToCleanUp = new List<string>();
            // *.log and *.altcom files are zipped, including those in subfolders, so every file
            // moved into the archive is zipped and then deleted.
            var files = Directory.GetFiles(path, "*.log").Concat(Directory.GetFiles(path, "*.altcom")).ToArray();

            foreach (var file in files)
            {
                if (file.EndsWith("zip"))
                    continue;
                
                var fi = new FileInfo(file);

                var entryName = ZipEntry.CleanName(file.Substring(folderOffset));
                var newEntry = new ZipEntry(entryName);
                // The entry keeps the file's own last write time rather than the time of zipping.
                newEntry.DateTime = fi.LastWriteTime;

                // Size is set before PutNextEntry, so the entry header carries it.
                newEntry.Size = fi.Length;
                zipStream.PutNextEntry(newEntry);

                var buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(file))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }

                zipStream.CloseEntry();
                // Added only after the entry is closed, so a path appears in the list only if its
                // data was written.
                filesToCleanUp.Add(file);
            }

            var folders = Directory.GetDirectories(path);
            foreach (var folder in folders)
            {
                filesToCleanUp.AddRange(CompressFolder(folder, zipStream, folderOffset));
            }

            return filesToCleanUp;
        }

        /// <summary>
        /// Files that are already gone are skipped, and a failed delete is traced while the rest
        /// are still deleted.
        /// </summary>
        private void CleanUp(List<string> filesToCleanUp)
        {
            foreach (var file in filesToCleanUp)
            {
                try
                {
                    if (@FileOp.Exists(file))
                    {
                        logProvider.Trace("CleanUp", "Deleting " + file);
                        @FileOp.SafeDelete(file);
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace("Cleanup", "Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Measures the whole folder, zips included, and deletes the oldest zips until it fits,
        /// always keeping the newest one.
        /// </summary>
        private void TrimLogArchiveBySize(string pathToLogArchiveFolder, long maxSizeInMb)
        {
            try
            {
                logProvider.Trace("TrimLogArchiveBySize", "LogArchiveFolder: " + pathToLogArchiveFolder);
                if (!@FolderOp.Exists(pathToLogArchiveFolder))
                {
                    logProvider.Trace(GetType().ToString(), "Folder does not exist: " + pathToLogArchiveFolder);
                    return;
                }

                var size = @FolderOp.GetSize(pathToLogArchiveFolder, null) / Megabyte;
                var fileDeletedCount = 0;

                logProvider.Trace("TrimLogArchiveBySize", "Size (Mb): " + size.ToString());
                logProvider.Trace("TrimLogArchiveBySize", "maxSizeAllowed (Mb): " + maxSizeInMb.ToString());
                // Example: with a limit of 2048, a size of 2047 returns here while 2048 goes on to
                // trimming.
                if (size < maxSizeInMb)
                    return;

                var zipfiles = @FolderSearch.GetFilePattern(pathToLogArchiveFolder, "*.zip").ToList();
                zipfiles.Sort();
                logProvider.Trace("TrimLogArchiveBySize", "Number of Zip Files: " + zipfiles.Count.ToString());
                var zipfilesList = new List<string>();
                foreach (var z in zipfiles)
                {
                    // Paths with no file-name part are left out.
                    if (!string.IsNullOrEmpty(@Paths.GetFileName(z)))
                        zipfilesList.Add(z);
                }

                if (zipfilesList.Count == 0)
                {
                    logProvider.Trace("TrimLogArchiveBySize", "No Zip Files to Delete.");
                    return;
                }

                // A single zip would be the newest, which is always retained, so there is nothing
                // to delete.
                if (zipfilesList.Count == 1)
                {
                    logProvider.Trace("TrimLogArchiveBySize", "Single Zip File found. Skipping.");
                    return;
                }

                zipfilesList.Sort();
                // After sorting, the last name carries the latest timestamp, so the newest zip is
                // kept.
                var fileToRetain = zipfilesList.Last();

                // Goes from the oldest zip upward, deleting one at a time.
                foreach (var file in zipfilesList.Where(x => !x.Equals(fileToRetain)).ToList())
                {
                    try
                    {
                        // Checked before each deletion against the size measured after the
                        // previous one: with a limit of 2048 and a size of 2100, deleting a 60 MB
                        // zip leaves 2040 and the loop stops.
                        if (size < maxSizeInMb)
                            break;

                        @FileOp.SafeDelete(file);
                        logProvider.Trace("TrimLogArchiveBySize", "Deleted: " + file);
                        fileDeletedCount++;
                        size = @FolderOp.GetSize(pathToLogArchiveFolder, null) / Megabyte;
                    }
                    catch (Exception)
                    {
                        // A zip that cannot be deleted is skipped and the next oldest is tried;
                        // the size stays as last measured.
                        logProvider.Trace("TrimLogArchiveBySize", "Failed to Delete File - Skipping: " + file);
                    }
                }

                if (fileDeletedCount > 0)
                {
                    logProvider.Trace("TrimLogArchiveBySize", "Deleted: " + fileDeletedCount.ToString() + " .zip Files");
                    logProvider.Trace("TrimLogArchiveBySize", "Final size (Mb): " + (@FolderOp.GetSize(pathToLogArchiveFolder, null) / Megabyte).ToString());
                }

            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Exception: " + ex.Message);
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }
    }
}
