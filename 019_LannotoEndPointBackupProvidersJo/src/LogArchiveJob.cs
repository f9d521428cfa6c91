/*
 * Runs as a non-concurrent job every day and keeps service logs bounded by rolling them, moving
 * them into an archive folder, zipping them and pruning old or excess zip archives. DoWork first
 * totals the .log files under the log directory. Above a threshold it forces the tracers to roll,
 * and otherwise it asks for a normal roll. It then moves logs from several service directories
 * into matching archive subfolders, zips the .log files in the archive tree, and prunes zips first
 * by age and then by total size. The constructor reads the configuration override once, and
 * nonzero values there replace the default limits.
 */
using System;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing;
using Lannoto.Common.Core;
using Lannoto.Common.Utils.Archiving;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data.Overrides;
using System.IO;
using System.Linq;

namespace Lannoto.EndPointBackup.Providers.JobTypes
{
    /// <summary>
    /// Job is responsible for compressing and cleaning up old log files
    /// </summary>
    public class LogArchiveJob : Job
    {
        /// <summary>
        /// The defaults are 365 days for archive age, 2147483648 bytes (2 GiB) for total archive
        /// size, and 209715200 bytes (200 MiB) for the log folder threshold.
        /// </summary>
        private readonly TimeSpan pruneByAgeTimeSpan = TimeSpan.FromDays(365);
        private readonly long pruneArchiveBySizeBytes = 2147483648L;
        private readonly long logFolderSizeTreshold = 209715200L;

        public LogArchiveJob() : base(false, TimeSpan.FromDays(1))
        {
            var overrideSettings = Utilities.GetConfigurationOverride();
            if (overrideSettings != null)
            {
                //It is ok to check the override only once since the service is restarted on save in the UI
                Tracer.Info("Checking override file for log archive overrides", this);

                // A zero value means "not set", so an override cannot lower a limit to zero; the
                // default stays in place.
                if (overrideSettings.PruneAgeTimeSpan != TimeSpan.Zero)
                {
                    this.pruneByAgeTimeSpan = overrideSettings.PruneAgeTimeSpan;
                    Tracer.Info($"Set prune by age timespan to {this.pruneByAgeTimeSpan}", this);
                }

                if (overrideSettings.PruneArchiveSize != 0)
                {
                    this.pruneArchiveBySizeBytes = overrideSettings.PruneArchiveSize;
                    Tracer.Info("Set prune archive size to " + this.pruneArchiveBySizeBytes.FormatBytesAsHumanReadable(), this);
                }

                if (overrideSettings.LogFolderSizeTreshold != 0)
                {
                    this.logFolderSizeTreshold = overrideSettings.LogFolderSizeTreshold;
                    Tracer.Info("Set log folder size threshold to " + this.logFolderSizeTreshold.FormatBytesAsHumanReadable(), this);
                }
            }
        }

        /// <summary>
        /// Moves only top-level .log files, and a missing source directory is skipped. A move that
        /// throws IOException, such as when a file with the same name already exists in the
        /// destination, is logged, and that file stays where it was.
        /// </summary>
        private void MoveLogFiles(string currentFilesDirectory, string destinationDirectory)
        {
            if (Directory.Exists(currentFilesDirectory))
            {
                Utilities.CreateDirectory(destinationDirectory);

                Tracer.Info($"Copying logs from {currentFilesDirectory} to {destinationDirectory}", this);
                foreach (var file in Directory.EnumerateFiles(currentFilesDirectory, "*.log", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var dest = Path.Combine(destinationDirectory, Path.GetFileName(file));
                        File.Move(file, dest);
                    }
                    catch (IOException ex)
                    {
                        Tracer.Warn($"Failed to move file {ex.Message}", this);
                    }
                }
            }
        }

