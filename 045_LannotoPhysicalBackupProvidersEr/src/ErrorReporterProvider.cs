/*
 * Gathers diagnostic data into a report folder, zips it, and can upload the zip in chunks followed
 * by a final join request. GenerateReport runs the stages in order: directory setup, copying
 * existing logs, exporting the Application and System event logs, running msinfo32, then zipping,
 * and it can hand off to UploadErrorReport. Static fields carry the state shared between stages,
 * including the output Directory, FolderName, ZipFilePath and a volatile abort flag that
 * AbortErrorReport sets and the stages check at their boundaries. Progress goes out through
 * UpdateProgressEvent, and a 15-second heartbeat timer resends the latest update while a run is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.ErrorReporter;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.ErrorReporter.Helpers;

namespace Lannoto.PhysicalBackup.Providers.ErrorReporter
{
    public class ErrorReporterProvider : BaseComponent
    {
        /// <summary>
        /// Created lazily by GetInstance under errorReporterLock and never reset once set.
        /// </summary>
        private static ErrorReporterProvider errorReporterInstance;
        /// <summary>
        /// Holds the msinfo32 process while SaveMSInfo runs, so AbortErrorReport, called from
        /// another thread, can kill it; the field is not cleared after SaveMSInfo disposes the
        /// process.
        /// </summary>
        private static Process processMSInfo;
        /// <summary>
        /// Static, so subscribers receive progress from every run; raised by OnProgressUpdate,
        /// including heartbeat resends.
        /// </summary>
        public static EventHandler<JobProgress> UpdateProgressEvent;
        /// <summary>
        /// Raised by SendNotification for success, failure and abort messages; unlike progress
        /// updates, notifications are sent whether or not isFromUI is set.
        /// </summary>
        public static EventHandler<NotificationDetailsBrief> NotificationEvent;

        /// <summary>
        /// Set by HandleDirectories for each report: false when the details carry no email. While
        /// it is false, SendProgressUpdate drops every progress update, including those of a later
        /// UploadErrorReport, until the next HandleDirectories call.
        /// </summary>
        private static bool isFromUI = true;
        /// <summary>
        /// Starts true; the constructor clears it when Utilities.IsServerCore() returns true.
        /// SaveMSInfo picks the Program Files msinfo32 path when this is false and the system
        /// directory path when it is true.
        /// </summary>
        private static bool isServerCore = true;
        /// <summary>
        /// Volatile because GenerateReportAsync reads and writes it from thread-pool tasks; it is
        /// set only around the GenerateReport call there.
        /// </summary>
        private static volatile bool isReportInProgress = false;
        /// <summary>
        /// Written under abortLock and read without it at stage boundaries; volatile lets the
        /// report thread see a write made by the thread calling AbortErrorReport.
        /// </summary>
        private static volatile bool abortErrorReport;
        /// <summary>
        /// Last update passed to OnProgressUpdate, kept so the heartbeat timer can resend it.
        /// </summary>
        private JobProgress latestProgressUpdate;
        /// <summary>
        /// Used as both the first delay and the period of the heartbeat timer.
        /// </summary>
        private static TimeSpan heartbeatTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Recreated by StartHeatbeatTimer at the start of each generate or upload run and disposed
        /// in their finally blocks.
        /// </summary>
        protected Timer heartbeatTimer;

        /// <summary>
        /// Guards only the instance creation in GetInstance.
        /// </summary>
        private static readonly object errorReporterLock = new object();
        /// <summary>
        /// Serializes writes to abortErrorReport among GenerateReport, UploadErrorReportAsync,
        /// AbortErrorReport and Abort.
        /// </summary>
        private static readonly object abortLock = new object();
        /// <summary>
        /// Output root; HandleDirectories replaces it with any non-empty directory argument, and
        /// the change persists for later runs and for the GetLastZipGenerated lookup in uploads.
        /// </summary>
        public static string Directory = Paths.GetErrorReporterDir();
        /// <summary>
        /// Report folder name beneath Directory, set per run by HandleDirectories and used by
        /// ZipAndDeleteOriginalFolder.
        /// </summary>
        public static string FolderName;
        /// <summary>
        /// Set by ZipAndDeleteOriginalFolder after a successful zip, or by UploadErrorReport from
        /// the newest file in Directory when AutoUpload is off.
        /// </summary>
        public static string ZipFilePath;

        public ErrorReporterProvider() : base("ErrorReporter")
        {
            // Clears the static abort flag, which may still hold a request made before this
            // instance was built.
            abortErrorReport = false;
            if (Utilities.IsServerCore())
            {
                isServerCore = false;
            }
        }

        /// <summary>
        /// Double-checked locking: the outer null test avoids taking the lock once the instance
        /// exists, and the inner test stops two threads that both passed the outer test from
        /// building two instances.
        /// </summary>
        public static ErrorReporterProvider GetInstance()
        {
            if (errorReporterInstance == null)
            {
                lock (errorReporterLock)
                {
                    if (errorReporterInstance == null)
                    {
                        errorReporterInstance = new ErrorReporterProvider();
                    }
                }
            }
            return errorReporterInstance;
        }

        /// <summary>
        /// Runs GenerateReport on a thread-pool task and refuses a second run while one is in
        /// progress, returning Aborted with a warning instead of queuing it. The flag is cleared
        /// once GenerateReport returns; GenerateReport catches exceptions raised in its stages, so
        /// the clearing line is reached after a failed run too.
        /// </summary>
        public Task<ErrorReportToolOutcome> GenerateReportAsync(ErrorReportDetails errorReportDetails, string directory)
        {
            return new TaskFactory<ErrorReportToolOutcome>().StartNew(() =>
            {
                if (isReportInProgress)
                {
                    Logger.Warn("Another error report generation is in progress.", this, nameof(GenerateReportAsync));
                    return ErrorReportToolOutcome.Aborted;
                }
                isReportInProgress = true;
                ErrorReportToolOutcome outcome = GenerateReport(errorReportDetails, directory);
                isReportInProgress = false;
                return outcome;
            });
        }

        /// <summary>
        /// Runs the stages in order and returns Aborted at whichever boundary finds the abort flag
        /// set, FailedToRun if the folders cannot be created, Failed if all three gathering steps
        /// fail or zipping fails, and Unknown if an exception escapes a stage. With AutoUpload the
        /// outcome of UploadErrorReport is returned as is; otherwise the result is Successful, with
        /// a success update carrying Directory.
        /// </summary>
        public ErrorReportToolOutcome GenerateReport(ErrorReportDetails errorReportDetails, string directory)
        {
            // Null details are replaced by a default instance so the Email and AutoUpload reads
            // below do not throw.
            errorReportDetails = errorReportDetails ?? new ErrorReportDetails();
            // Clears an abort left over from an earlier request so the new run is not cancelled at
            // its first check.
            lock (abortLock)
            {
                abortErrorReport = false;
            }
            try
            {
                // Started before any stage so the heartbeat covers long steps such as msinfo32,
                // which sends no progress of its own while it runs.
                StartHeatbeatTimer();
                // HandleDirectories also chooses FolderName and isFromUI, so it has to run before
                // any progress update that is meant to reach the UI.
                if (!HandleDirectories(directory, errorReportDetails))
                {
                    SendProgressUpdate(-1, "failed-to-create-temp", JobStatus.Error, JobOperationTypes.GenerateErrorReport);
                    SendNotification("Error report tool failed.", NotificationSeverity.Error);
                    return ErrorReportToolOutcome.FailedToRun;
                }
                if (abortErrorReport)
                {
                    return Abort("Aborting error report before CopyExistingLogs", JobOperationTypes.GenerateErrorReport);
                }
                SendProgressUpdate(-1, "gathering-info", JobStatus.InProgress, JobOperationTypes.GenerateErrorReport);
                // The result is kept rather than acted on: a failed copy alone does not stop the
                // report.
                bool isLogFilesCopied = CopyExistingLogs();

                if (abortErrorReport)
                {
                    return Abort("Aborting error report before GenerateWindowsEventLogs", JobOperationTypes.GenerateErrorReport);
                }
                SendProgressUpdate(-1, "gathering-windows-events", JobStatus.InProgress, JobOperationTypes.GenerateErrorReport);
                bool areWindowsEventsInfoGenerated = GenerateWindowsEventLogs();

                if (abortErrorReport)
                {
                    return Abort("Aborting error report before SaveMSInfo", JobOperationTypes.GenerateErrorReport);
                }
                SendProgressUpdate(-1, "gathering-machine-summary", JobStatus.InProgress, JobOperationTypes.GenerateErrorReport);
                // Blocks until msinfo32 exits; AbortErrorReport kills the process to cut this wait
                // short, and the check that follows then returns Aborted.
                bool isMsinfoGenerated = SaveMSInfo();

                if (abortErrorReport)
                {
                    return Abort("Aborting error report during MSInfo", JobOperationTypes.GenerateErrorReport);
                }
                if (isMsinfoGenerated)
                {
                    Logger.Info("MSInfo generated successfully", this, nameof(GenerateReport));
                }

                // The report fails only when every gathering step failed; for example, copied logs
                // with a failed event export and a failed msinfo32 still go on to be zipped.
                if (!isLogFilesCopied && !areWindowsEventsInfoGenerated && !isMsinfoGenerated)
                {
                    SendProgressUpdate(-1, "generate-report-failed", JobStatus.Error, JobOperationTypes.GenerateErrorReport);
                    return ErrorReportToolOutcome.Failed;
                }
                if (abortErrorReport)
                {
                    return Abort("Aborting error report before ZipAndDeleteOriginalFolder", JobOperationTypes.GenerateErrorReport);
                }
                SendProgressUpdate(-1, "zipping-folder", JobStatus.InProgress, JobOperationTypes.GenerateErrorReport);
                // Zipping replaces the folder with a .zip and sets ZipFilePath, which the
                // auto-upload below relies on.
                if (!ZipAndDeleteOriginalFolder())
                {
                    SendProgressUpdate(-1, "unable-to-zip-folder", JobStatus.Error, JobOperationTypes.GenerateErrorReport);
                    return ErrorReportToolOutcome.Failed;
                }
                // AutoUpload skips the newest-file search in UploadErrorReport, so the zip just
                // produced is the one uploaded; UploadErrorReport restarts the heartbeat timer and
                // disposes it itself.
                if (errorReportDetails.AutoUpload)
                {
                    SendProgressUpdate(-1, "starting-upload", JobStatus.InProgress, JobOperationTypes.GenerateErrorReport);
                    return UploadErrorReport(errorReportDetails);
                }

                // Directory travels in the update's Message, so the log line reads
                // "error-report-generated-successfully - " followed by the path.
                SendProgressUpdate(-1, "error-report-generated-successfully", JobStatus.Success, JobOperationTypes.GenerateErrorReport, ErrorReporterProvider.Directory);
                SendNotification("Error report tool ran successfully.", NotificationSeverity.Information);
                return ErrorReportToolOutcome.Successful;
            }
            catch (Exception e)
            {
                // Any exception from a stage lands here; the method then falls through to return
                // Unknown after the finally block disposes the heartbeat timer.
                SendProgressUpdate(-1, "generate-report-failed", JobStatus.Error, JobOperationTypes.GenerateErrorReport);
                SendNotification("Error report tool failed.", NotificationSeverity.Error);
                Logger.Error("GenerateReport error", e, this, nameof(GenerateReport));
            }
            finally
            {
                // Stops the heartbeats once the run is over; after an auto-upload this is the
                // timer UploadErrorReport created and has already disposed.
                heartbeatTimer.Dispose();
            }
            return ErrorReportToolOutcome.Unknown;
        }

        /// <summary>
        /// Clears any pending abort and runs UploadErrorReport on a thread-pool task; unlike
        /// GenerateReportAsync, it does not consult isReportInProgress.
        /// </summary>
        public Task<ErrorReportToolOutcome> UploadErrorReportAsync(ErrorReportDetails errorReportDetails)
        {
            return new TaskFactory<ErrorReportToolOutcome>().StartNew(() =>
            {
                lock (abortLock)
                {
                    abortErrorReport = false;
                }
                return this.UploadErrorReport(errorReportDetails);
            });
        }

        /// <summary>
        /// Uploads ZipFilePath in 2,000,000-byte parts under one new GUID, then sends a join
        /// request carrying that GUID, a checksum of the whole zip, the contact details and licence
        /// data. It returns Successful after the join call, Aborted when the flag is seen, and
        /// Failed when no file exists, a chunk post throws or anything else throws.
        /// </summary>
        public ErrorReportToolOutcome UploadErrorReport(ErrorReportDetails errorReportDetails)
        {
            try
            {
                StartHeatbeatTimer();
                Logger.Info("Starting error report upload", this, nameof(UploadErrorReport));
                // The same GUID goes into every part name and into the join request.
                Guid guid = Guid.NewGuid();
                HttpWebResponse chunkUploadResponse = null;
                FileStream zipFileStream = null;

                // When AutoUpload is false the zip does not come from this call, so the newest
                // file in Directory is used; GetLastZipGenerated returns null for a missing or
                // empty directory, and File.Exists(null) is false, which leads to the
                // unable-to-find-zip-file branch.
                if (!errorReportDetails.AutoUpload) //need to find the last generated zip
                {
                    ZipFilePath = GetLastZipGenerated(Directory);
                }

                if (File.Exists(ZipFilePath))
                {
                    long zipFileSize = Lannoto.Base.IO.FileOp.GetFileSize(ZipFilePath);
                    long zipChuckStreamLength = 0;
                    int uploadProgress = 0;
                    bool uploadSuccessful = false;
                    try
                    {
                        using (zipFileStream = File.OpenRead(ZipFilePath))
                        {
                            int bytesRead;
                            long partNumber = 0;
                            // Part size; for example, a 5,000,000-byte zip goes up as parts 1 and
                            // 2 of 2,000,000 bytes and part 3 of 1,000,000 bytes, named
                            // "<guid>_1.prt" to "<guid>_3.prt".
                            byte[] zipBuffer = new byte[2000000];

                            SendProgressUpdate(0, "upload-in-progress", JobStatus.InProgress, JobOperationTypes.UploadErrorReport);
                            // The abort flag is also a loop condition, so an abort raised after
                            // the in-loop check still stops further posts; the check below the
                            // finally block then returns Aborted.
                            while ((bytesRead = zipFileStream.Read(zipBuffer, 0, zipBuffer.Length)) > 0 && !abortErrorReport)
                            {
                                partNumber++;
                                // Copies only the bytes read, since the final read usually fills
                                // just part of the buffer and the rest still holds the previous
                                // chunk's data.
                                byte[] chunkStream = zipBuffer.Take(bytesRead).ToArray();
                                string fileName = $"{guid}_{partNumber}.prt";
                                Logger.Info("Uploading chunk " + fileName, this, nameof(UploadErrorReport));
                                Dictionary<string, object> postParameters = new Dictionary<string, object>
                                {
                                    {"AuthToken", "<UPLOAD_AUTH_TOKEN>"},
                                    {"guid", guid},
                                    {"filename", fileName},
                                    {"fileformat", "prt"},
                                    {"file", new FormUpload.FileParameter(chunkStream, fileName, "application/octet-stream")}
                                };

                                chunkUploadResponse = FormUpload.MultipartFormDataPost("https://upload.errorreports.example/upload.aspx", "Lannoto", postParameters);
                                // Each response is closed straight away so every iteration
                                // releases its connection; the finally block closes the last one
                                // again.
                                chunkUploadResponse.GetResponseStream();
                                chunkUploadResponse.Close();
                                try
                                {
                                    zipChuckStreamLength += bytesRead;
                                    // Percentage of bytes sent so far; with the 5,000,000-byte
                                    // example the updates read 40, 80 and 100.
                                    uploadProgress = Convert.ToInt32(Math.Round(100 * ((double)zipChuckStreamLength / zipFileSize)));
                                    // Keeps a started upload above zero: a first 2,000,000-byte
                                    // part of a 500,000,000-byte zip is 0.4%, which rounds to 0
                                    // and is raised to 1.
                                    if (uploadProgress == 0)
                                    {
                                        uploadProgress = 1;
                                    }
                                    if (abortErrorReport)
                                    {
                                        // Returning inside the using block still closes the file
                                        // stream and runs the finally block below.
                                        return Abort($"Aborted during chunk upload, progress {uploadProgress}", JobOperationTypes.UploadErrorReport);
                                    }
                                    SendProgressUpdate(uploadProgress, "upload-in-progress", JobStatus.InProgress, JobOperationTypes.UploadErrorReport);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Failed to send progress update whilst uploading chunks", e, this, nameof(UploadErrorReport));
                                    // swallow exception to continue uploading
                                }
                            }
                        }
                        Logger.Info("Chunk uploading finished", this, nameof(UploadErrorReport));
                        // Also reached when the loop ended because of an abort; the abort check
                        // after the finally block catches that case before the join call.
                        uploadSuccessful = true;
                    }
                    catch (Exception e)
                    {
                        // A failed read or post ends the chunk loop here; uploadSuccessful stays
                        // false, so the join call is skipped and the method returns Failed at its
                        // end.
                        Logger.Error("Error whilst uploading chunks for zip file: " + ZipFilePath, e, this, nameof(UploadErrorReport));
                        SendProgressUpdate(uploadProgress, "failed-to-upload", JobStatus.Error, JobOperationTypes.UploadErrorReport);
                        SendNotification("Error report tool failed.", NotificationSeverity.Error);
                    }
                    finally
                    {
                        if (zipFileStream != null)
                        {
                            zipFileStream.Close();
                            zipFileStream.Dispose();
                        }
                        if (chunkUploadResponse != null)
                        {
                            chunkUploadResponse.Close();
                        }
                    }
                    if (abortErrorReport)
                    {
                       return Abort("Aborted before calling done url", JobOperationTypes.UploadErrorReport);
                    }
                    // When uploadSuccessful is false, the failure update has already been sent in
                    // the catch above, and control falls past the else to the final Failed.
                    if (uploadSuccessful) //call done url
                    {
                        Logger.Info("Calling done url", this, nameof(UploadErrorReport));

                        string zipFileName = Lannoto.Base.IO.Paths.GetFileName(ZipFilePath);

                        // The checksum covers the whole zip, not the separate parts.
                        string checksum = FileHelper.GenerateChecksum(ZipFilePath);

                        // These defaults are sent if the licence or culture lookup throws; a throw
                        // partway keeps the values already assigned, so edition and key are still
                        // sent with an empty countryCode if only the region lookup fails.
                        string countryCode = "";
                        bool isEnterpriseLicence = false;
                        string licenseEdition = "";
                        string licenseKeys = "";
                        try
                        {
                            LicenseInformation currentLicence = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
                            // Enterprise and Mssp editions set licenseIssue to true in the join
                            // request; every other edition leaves it false.
                            if ((currentLicence.Edition == KeyEditions.Enterprise) || (currentLicence.Edition == KeyEditions.Mssp))
                            {
                                isEnterpriseLicence = true;
                            }
                            licenseEdition = ErrorReporterMapper.KeyEditionToErrorReportString(currentLicence.Edition);
                            licenseKeys = currentLicence.LicenseKey;
                            // RegionInfo throws for a neutral-culture LCID, and that exception
                            // lands in the catch below.
                            countryCode = new RegionInfo(CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName;
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Failed to get culture code", e, this, nameof(UploadErrorReport));
                        }

                        Dictionary<string, object> joinRequestParameters = new Dictionary<string, object>
                        {
                            {"AuthToken", "<JOIN_PARTS_AUTH_TOKEN>"},
                            {"guid", guid},
                            {"checksum", checksum},
                            {"fullname", errorReportDetails.FullName},
                            {"email", errorReportDetails.Email},
                            {"description", errorReportDetails.Description},
                            {"phone", errorReportDetails.Phone},
                            {"ticket", errorReportDetails.Ticket},
                            {"productVersion", Utilities.GetServiceVersion()},
                            {"countryCode", countryCode},
                            {"platform", "Physical Server Backup"},
                            {"licenseKeys", licenseKeys},
                            {"licenseEdition", licenseEdition},
                            {"licenseIssue", isEnterpriseLicence},
                            {"filename", zipFileName}
                        };

                        // The join post is the only call that passes isFinalCall: true; it counts
                        // as success unless it throws, in which case the outer catch reports
                        // upload-failed.
                        FormUpload.MultipartFormDataPost("https://upload.errorreports.example/JoinParts.asmx/AJP", "Lannoto",
                            joinRequestParameters, isFinalCall: true);
                        SendProgressUpdate(100, "upload-complete", JobStatus.Success, JobOperationTypes.UploadErrorReport);
                        Logger.Info("Uploading complete", this, nameof(UploadErrorReport));
                        SendNotification("Error report tool ran successfully.", NotificationSeverity.Information);
                        return ErrorReportToolOutcome.Successful;
                    }
                }
                else
                {
                    SendProgressUpdate(-1, "unable-to-find-zip-file", JobStatus.Error, JobOperationTypes.UploadErrorReport);
                    Logger.Warn("No file found to upload", this, nameof(UploadErrorReport));
                    SendNotification("Error report tool failed.", NotificationSeverity.Error);
                    return ErrorReportToolOutcome.Failed;
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the chunk loop, such as in the checksum or the join
                // post; the method then returns Failed after the finally block stops the
                // heartbeat.
                Logger.Error("Error whilst uploading chunks for zip file: " + ZipFilePath, e, this, nameof(UploadErrorReport));
                SendProgressUpdate(-1, "upload-failed", JobStatus.Error, JobOperationTypes.UploadErrorReport);
                SendNotification("Error report tool failed.", NotificationSeverity.Error);
            }
            finally
            {
                heartbeatTimer.Dispose();
            }
            return ErrorReportToolOutcome.Failed;
        }

        /// <summary>
        /// Requests an abort; the running stage stops only at its next flag check, except msinfo32,
        /// which is killed at once so that SaveMSInfo's wait ends.
        /// </summary>
        public void AbortErrorReport()
        {
            Logger.Info("Abort error report called", this, nameof(AbortErrorReport));
            lock (abortLock)
            {
                abortErrorReport = true;
            }
            try
            {
                // processMSInfo keeps its last value after SaveMSInfo ends, so Kill can be called
                // on a process that has already exited; any exception from Kill is logged and the
                // abort flag stays set.
                if (processMSInfo != null)
                {
                    processMSInfo.Kill();
                    Logger.Info("Killing MSInfo process", this, nameof(AbortErrorReport));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Killing MSInfo process error", e, this, nameof(AbortErrorReport));
            }
        }

        /// <summary>
        /// Starts the separate error reporter executable from the installation directory and
        /// returns true once Start returns without throwing; it neither waits for the tool nor
        /// checks its exit code.
        /// </summary>
        public bool LaunchToolExternally()
        {
            bool toolExecutionSuccessful = false;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Paths.GetInstallationDir(), "Lannoto Physical Server Backup Error Reporter.exe"),
                    WindowStyle = ProcessWindowStyle.Normal
                };
                Process process = new Process { StartInfo = startInfo };
                process.Start();
                toolExecutionSuccessful = true;
            }
            catch (Exception e)
            {
                Logger.Error("Error in LuanchToolExternally", e, this, nameof(LaunchToolExternally));
            }
            return toolExecutionSuccessful;
        }
        
        //Private Methods

        private bool HandleDirectories(string directory, ErrorReportDetails errorReportDetails)
        {
            // A null or empty argument keeps the current Directory, which may be a value set by an
            // earlier run rather than the default.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory = directory;
            }
            // The email decides both the folder name and isFromUI: no email gives a fixed-prefix
            // name with a yyyy-MM-dd_HH-mm-ss timestamp and silent progress, while an email gives
            // "<email>_yyyyMMddHHmmss" and sends progress updates.
            if (string.IsNullOrEmpty(errorReportDetails.Email))
            {
                isFromUI = false;
                FolderName = "LannotoErrorReport_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            }
            else
            {
                isFromUI = true;
                FolderName = errorReportDetails.Email + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            }

            // Error Reporter
            if (Utilities.CreateDirectory(Directory))
            {
                // Creation is attempted for all three stage folders even if an earlier one fails,
                // because the results are combined only afterwards. The zip step covers only
                // Directory\FolderName, so their contents reach the zip only if these paths lie
                // beneath that folder.
                bool logFileDestinationCreated = Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryInstallInfo());
                bool windowsEventDestinationCreated = Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryWindowsEvent());
                bool systemInfoDestinationCreatedCreated = Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryMsInfo());
                if (logFileDestinationCreated && windowsEventDestinationCreated && systemInfoDestinationCreatedCreated)
                {
                    Logger.Info("Successfully created directories", this, nameof(HandleDirectories));
                    return true;
                }
                else
                {
                    Logger.Warn("Failed to create directories", this, nameof(HandleDirectories));
                }
            }
            else
            {
                Logger.Warn("Could not create/find main directory", this, nameof(HandleDirectories));
            }
            return false;
        }

        private bool CopyExistingLogs()
        {
            // One entry per source and destination pair copied.
            List<bool> copyStatuses = new List<bool>();
            try
            {
                foreach (KeyValuePair<string, string> dirPair in ErrorReporterConstants.GetInstallInfoSourceDestinationDirectories())
                {
                    copyStatuses.Add(Utilities.CopyFolder(dirPair.Key, dirPair.Value));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error whilst copying existing Logs", e, this, nameof(CopyExistingLogs));
            }
            // TrueForAll on an empty list is true, so no pairs at all, or an exception on the very
            // first pair, still counts as success; an exception later judges only the pairs copied
            // so far.
            bool result = copyStatuses.TrueForAll(c => c);
            if (result)
            {
                Logger.Info("Copied Logs successfully", this, nameof(CopyExistingLogs));
                return result;
            }
            Logger.Info("Copied Logs with failure(s)", this, nameof(CopyExistingLogs));
            return result;
        }

        private bool SaveMSInfo()
        {
            try
            {
                Logger.Info("Starting MSInfo process", this, nameof(SaveMSInfo));
                
                string pathMSInfo = "";
                if (!isServerCore)
                {
                    pathMSInfo = Environment.GetEnvironmentVariable("ProgramFiles") + "\\Common Files\\microsoft shared\\MSInfo\\msinfo32.exe";
                }
                else
                {
                    pathMSInfo = Path.Combine(Environment.SystemDirectory, "msinfo32.exe");
                }
                // Assigned to the static field before Start so AbortErrorReport can reach the
                // process while WaitForExit blocks.
                processMSInfo = new Process();
                processMSInfo.StartInfo.FileName = pathMSInfo;
                // /nfo makes msinfo32 save its system summary to the given file, here msinfo.nfo
                // in the msinfo stage folder; the path is quoted in case it contains spaces.
                processMSInfo.StartInfo.Arguments = "/nfo \"" + Path.Combine(ErrorReporterConstants.GetErrorReportFileDirectoryMsInfo(), "msinfo.nfo") + "\"";
                processMSInfo.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processMSInfo.Start();
                // Blocks with no timeout; only the process ending, or AbortErrorReport killing it,
                // releases the wait. True is returned even after a kill, and GenerateReport's
                // abort check then decides the outcome.
                processMSInfo.WaitForExit();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Error whilst generating MSInfo", e, this, nameof(SaveMSInfo));
                return false;
            }
            finally
            {
                // Runs on both success and failure; the static field still refers to the disposed
                // object afterwards.
                processMSInfo.Dispose();
            }
        }

        private bool GenerateWindowsEventLogs()
        {
            try
            {
                Logger.Info("Generating windows event Logs", this, nameof(GenerateWindowsEventLogs));
                string toPath = ErrorReporterConstants.GetErrorReportFileDirectoryWindowsEvent();
                EventLogSession session = new EventLogSession();
                // The "*" query selects every event; exporting with messages also writes a
                // LocaleMetaData folder beside the .evtx files, which is deleted below.
                session.ExportLogAndMessages("Application", PathType.LogName, "*", Path.Combine(toPath, "Application.evtx"));
                session.ExportLogAndMessages("System", PathType.LogName, "*", Path.Combine(toPath, "System.evtx"));
                Utilities.DeleteFilesAndFolders(Path.Combine(toPath, "LocaleMetaData"));
                Logger.Info("Generating windows event Logs successfully", this, nameof(GenerateWindowsEventLogs));
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("GenerateWindowsEventLogs error", e, this, nameof(GenerateWindowsEventLogs));
            }
            return false;
        }

        private bool ZipAndDeleteOriginalFolder()
        {
            Logger.Info("Staring to zip error folder", this, nameof(ZipAndDeleteOriginalFolder));
            string pathFolderToZip = Path.Combine(Directory, FolderName);
            bool zippingSuccessful = Utilities.ZipFolder(pathFolderToZip);
            if (zippingSuccessful)
            {
                Logger.Info("Zipping completed, deleting older folder", this, nameof(ZipAndDeleteOriginalFolder));
                // The zip path is taken as the folder path plus ".zip", so
                // "D:\Reports\<email>_yyyyMMddHHmmss" becomes
                // "D:\Reports\<email>_yyyyMMddHHmmss.zip". The folder is deleted only after a
                // successful zip, so a failed zip leaves the gathered files in place.
                ZipFilePath = pathFolderToZip + ".zip";
                Utilities.DeleteFilesAndFolders(pathFolderToZip);
            }
            return zippingSuccessful;
        }

        /// <summary>
        /// Shared exit for every abort point in both generate and upload: it reports the Aborted
        /// status and notification, then clears the flag so the next run starts unaborted, and
        /// returns Aborted for the caller to pass straight up.
        /// </summary>
        private ErrorReportToolOutcome Abort(string stageToLogger, JobOperationTypes jobType)
        {
            Logger.Info(stageToLogger, this, nameof(Abort));
            SendProgressUpdate(-1, "generateupload-aborted", JobStatus.Aborted, jobType);
            SendNotification("Error report tool aborted.", NotificationSeverity.Error);
            
            lock (abortLock)
            {
                abortErrorReport = false;
            }
            return ErrorReportToolOutcome.Aborted;
        }

        /// <summary>
        /// Returns the full path of the most recently written file in the directory, whatever its
        /// extension, or null when the directory is missing or holds no files. On a tie the first
        /// file listed is kept, since only a strictly newer time replaces the pick.
        /// </summary>
        private string GetLastZipGenerated(string directory)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(directory);
            if ((dirInfo == null) || (!dirInfo.Exists))
            {
                return null;
            }
            FileInfo[] files = dirInfo.GetFiles();

            // Starting at MinValue means any real file time is newer, so the first file listed
            // always becomes the initial pick.
            DateTime lastWriteTime = DateTime.MinValue;
            FileInfo zipFile = null;
            foreach (FileInfo fileinfo in files)
            {
                if (fileinfo.LastWriteTime > lastWriteTime)
                {
                    lastWriteTime = fileinfo.LastWriteTime;
                    zipFile = fileinfo;
                }
            }
            return zipFile?.FullName;
        }

        //Notification

        private void SendProgressUpdate(int percentage, string jobCode, JobStatus jobStatus, JobOperationTypes jobtype, string message = null)
        {
            // When isFromUI is false the update is dropped entirely, so the event, the log line
            // and latestProgressUpdate are all left unchanged; notifications are not gated this
            // way.
            if (isFromUI)
            {
                JobProgress jobProgress = CreateJobProgress(percentage, jobCode, message, jobStatus, jobtype);
                OnProgressUpdate(jobProgress);
            }            
        }

        private JobProgress CreateJobProgress(int percentage, string jobCode, string message, JobStatus jobStatus, JobOperationTypes jobtype)
        {
            JobProgress jobProgress = new JobProgress
            {
                Id = "",
                JobStatus = jobStatus,
                JobOperationType = jobtype
            };
            // Every update allows an abort, final success and error states included.
            jobProgress.AllowAbort = true;
            jobProgress.Progress.JobCode = jobCode;
            jobProgress.Progress.Message = message;
            jobProgress.Progress.Percentage = percentage;
            // -1 is the "no percentage" value used for stage messages and switches on the marquee,
            // while a real value such as 40 leaves ShowMarquee untouched.
            if (percentage == -1)
            {
                jobProgress.Progress.ShowMarquee = true;
            }

            return jobProgress;
        }

        private void OnProgressUpdate(JobProgress jobProgress)
        {
            // Stored so the heartbeat timer can resend this update later.
            latestProgressUpdate = jobProgress;
            LoggerProgressUpdate(jobProgress);
            UpdateProgressEvent?.Invoke(this, jobProgress);
        }

        private void LoggerProgressUpdate(JobProgress jobProgress)
        {
            // For example, code "upload-in-progress" with no message at 40 gives
            // "upload-in-progress: 40%", while "zipping-folder" at -1 gives just "zipping-folder".
            var progress = jobProgress.Progress;
            string progressMessage = progress.JobCode;
            if (!string.IsNullOrEmpty(progress.Message))
            {
                progressMessage += " - " + progress.Message;
            }
            if (progress.Percentage >= 0)
            {
                progressMessage += ": " + progress.Percentage.ToString() + "%";
            }
            Logger.Info(progressMessage, this, nameof(LoggerProgressUpdate));
        }

        /// <summary>
        /// Notifications bypass isFromUI, and each one is dismissable.
        /// </summary>
        private void SendNotification(string message, NotificationSeverity severity)
        {
            NotificationDetailsBrief notification = new NotificationDetailsBrief
            {
                AllowDismiss = true,
                NotificationText = message,
                Severity = severity
            };
            NotificationEvent?.Invoke(this, notification);
        }

        //Heartbeat timer:

        private void StartHeatbeatTimer()
        {
            // Disposing the previous timer first keeps a single heartbeat running when an upload
            // starts inside a generate run.
            this.heartbeatTimer?.Dispose();
            // First tick after 15 seconds, then one every 15 seconds, each on a thread-pool
            // thread.
            this.heartbeatTimer = new Timer(SendHeartbeat, null, heartbeatTimeout, heartbeatTimeout);
        }

        private void SendHeartbeat(Object stateInfo)
        {
            this.SendHeartbeatProgress();
        }

        /// <summary>
        /// Pushes the next tick a full interval into the future and does nothing if no timer
        /// exists.
        /// </summary>
        private void ResetHeartbeatTimer()
        {
            this.heartbeatTimer?.Change(heartbeatTimeout, heartbeatTimeout);
        }
        private void SendHeartbeatProgress()
        {
            Logger.Info("Sending error report heartbeat progress", this, nameof(SendHeartbeatProgress));
            // Nothing is sent until some progress update has been recorded; after that, each tick
            // resends the last one with its original values.
            if (this.latestProgressUpdate != null)
            {
                this.OnProgressUpdate(this.latestProgressUpdate);
            }
        }
    }
}
