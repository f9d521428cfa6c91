/*
 * Coordinates error report work for one agent. BuildReportSegment runs the reporters in the
 * background, zips their output and publishes the result through ReportDetails.
 * RetrieveSegmentBytes then streams that zip in chunks until it returns an empty Succeeded
 * transport. MergeReportSegments combines segment zips or folders into one package, and the upload
 * methods POST a package asynchronously and report through events. AbortErrorReport sets a
 * volatile flag that the background build checks between reporters, and it terminates reporters
 * that are running. The build and AbortErrorReport share the list of running reporters, which is
 * guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ErrorReport.Config;
using Lannoto.Providers.ErrorReport.FileTransfer;
using Lannoto.Providers.ErrorReport.Helpers;
using Lannoto.Providers.ErrorReport.HostInfo;
using Lannoto.Providers.ErrorReport.MsInfo;
using Lannoto.Providers.ErrorReport.ProfileFolders;

namespace Lannoto.Providers.ErrorReport
{
    /// <summary>
    /// Builds this agent's error report segment (profile folders, host information, the
    /// configuration where there is one, system information on request) as a zip file in the
    /// profile's segment folder, hands it out in chunks, merges segments into one package and
    /// uploads a package (an HTTP POST of the file) to the address in the program's app setting
    /// "ErrorReportUploadUrl"; without it nothing is sent and the upload completes as failed.
    /// </summary>
    public class ErrorReportProvider : IErrorReportProvider
    {
        /// <summary>
        /// 2097152 = 2 × 1024 × 1024 bytes, the chunk size passed to ChunkTransfer.
        /// </summary>
        private const int ChunkSize = 2097152;

        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IConfig config;
        /// <summary>
        /// Holds the reporters running right now, so AbortErrorReport can terminate them; every
        /// access locks the list itself.
        /// </summary>
        private readonly List<IReporter> runningReporters = new List<IReporter>();
        /// <summary>
        /// Volatile because it is set by the caller of AbortErrorReport and read by the build
        /// running on a pool thread.
        /// </summary>
        private volatile bool aborted;
        /// <summary>
        /// Keeps the read position across RetrieveSegmentBytes calls; it is null until the first
        /// chunk is requested and after the last one.
        /// </summary>
        private ChunkTransfer chunkTransfer;
        /// <summary>
        /// Kept so AbortErrorReportUpload can cancel the most recent upload.
        /// </summary>
        private WebClient uploadClient;

        public event EventHandler<UploadProgressEventArgs> UploadProgressHandler;
        public event EventHandler<UploadCompletedEventArgs> UploadCompletedHandler;

        public ErrorReportProvider(ILogProvider logProvider, IProfileFolderProvider profileFolderProvider)
            : this(logProvider, profileFolderProvider, null)
        {
        }

        public ErrorReportProvider(ILogProvider logProvider, IProfileFolderProvider profileFolderProvider, IConfig config)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.profileFolderProvider = profileFolderProvider;
            this.config = config;
            // Failed until a segment has been built, so retrieval returns nothing before a build.
            ReportDetails = new ReportDetails { Status = ReportStatus.Failed };
        }

        public IReportDetails ReportDetails { get; set; }

        /// <summary>
        /// Starts building the segment in the background; ReportDetails shows InProgress until it
        /// is done, then the zip file and its checksum.
        /// </summary>
        public void BuildReportSegment(IReportSettings reportSettings, bool isSubAgent)
        {
            aborted = false;
            // Dropping the old transfer makes the next retrieval start from the beginning of the
            // new segment.
            chunkTransfer?.Dispose();
            chunkTransfer = null;
            ReportDetails = new ReportDetails { Status = ReportStatus.InProgress };
            // ReportDetails stays InProgress until the background build replaces it with the
            // Succeeded, Failed or Aborted result.
            Task.Run(() => ReportDetails = BuildSegment(reportSettings, profileFolderProvider.ErrorReportFolderSegment));
        }

        public ISegmentTransport RetrieveSegmentBytes()
        {
            if (ReportDetails.Status != ReportStatus.Succeeded)
            {
                // While the build is running, failed or aborted, callers get no bytes and the
                // current status.
                return new SegmentTransport { Bytes = new byte[0], Status = ReportDetails.Status };
            }

            if (chunkTransfer == null)
            {
                chunkTransfer = new ChunkTransfer(ReportDetails.Directory, ChunkSize);
            }

            byte[] bytes = chunkTransfer.GetNextBytes();
            if (bytes == null)
            {
                // The whole segment has been handed out.
                chunkTransfer.Dispose();
                chunkTransfer = null;
                // An empty Succeeded transport marks the end, and the reset means a further call
                // starts the segment again from its first chunk.
                return new SegmentTransport { Bytes = new byte[0], Status = ReportStatus.Succeeded };
            }

            return new SegmentTransport { Bytes = bytes, Status = ReportStatus.InProgress };
        }

        /// <summary>
        /// Puts each segment (a zip file, or the files of a folder) into one package in the merged
        /// folder.
        /// </summary>
        public IReportDetails MergeReportSegments(string filename, List<string> directories)
        {
            try
            {
                Directory.CreateDirectory(profileFolderProvider.ErrorReportFolderMerged);
                // A name without an extension gets ".zip": "report" becomes report.zip, and
                // "report.tar" is kept as it is.
                string package = Path.Combine(profileFolderProvider.ErrorReportFolderMerged, Path.HasExtension(filename) ? filename : filename + ".zip");
                // Deleting a missing file does not throw; removing an earlier package is needed
                // because Create mode fails on an existing file.
                File.Delete(package);
                using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
                {
                    foreach (string segment in directories)
                    {
                        // A folder contributes all files in its subtree; any other path is taken
                        // as a single file.
                        IEnumerable<string> files = Directory.Exists(segment) ? Directory.GetFiles(segment, "*", SearchOption.AllDirectories) : new[] { segment };
                        foreach (string file in files)
                        {
                            // For folder "C:\seg\A" and file "C:\seg\A\logs\x.txt" the entry is
                            // "A\logs\x.txt"; a lone file keeps only its file name.
                            string entryName = Directory.Exists(segment) ? Path.Combine(Path.GetFileName(segment), file.Substring(segment.Length).TrimStart(Path.DirectorySeparatorChar)) : Path.GetFileName(file);
                            AddFile(archive, file, entryName);
                        }
                    }
                }

                return new ReportDetails { Status = ReportStatus.Succeeded, Checksum = FileHelper.GenerateChecksum(package), Directory = package };
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                // Any error, for example a missing segment file, is traced and gives a Failed
                // result without a package path.
                return new ReportDetails { Status = ReportStatus.Failed };
            }
        }

        public void AbortErrorReport()
        {
            // Set first, so the build loop stops before its next reporter; only reporters
            // implementing ITerminatable can be cut short, and the others run to their end.
            aborted = true;
            lock (runningReporters)
            {
                foreach (ITerminatable reporter in runningReporters.OfType<ITerminatable>())
                {
                    reporter.Terminate(logProvider);
                }
            }

            ReportDetails = new ReportDetails { Status = ReportStatus.Aborted };
        }

        public bool UploadErrorReportAsync(ReportUserDetails reportUserDetails, string pathToErrorReport)
        {
            string url = ConfigurationManager.AppSettings["ErrorReportUploadUrl"];
            // With no address or no file, the completion event fires at once with false, so
            // listeners still learn the outcome.
            if (string.IsNullOrEmpty(url) || !File.Exists(pathToErrorReport))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No upload address or no report to upload.");
                UploadCompletedHandler?.Invoke(this, new UploadCompletedEventArgs(false));
                return false;
            }

            // A new client for each upload replaces the field, so cancelling reaches only the
            // latest one.
            uploadClient = new WebClient();
            // The user's details travel as JSON in the ReportUserDetails header.
            uploadClient.Headers["ReportUserDetails"] = Newtonsoft.Json.JsonConvert.SerializeObject(reportUserDetails);
            uploadClient.UploadProgressChanged += (sender, e) =>
                UploadProgressHandler?.Invoke(this, new UploadProgressEventArgs(e.TotalBytesToSend, e.BytesSent, e.ProgressPercentage, "Upload"));
            uploadClient.UploadFileCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, e.Error);
                }

                // Success only when the upload was neither cancelled nor ended with an error.
                UploadCompletedHandler?.Invoke(this, new UploadCompletedEventArgs(!e.Cancelled && e.Error == null));
            };
            uploadClient.UploadFileAsync(new Uri(url), pathToErrorReport);
            // True only means the upload has started; the outcome arrives through
            // UploadCompletedHandler.
            return true;
        }

        public void AbortErrorReportUpload()
        {
            // Cancelling ends in the completion handler with Cancelled set, which is reported as
            // false.
            uploadClient?.CancelAsync();
        }

        /// <summary>
        /// Builds a diagnostic segment (without system information in lite mode) in the
        /// diagnostics folder and uploads it.
        /// </summary>
        public bool CreateAndUploadDiagnosticReportAsync(string productVersion, string diagnosticEmail, string virtualMachineSystemId, bool liteMode)
        {
            var settings = new ReportSettings
            {
                PackageFileName = "DIAGNOSTICS",
                IncludeSystemInfo = !liteMode,
                Excludes = new List<string>()
            };
            // Unlike BuildReportSegment, this build runs on the calling thread and in the
            // diagnostics folder.
            IReportDetails details = BuildSegment(settings, profileFolderProvider.ErrorReportFolderDiagnostics);
            if (details.Status != ReportStatus.Succeeded)
            {
                return false;
            }

            // The machine's system id is sent in the Description field.
            var userDetails = new ReportUserDetails { Email = diagnosticEmail, ProductVersion = productVersion, Description = virtualMachineSystemId };
            return UploadErrorReportAsync(userDetails, details.Directory);
        }

        private IReportDetails BuildSegment(IReportSettings reportSettings, string parentFolder)
        {
            // Output goes to parentFolder\PackageFileName, and the zip is written next to it as
            // that path plus ".zip".
            string workFolder = Path.Combine(parentFolder, reportSettings.PackageFileName);
            try
            {
                // A leftover folder from an earlier run is removed so the segment holds only this
                // run's files.
                if (Directory.Exists(workFolder))
                {
                    Directory.Delete(workFolder, true);
                }

                Directory.CreateDirectory(workFolder);
                // Reporters run in this order: profile folders, host information, then
                // configuration when a config was given, then system information when requested.
                var reporters = new List<IReporter> { new ProfileFolderReporter(profileFolderProvider, reportSettings), new HostInfoReporter(profileFolderProvider) };
                if (config != null)
                {
                    reporters.Add(new ConfigurationReporter(config));
                }

                if (reportSettings.IncludeSystemInfo)
                {
                    reporters.Add(new MsInfoReporter());
                }

                foreach (IReporter reporter in reporters)
                {
                    // Checked before each reporter; an abort returns at once, before any zip is
                    // made.
                    if (aborted)
                    {
                        return new ReportDetails { Status = ReportStatus.Aborted };
                    }

                    // Registered only while it runs, so an abort terminates just the reporter that
                    // is active.
                    lock (runningReporters)
                    {
                        runningReporters.Add(reporter);
                    }

                    try
                    {
                        reporter.GenerateReport(logProvider, workFolder);
                    }
                    catch (Exception e)
                    {
                        // One reporter failing leaves the others' parts in the segment.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                    }
                    finally
                    {
                        lock (runningReporters)
                        {
                            // Removed in finally, whether the reporter completed, failed or was
                            // terminated.
                            runningReporters.Remove(reporter);
                        }
                    }
                }

                string segment = workFolder + ".zip";
                File.Delete(segment);
                using (ZipArchive archive = ZipFile.Open(segment, ZipArchiveMode.Create))
                {
                    foreach (string file in Directory.GetFiles(workFolder, "*", SearchOption.AllDirectories))
                    {
                        // Entry names are relative to the work folder, so the zip has no
                        // machine-specific path prefix.
                        AddFile(archive, file, file.Substring(workFolder.Length).TrimStart(Path.DirectorySeparatorChar));
                    }
                }

                // Only the zip file remains after this step.
                Directory.Delete(workFolder, true);
                // An abort that arrives during the last reporter still yields Aborted, even though
                // the zip was written.
                return aborted
                    ? new ReportDetails { Status = ReportStatus.Aborted }
                    : new ReportDetails { Status = ReportStatus.Succeeded, Checksum = FileHelper.GenerateChecksum(segment), Directory = segment };
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return new ReportDetails { Status = ReportStatus.Failed };
            }
        }

        private static void AddFile(ZipArchive archive, string file, string entryName)
        {
            // Zip entry names use '/', so Windows separators are replaced.
            ZipArchiveEntry entry = archive.CreateEntry(entryName.Replace(Path.DirectorySeparatorChar, '/'));
            using (Stream target = entry.Open())
            using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                source.CopyTo(target);
            }
        }
    }
}