        private void CopyLogsToArchiveFolder()
        {
            // The moves run only when .log files already sit directly in the archive root. If
            // there are none, this run moves nothing, and only what is already in the archive gets
            // zipped and pruned.
            if (Directory.EnumerateFiles(Paths.GetLogArchiveDir(), "*.log", SearchOption.TopDirectoryOnly).Any())
            {
                MoveLogFiles(Paths.GetVssLogsDir(), Paths.GetLogArchiveVssDir());
                MoveLogFiles(Paths.GetOpControllersDir(), Paths.GetLogArchiveOpControllerDir());
                MoveLogFiles(Paths.GetStoreServiceLogsDir(), Paths.GetLogArchiveStoreServiceDir());
                MoveLogFiles(Paths.GetStoreServiceOpsDir(), Paths.GetLogArchiveStoreServiceOpsDir());

                // CustomAction.log goes to the archive root rather than a subfolder. Any failure
                // to move it is only logged as a warning.
                string customActionPath = Path.Combine(Paths.GetLogDir(), "CustomAction.log");
                try
                {
                    if (File.Exists(customActionPath))
                    {
                        var customActionPathArchive = Path.Combine(Paths.GetLogArchiveDir(), "CustomAction.log");
                        File.Move(customActionPath, customActionPathArchive);
                        Tracer.Info($"Moved {customActionPath} to {customActionPathArchive}", this);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn($"Failed to move {customActionPath} to Archive folder", ex, this);
                }
            }
            else
            {
                Tracer.Info("Skipped moving of logs as there are no service logs in archive folder", this);
            }
        }

        public override object DoWork()
        {
            // Exactly one roll happens per run: a forced roll when the size check succeeds, and
            // the normal roll otherwise.
            var rolledFiles = CheckLogSizeAndRoll();
            if (!rolledFiles)
            {
                Tracer.Info("Size criteria was not met for logs folder, checking if any loggers need rolling", this);
                ServiceTracing.RollTracers(false);
            }

            // Moving comes before zipping so the moved logs are zipped in the same run. Pruning
            // comes last so the new zips count toward the size limit.
            CopyLogsToArchiveFolder();
            ArchiveLogs();
            PruneArchivesByDateAndSize();

            return true;
        }

        public override void Completed(object resultObj)
        {
            base.Completed(resultObj);
        }

        private bool CheckLogSizeAndRoll()
        {
            bool rolled = false;
            try
            {
                DirectoryInfo di = new DirectoryInfo(Paths.GetLogDir());
                // Counts every .log file in the whole log directory tree; zips are not counted.
                // For example, 250,000,000 bytes against the default 209,715,200 triggers a forced
                // roll.
                var logsFoldersize = di.EnumerateFiles("*.log", SearchOption.AllDirectories).Sum(file => file.Length);

                Tracer.Info("Total log file size " + logsFoldersize.FormatBytesAsHumanReadable(), this);

                if (logsFoldersize > this.logFolderSizeTreshold)
                {
                    Tracer.Info("Total log file size over threshold, force rolling tracers", this);
                    ServiceTracing.RollTracers(true);
                    rolled = true;
                }
            }
            catch (Exception ex)
            {
                // When the size cannot be determined, the method reports that nothing was rolled,
                // so DoWork falls back to the normal roll.
                Tracer.Info("Could not check size criteria", ex, this);
            }

            return rolled;
        }

        private void ArchiveLogs()
        {
            try
            {
                Tracer.Info("Starting archiving", this);
                Archiver archiver = new Archiver();
                // Collects the .log files from every level of the archive tree and hands them to
                // ZipAndDelete, with the archive root as the target.
                archiver.ScanFolder(Paths.GetLogArchiveDir(), SearchOption.AllDirectories, "*.log")
                    .ZipAndDelete(Paths.GetLogArchiveDir());

                Tracer.Info("Archiving finished", this);
            }
            catch (Exception ex)
            {
                Tracer.Error("Could not archive files", ex, this);
            }
        }

        private void PruneArchivesByDateAndSize()
        {
            try
            {
                Tracer.Info("Starting pruning", this);
                Archiver archiver = new Archiver();
                // The age cutoff is the current local time minus the configured span, so with the
                // default 365 days, zips older than one year before this run are pruned. The
                // remaining zips are then held to the size limit.
                archiver.ScanFolder(Paths.GetLogArchiveDir(), SearchOption.AllDirectories, "*.zip")
                    .PruneByAge(DateTime.Now.Subtract(this.pruneByAgeTimeSpan))
                    .PruneBySize(this.pruneArchiveBySizeBytes);

                Tracer.Info("Pruning finished", this);
            }
            catch (Exception ex)
            {
                Tracer.Error("Could not prune archive folders", ex, this);
            }
        }
    }
}
