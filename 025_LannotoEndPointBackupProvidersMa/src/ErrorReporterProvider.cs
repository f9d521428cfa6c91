/*
 * Builds a diagnostic error report and can upload it in chunks. GenerateReport first makes a
 * working folder and its four subfolders. It then collects scrubbed configuration, registry TLS
 * and .NET details, the Windows Application and System event logs, an msinfo32 snapshot and copied
 * product logs. Finally it zips the folder and, when AutoUpload is set, uploads the zip. The steps
 * share state through the static Directory, FolderName and ZipFilePath fields, so they must run in
 * this order. GenerateReportAsync wraps the whole run on a worker task, and a static flag refuses
 * a second run while one is active.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Providers.Manager.ErrorReporter.Helpers.FormUpload;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using IOPath = System.IO.Path;
using Paths = Lannoto.EndPointBackup.Common.Paths;
using Utilities = Lannoto.EndPointBackup.Common.Utilities;
using Common = Lannoto.EndPointBackup.Common;
using System.Security.Cryptography;
using System.IO;
using ISOUtilities = Lannoto.Base.Utilities;
using Microsoft.Win32;
using Lannoto.EndPointBackup.Providers.Manager.ErrorReporter.Data;
using Lannoto.EndPointBackup.Contracts.Data.ErrorReporter;

namespace Lannoto.EndPointBackup.Providers.Manager.ErrorReporter
{
    /// <summary>
    /// Inherits from base component
    /// Exposes GenerateReportAsync which generates report and (if instructed to upload) sends report to Lannoto
    /// Exposes LaunchToolExternally which opens the Error-Reporter UI
    /// </summary>
    public class ErrorReporterProvider : Common.BaseComponent
    {
        /// <summary>
        /// Lazily created by GetInstance and shared by every caller in the process.
        /// </summary>
        private static ErrorReporterProvider errorReporterInstance = null;
        /// <summary>
        /// Starts true and is set to false by the constructor when Utilities.IsServerCore() returns
        /// true; SaveMSInfo reads it to choose which msinfo32.exe path to start.
        /// </summary>
        private static bool isServerCore = true;
        /// <summary>
        /// Volatile so that a run on one worker thread sees the flag set or cleared by a run on
        /// another.
        /// </summary>
        private static volatile bool isReportInProgress = false;
        private static readonly object errorReporterLock = new object();
        /// <summary>
        /// Reassigned on each SaveMSInfo call and disposed in that method's finally block, so it
        /// only holds a live process during one call.
        /// </summary>
        private static Process processMSInfo;

        #region Ones
        /// <summary>
        /// Root folder for reports. HandleDirectories replaces it with a caller-supplied folder,
        /// and GenerateReportAsync restores the default after each run.
        /// </summary>
        public static string Directory = Common.Paths.GetErrorReporterDir();
        /// <summary>
        /// Name of the per-run report folder under Directory, set by HandleDirectories and used by
        /// ZipAndDeleteOriginalFolder to locate the folder to zip.
        /// </summary>
        public static string FolderName;
        /// <summary>
        /// Set by ZipAndDeleteOriginalFolder after a successful zip, or by UploadErrorReport from
        /// the newest file in Directory when AutoUpload is false.
        /// </summary>
        public static string ZipFilePath;
        #endregion

        /// <summary>
        /// Registers the component under the name "ErrorReporter" and sets the server-core flag
        /// read later by SaveMSInfo.
        /// </summary>
        public ErrorReporterProvider() : base("ErrorReporter")
        {
            if (Utilities.IsServerCore())
            {
                isServerCore = false;
            }
        }

        /// <summary>
        /// Singleton implementation of Error Reporter Provider
        /// </summary>
        public static ErrorReporterProvider GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops two threads that both passed the outer check from creating two
            // instances.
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
        /// Runs GenerateReport on a task so the caller is not blocked; the outcome is the task
        /// result.
        /// </summary>
        public Task<ErrorReportToolOutcome> GenerateReportAsync(ErrorReportDetails errorReportDetails, string directory)
        {
            return new TaskFactory<ErrorReportToolOutcome>().StartNew(() =>
            {
                // A call made while another report is running returns at once with
                // ReportGenerationAlreadyInProgress and leaves the running report untouched.
                if (isReportInProgress)
                {
                    Logger.Warn("Another error report generation is in progress.", this);
                    return ErrorReportToolOutcome.ReportGenerationAlreadyInProgress;
                }
                isReportInProgress = true;
                try
                {
                    return GenerateReport(errorReportDetails, directory);
                }
                finally
                {
                    //reset static values for next load
                    Directory = Paths.GetErrorReporterDir();
                    // Cleared in finally so that an exception or early return still allows the
                    // next report to start.
                    isReportInProgress = false;
                }
            });
        }

        /// <summary>
        /// Generates Error Report 
        /// </summary>
        /// <returns></returns>
        public ErrorReportToolOutcome GenerateReport(ErrorReportDetails errorReportDetails, string directory)
        {
            // A null argument becomes empty details, so AutoUpload is false and FolderName uses
            // the timestamp-only form.
            errorReportDetails = errorReportDetails ?? new ErrorReportDetails();
            // After the directories are created, the collection steps' return values are ignored;
            // each step catches and logs its own errors, so one failing source does not stop the
            // rest of the report.
            try
            {
                //Create directory needed in error reporter directory
                if (!HandleDirectories(directory, errorReportDetails))
                {
                    // Directory creation failure is reported as CouldNotGatherInformation before
                    // any data is collected.
                    return ErrorReportToolOutcome.CouldNotGatherInformation;
                }
                //Store all config data
                HandleConfigs();

                //Retrieve and store registry information
                GetRegistryInformation();

                //Generate and save Windows Event Logs
                GenerateWindowsEventLogs();

                
                //Retrieve and store MSInfo
                SaveMSInfo();

                //Copy existing Lannoto logs
                CopyExistingLogsAndProfileFolders();

                //Finally zip and delete the original folder
                if (!ZipAndDeleteOriginalFolder())
                {
                    // A zip failure maps to CouldNotUploadReport; the unzipped folder is then left
                    // in place, since it is only deleted after a successful zip.
                    return ErrorReportToolOutcome.CouldNotUploadReport;
                }
                
                //If AutoUpload is true, send the report
                //Note: This will try to locate (and send) the last generated report if AutoUpload is false
                if (errorReportDetails.AutoUpload)
                {
                    // ZipFilePath was just set by the zip step, so the upload sends the report
                    // built in this run and its outcome becomes the overall result.
                    return UploadErrorReport(errorReportDetails);
                }

                return ErrorReportToolOutcome.Success;
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the steps' own handlers reach here, and they turn
                // into Failure.
                Logger.Error("GenerateReport error", ex, this);
            }
            //Error occured - return failure
            return ErrorReportToolOutcome.Failure;
        }

        /// <summary>
        /// Sends the zip in parts of up to 2,000,000 bytes to the upload URL, all tagged with one
        /// new guid. It then posts the guid, an MD5 checksum of the whole zip and the contact
        /// details to the done URL. Any chunk failure skips the done call and returns
        /// CouldNotUploadReport.
        /// </summary>
        public ErrorReportToolOutcome UploadErrorReport(ErrorReportDetails errorReportDetails)
        {
            try
            {
                Logger.Info("Starting error report upload", this);

                //Generate a GUID for the upload and specify URLs to upload to
                var guid = Guid.NewGuid();
                // Declared outside the try so the finally block below can close whatever was
                // opened last.
                HttpWebResponse response = null;
                FileStream fileStream = null;
                var uploadUrl = "https://upload.example/upload.aspx";
                var doneUrl = "https://upload.example/JoinParts.asmx/AJP";
                // Non-empty values from the configuration override replace the built-in upload and
                // done URLs; each URL is overridden on its own.
                var configOverride = Common.Utilities.GetConfigurationOverride();
                if (configOverride != null && !string.IsNullOrEmpty(configOverride.ErrorReportUploadURL))
                {
                    uploadUrl = configOverride.ErrorReportUploadURL;
                }
                if (configOverride != null && !string.IsNullOrEmpty(configOverride.ErrorReportDoneUrl))
                {
                    doneUrl = configOverride.ErrorReportDoneUrl;
                }

                

                // When called directly without AutoUpload, the report to send is whichever file in
                // Directory was written most recently.
                if (!errorReportDetails.AutoUpload)
                {
                    ZipFilePath = GetLastZipGenerated(Directory);
                }
                // Also covers a null path from GetLastZipGenerated, since File.Exists returns
                // false for null.
                if (!File.Exists(ZipFilePath))
                {
                    Logger.Warn("No file found to upload", this);
                    return ErrorReportToolOutcome.CouldNotUploadReport;
                }

                var fileSize = Base.IO.FileOp.GetFileSize(ZipFilePath, true);
                long fileSizeUploaded = 0;
                int percentComplete = 0;
                bool chunkUploadSuccess = false;
                try
                {
                    using (fileStream = File.OpenRead(ZipFilePath))
                    {
                        int bytesRead;
                        long fileChunkCount = 0;
                        // A 2,000,000-byte buffer sets the part size; a 5,000,000-byte zip goes up
                        // as three parts of 2,000,000, 2,000,000 and 1,000,000 bytes.
                        var buffer = new byte[2000000];

                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fileChunkCount++;
                            // Copies only the bytes read, so the last, shorter part does not carry
                            // leftover bytes from the previous read.
                            var chunk = buffer.Take(bytesRead).ToArray();

                            // Parts are numbered from 1, giving names such as "<guid>_1.prt" and
                            // "<guid>_2.prt", which keeps their order.
                            var fileName = string.Format("{0}_{1}.prt", guid.ToString(), fileChunkCount);
                            Logger.Info("Uploading chunk " + fileName, this);
                            var formFields = new Dictionary<string, object>
                            {
                                {"AuthToken", "<UPLOAD_AUTH_TOKEN>"},
                                {"guid", guid},
                                {"filename", fileName},
                                {"fileformat", "prt"},
                                {"file", new FormUpload.FileParameter(chunk, fileName, "application/octet-stream")}
                            };

                            // Each part is posted as its own multipart request; an exception here
                            // ends the loop and is caught by the outer handler, leaving
                            // chunkUploadSuccess false.
                            response = FormUpload.MultipartFormDataPost(uploadUrl, "Lannoto", formFields, false);
                            response.GetResponseStream();
                            response.Close();

                            try
                            {
                                // Progress is cumulative bytes over total size: with a
                                // 5,000,000-byte zip it logs 40, 80 and 100.
                                fileSizeUploaded = fileSizeUploaded + bytesRead;
                                percentComplete = Convert.ToInt32(Math.Round((100.0 * fileSizeUploaded) / fileSize));
                                // A very small first part on a large file would round to 0, so it
                                // is shown as 1 to signal that the upload has started.
                                if (percentComplete == 0)
                                {
                                    percentComplete = 1;
                                }
                                Logger.Info($"Percentage uploaded: {percentComplete}", this);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Failed to send progress update whilst uploading chunks", ex, this);
                            }
                        }
                    }

                    Logger.Info("Chunk uploading finished", this);
                    chunkUploadSuccess = true;

                }
                catch (Exception exception)
                {
                    Logger.Error("Error whilst uploading chunks for zip file: " + ZipFilePath, exception, this);
                }
                finally
                {
                    // Runs on success and failure alike, releasing the zip file and the last
                    // response.
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream.Dispose();
                    }
                    
                    if (response != null)
                    {
                        response.Close();
                    }
                }

                // The done request is only made once every part has been posted without an
                // exception.
                if (chunkUploadSuccess)
                {
                    Logger.Info("Calling done url", this);
                    var fileName = Base.IO.Paths.GetFileName(ZipFilePath);
                    // Hashes the whole zip again from disk, so the checksum covers the same bytes
                    // that were sent in parts.
                    var checksum = FileHelper.GenerateChecksum(ZipFilePath);
                    var countryCode = "";
                    var licenseIssue = false;
                    var licenseEdtion = "";
                    var licenceKeys = "";
                    try
                    {
                        // Any failure to map the current culture to a region leaves the country
                        // code as an empty string instead of stopping the upload.
                        countryCode = new RegionInfo(CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to get culture code", ex, this);
                    }

                    // Carries the same guid as the parts, plus the checksum and file name; the
                    // licence fields are always sent empty or false.
                    var formFieldAssemble = new Dictionary<string, object>
                            {
                                { "AuthToken", "<DONE_AUTH_TOKEN>" },
                                {"guid", guid},
                                {"checksum", checksum},
                                {"fullname", errorReportDetails.FullName},
                                {"email", errorReportDetails.Email},
                                {"description", errorReportDetails.Description},
                                {"phone", errorReportDetails.Phone},
                                {"ticket", errorReportDetails.Ticket},
                                {"productVersion", Utilities.GetServiceVersion()},
                                {"countryCode", countryCode},
                                {"platform", "Endpoint Backup"},
                                {"licenseKeys",licenceKeys},
                                {"licenseEdition",licenseEdtion},
                                {"licenseIssue",licenseIssue},
                                {"filename", fileName}
                            };

                    // The response is not checked; Success follows if the call does not throw.
                    FormUpload.MultipartFormDataPost(doneUrl, "Lannoto", formFieldAssemble, true);
                    Logger.Info("Upload complete", this);
                    return ErrorReportToolOutcome.Success;
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Error whilst uploading chunks for zip file: " + ZipFilePath, exception, this);
            }
            // Reached on a chunk failure and on any exception before or during the done call.
            return ErrorReportToolOutcome.CouldNotUploadReport;
        }

        /// <summary>
        /// Simple method to launch the Error Reporter UI externally
        /// </summary>
        /// <returns></returns>
        public bool LaunchToolExternally()
        {
            // Returns true once Process.Start returns without an exception; it does not wait for
            // the tool to exit or check its result.
            var success = false;
            try
            {
                var filePath = IOPath.Combine(Paths.GetInstallationDir(), "Lannoto End Point Backup Error Reporter.exe");
                var proc = new Process
                {
                    StartInfo =
                    {
                        FileName = filePath,
                        WindowStyle = ProcessWindowStyle.Normal,
                    }
                };
                proc.Start();
                success = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in LuanchToolExternally", ex, this);
            }
            return success;
        }

        /// <summary>
        /// Makes sure the report root and the four subfolders exist, and sets FolderName for this
        /// run. Returns true only if all five directories could be created.
        /// </summary>
        private bool HandleDirectories(string directory, ErrorReportDetails errorReportDetails)
        {
            if (!string.IsNullOrEmpty(directory))
            {
                // An empty or null directory keeps the current Directory value, which is the
                // default restored after each async run.
                Directory = directory;
            }
            if (string.IsNullOrEmpty(errorReportDetails.Email))
            {
                // Without an email the name is "LannotoErrorReport_" followed by a
                // yyyy-MM-dd_HH-mm-ss timestamp; with an email it is the email, an underscore and
                // a compact yyyyMMddHHmmss timestamp.
                FolderName = "LannotoErrorReport_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            }
            else
            {
                FolderName = errorReportDetails.Email + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            }

            // The subfolders are only attempted once the root exists; a failure here returns false
            // at once.
            var directoryCreated = Common.Utilities.CreateDirectory(Directory);

            //Create the folder in temp
            if (directoryCreated)
            {
                var createdTempMsInfo = Common.Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryMsInfo());
                var createdTempInstallInfo = Common.Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryInstallInfo());
                var createdTempWindowsEvent = Common.Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryWindowsEvent());
                var createdRegistryInfo = Common.Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryRegistryInfo());

                // All four must succeed; one failure fails the whole check, and GenerateReport
                // then returns CouldNotGatherInformation.
                if (createdTempInstallInfo && createdTempWindowsEvent && createdTempMsInfo && createdRegistryInfo)
                {
                    Logger.Info("Successfully created directories", this);
                    return true;
                }
                else
                {
                    Logger.Warn("Failed to create directories", this);
                }
            }
            else
            {
                Logger.Warn("Could not create/find main directory", this);
            }

            return false;
        }

        /// <summary>
        /// Copies each source folder in the install-info map to its destination, keeping only files
        /// with the extensions allowed for error reports, and records one result per folder.
        /// </summary>
        private bool CopyExistingLogsAndProfileFolders()
        {
            List<bool> logSizeList = new List<bool>();
            try
            {
                var infoDirectories = ErrorReporterConstants.GetInstallInfoSourceDestinationDirectories();
                foreach (var infodir in infoDirectories)
                {
                    logSizeList.Add(Common.Utilities.CopyFolder(infodir.Key, infodir.Value, Common.Constants.ErrorReportIncludedFileExtensions));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error whilst copying existing Logs", ex, this);
            }
            // TrueForAll is true for an empty list, so no listed folders, or an exception before
            // the first copy, still counts as success.
            var logSizeListSuccess = logSizeList.TrueForAll(c => { return c; });
            if (logSizeListSuccess)
            {
                Logger.Info("Copied Logs successfully", this);
                return logSizeListSuccess;
            }
            else
            {
                Logger.Info("Copied Logs with failure(s)", this);
                return logSizeListSuccess;
            }
        }

        /// <summary>
        /// Gets and exports policies, endpoints, config provider info in txt format. Purges keys and deletes them
        /// </summary>
        /// <returns></returns>
        private bool HandleConfigs()
        {
            bool success = false;
            try
            {
                // Config exports go into a Configuration subfolder of the install-info directory.
                var directory = IOPath.Combine(ErrorReporterConstants.GetErrorReportFileDirectoryInstallInfo(), Paths.Directories.Configuration.ToString());
                Common.Utilities.CreateDirectory(directory);

                // The exported data is scrubbed before it is saved: directory lists and policy ids
                // are cleared, machine names are masked and connection strings are left out.
                var configProvider = Providers.Manager.Config.ConfigProvider.GetInstance();

                //Get and save policies
                var policies = configProvider.ListPolicies();
                //Remove included dir list
                foreach (var policy in policies)
                {
                    // Policies are saved without their included-directory lists.
                    policy.IncludedDirectoryList = null;
                }
                if (policies != null)
                {
                    Common.Utilities.SaveTextFile(Common.JsonSettings.LowercaseJsonSerializer.SerializeObject(policies), IOPath.Combine(directory, "Policies.txt"));
                }


                //Get and save Config data
                var generalInfo = configProvider.ListGeneralTableInfo();
                if (generalInfo != null)
                {
                    Common.Utilities.SaveTextFile(Common.JsonSettings.LowercaseJsonSerializer.SerializeObject(generalInfo), IOPath.Combine(directory, "GeneralInfo.txt"));
                }
                

                //Get and save endpoints
                var endpoints = configProvider.ListEndpoints(null, true);
                foreach (var endpoint in endpoints)
                {
                    endpoint.PolicyId = null;
                    // Every second character of the machine name is masked before endpoints are
                    // written out.
                    endpoint.MachineName = Common.Utilities.MaskEveryTwoCharacters(endpoint.MachineName);
                }
                if (endpoints != null)
                {
                    Common.Utilities.SaveTextFile(Common.JsonSettings.LowercaseJsonSerializer.SerializeObject(endpoints), IOPath.Combine(directory, "Endpoints.txt"));
                }

                //Backup locations
                var backupLocations = configProvider.ListBackupLocations(entityId: null, withDeleted: false, includeConnectionStrings: false);
                // Connection strings and deleted locations are excluded by the call's arguments.
                if (backupLocations != null)
                {
                    Common.Utilities.SaveTextFile(Common.JsonSettings.LowercaseJsonSerializer.SerializeObject(backupLocations), IOPath.Combine(directory, "AzureBackupLocations.txt"));
                }

                //Handle Keyvault. Copy then sanitise it.
                //If sanitise check fails, delete file
                string vaultPath = Paths.GetKeyVaultDatabasePath();
                // The key vault database is copied into the report, and only the copy is
                // sanitised; the live vault at vaultPath is left unchanged.
                string newVaultPath = IOPath.Combine(directory, "Vault.altdb");
                Common.Utilities.CopyFile(vaultPath, newVaultPath);
                KeyVault.KeyVaultDbProvider keyVaultDbProvider = new KeyVault.KeyVaultDbProvider(newVaultPath);
                bool sanitised = false;
                try
                {
                    sanitised = keyVaultDbProvider.SanitiseEncryptionKeysForErrorProvider();
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not sanitise vault copy", ex, this);
                }
                // If sanitising fails or throws, the copied vault is deleted so that no
                // unsanitised copy goes into the zip.
                if (!sanitised)
                {
                    keyVaultDbProvider.Dispose();
                    Common.Utilities.DeleteFile(newVaultPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not extract config", ex, this);
            }
            return success;
        }

        /// <summary>
        /// Runs msinfo32 hidden with /nfo so that it writes msinfo.nfo into the MsInfo folder. It
        /// then waits for the process to exit, so the file is complete before the zip step runs.
        /// </summary>
        private bool SaveMSInfo()
        {
            try
            {
                Logger.Info("Starting MSInfo process", this);
                string exeloc = "";
                // The flag chooses between msinfo32 under Program Files\Common Files and the copy
                // in the system directory.
                if (!isServerCore)
                {
                    exeloc = Environment.GetEnvironmentVariable("ProgramFiles") + @"\Common Files\microsoft shared\MSInfo\msinfo32.exe";
                }
                else
                {
                    exeloc = IOPath.Combine(Environment.SystemDirectory, @"msinfo32.exe");
                }

                processMSInfo = new Process();
                processMSInfo.StartInfo.FileName = exeloc;
                processMSInfo.StartInfo.Arguments = "/nfo \"" + IOPath.Combine(ErrorReporterConstants.GetErrorReportFileDirectoryMsInfo(), "msinfo.nfo") + "\"";
                processMSInfo.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processMSInfo.Start();
                // Blocks this report run until msinfo32 finishes; no timeout is applied.
                processMSInfo.WaitForExit();
                Logger.Info("MSInfo generated successfully", this);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error whilst generating MSInfo", ex, this);
                return false;
            }
            finally
            {
                // Runs after both the return and the catch, so the process object is released
                // either way.
                processMSInfo.Dispose();
            }
        }

        /// <summary>
        /// Exports the Application and System event logs, with their message text, into the
        /// WindowsEvent folder as .evtx files.
        /// </summary>
        private bool GenerateWindowsEventLogs()
        {
            try
            {
                Logger.Info("Generating windows event Logs", this);
                var wrkDir = ErrorReporterConstants.GetErrorReportFileDirectoryWindowsEvent();
                using (EventLogSession session = new EventLogSession())
                {
                    // The "*" query selects every event in the log, and false means a query error
                    // throws instead of being tolerated; an error on Application also skips the
                    // System export.
                    session.ExportLogAndMessages("Application", PathType.LogName,
                    "*", IOPath.Combine(wrkDir, "Application.evtx")
                    , false, CultureInfo.CurrentCulture);
                    session.ExportLogAndMessages("System", PathType.LogName,
                    "*", IOPath.Combine(wrkDir, "System.evtx")
                    , false, CultureInfo.CurrentCulture);
                }
                // Removes the LocaleMetaData folder from the export directory, leaving only the
                // .evtx files there.
                Common.Utilities.DeleteFilesAndFolders(IOPath.Combine(wrkDir, "LocaleMetaData"), true);
                Logger.Info("Generating windows event Logs successfully", this);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("GenerateWindowsEventLogs error", ex, this);
            }
            //An error occured if we get here, so return false
            return false;
        }

        /// <summary>
        /// Writes the .NET Framework v4 version and the SCHANNEL TLS Enabled values to
        /// RegistryInfo.dat. The file is only written when there is something to record, but the
        /// method returns true either way.
        /// </summary>
        private bool GetRegistryInformation()
        {
            try
            {
                var wrkDir = ErrorReporterConstants.GetErrorReportFileDirectoryRegistryInfo();

                // RetrieveTlsVersions returns null on failure; iterating a null list then throws,
                // so the method logs the error and returns false.
                var tlsInfoList = RetrieveTlsVersions();
                var netFxVersion = RetrieveNetFxVersion();

                StringBuilder sb = new StringBuilder();
                
                //Add newline breaks to the string
                if (!string.IsNullOrEmpty(netFxVersion))
                {
                    sb.Append(" ---- .NET Framework Version ----");
                    sb.AppendLine();
                    sb.AppendLine(netFxVersion);
                    sb.AppendLine();
                    sb.AppendLine();
                }

                // Each TLS entry gets a dashed header block with its key name, followed by one
                // "User:Version" line per value, such as "Client:1" or "Server:0".
                foreach (var entry in tlsInfoList)
                {
                    if (entry != null)
                    {
                        // Null entries are skipped, but the two blank lines below are still added
                        // for them.
                        sb.Append(" ----------------------------------"); sb.AppendLine();
                        sb.Append(" " + entry.VersionFolder);
                        sb.AppendLine();
                        sb.Append(" ----------------------------------"); sb.AppendLine();

                        foreach (var tlsVersion in entry.TlsVersions)
                        {
                            sb.AppendLine($"{tlsVersion.User}:{tlsVersion.Version}");
                        }
                    }
                    sb.AppendLine();
                    sb.AppendLine();
                }


                var file = IOPath.Combine(wrkDir, "RegistryInfo.dat");
                // When no .NET version is found and no TLS keys exist, no file is created.
                if (!string.IsNullOrWhiteSpace(netFxVersion) || tlsInfoList.Count > 0)
                {
                    File.WriteAllText(file, sb.ToString());
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not get registry information", ex, this);
            }
            return false;
        }

        /// <summary>
        /// Lists the SCHANNEL protocol subkeys whose names contain "TLS". For each one it reads the
        /// Enabled value under its Client and Server subkeys, if present. Returns an empty list
        /// when the Protocols key is missing, and null when an exception occurs.
        /// </summary>
        private List<TlsInfo> RetrieveTlsVersions()
        {
            List<TlsInfo> tlsInfoList = new List<TlsInfo>();

            try
            {
                using (var rootKey =
                    Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols"))
                {
                    if (rootKey != null)
                    {
                        foreach (var subKeyName in rootKey.GetSubKeyNames())
                        {
                            // Non-TLS protocol keys are ignored; a TLS key with no readable
                            // Enabled values is still added, with an empty version list.
                            if (subKeyName.Contains("TLS"))
                            {
                                List<TlsVersion> tlsVersionsList = new List<TlsVersion>();

                                TlsInfo tlsInfo;

                                using (var versionsInnerKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\" + subKeyName))
                                {
                                    if (versionsInnerKey != null)
                                    {
                                        using (var versionsPrmsClientKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\" + subKeyName + @"\Client"))
                                        {
                                            if (versionsPrmsClientKey != null && versionsPrmsClientKey.GetValue("Enabled") != null)
                                            {
                                                // The value is parsed as an int, formatted as hex
                                                // and parsed back as a 64-bit number. Non-negative
                                                // values come back unchanged (255 gives "ff" and
                                                // then 255), while -1 gives "ffffffff" and then
                                                // 4294967295.
                                                var calcedVersion =
                                                    Convert.ToInt64(
                                                        Convert.ToInt32(versionsPrmsClientKey.GetValue("Enabled")
                                                            .ToString()).ToString("x"), 16);


                                                TlsVersion tlsVersion = new TlsVersion()
                                                {
                                                    User = "Client",
                                                    Version = calcedVersion
                                                };

                                                tlsVersionsList.Add(tlsVersion);
                                            }
                                        }

                                        using (var versionsPrmsServerKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\" + subKeyName + @"\Server"))
                                        {
                                            if (versionsPrmsServerKey != null && versionsPrmsServerKey.GetValue("Enabled") != null)
                                            {
                                                var calcedVersion =
                                                    Convert.ToInt64(
                                                        Convert.ToInt32(versionsPrmsServerKey.GetValue("Enabled")
                                                            .ToString()).ToString("x"), 16);

                                                TlsVersion tlsVersion = new TlsVersion()
                                                {
                                                    User = "Server",
                                                    Version = calcedVersion
                                                };

                                                tlsVersionsList.Add(tlsVersion);
                                            }
                                        }
                                    }
                                }

                                // Built even when the inner key could not be opened, so every TLS
                                // subkey name appears in the output.
                                tlsInfo = new TlsInfo()
                                {
                                    VersionFolder = subKeyName,
                                    TlsVersions = tlsVersionsList
                                };

                                tlsInfoList.Add(tlsInfo);
                            }
                        }
                    }

                }

                return tlsInfoList;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not retrieve TLS protocols", ex, this);
                return null;
            }

        }

        /// <summary>
        /// Reads the Version value of the .NET Framework v4 Full setup key. Returns null when the
        /// key or value is missing, when the value is not a string, or when an exception is thrown.
        /// </summary>
        private string RetrieveNetFxVersion()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (key is null)
                    {
                        //No version found
                        return null;
                    }

                    //Returns an object, so need to ensure we don't just cast the first thing we find
                    var installed = key.GetValue("Version");

                    if (installed is null)
                    {
                        //No version found
                        return null;
                    }

                    // The as cast gives null rather than throwing when the registry value is
                    // stored as a non-string type.
                    return installed as string;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not retrieve .Net version", ex, this);
                return null;
            }
        }

        /// <summary>
        /// Zip the report
        /// </summary>
        /// <returns></returns>
        private bool ZipAndDeleteOriginalFolder()
        {
            Logger.Info("Staring to zip error folder", this);
            // The folder zipped is Directory\FolderName, the folder created for this run.
            var fullDirPath = IOPath.Combine(Directory, FolderName);
            var zipSuccess = Common.Utilities.ZipFolder(fullDirPath);
            if (zipSuccess)
            {
                Logger.Info("Zipping completed, deleting older folder", this);
                //Will be the same plus .zip
                ZipFilePath = fullDirPath + ".zip";
                // The unzipped folder is only deleted after ZipFolder reports success, so a failed
                // zip leaves the collected data on disk.
                Common.Utilities.DeleteFilesAndFolders(fullDirPath, true);
            }
            return zipSuccess;
        }

        /// <summary>
        /// Finds the last zip generated
        /// </summary>
        /// <param name="directory"></param>
        private string GetLastZipGenerated(string directory)
        {
            // Returns the full path of the most recently written file in the directory, whatever
            // its extension, or null when the directory does not exist or is empty.
            DirectoryInfo info = new DirectoryInfo(directory);

            if (info == null || !info.Exists)
            {
                return null;
            }

            var files = info.GetFiles();
            DateTime lastDate = DateTime.MinValue;
            FileInfo lastFile = null;

            foreach (var file in files)
            {
                // The comparison is strictly greater, so among files with the same write time the
                // first one listed is kept.
                if (file.LastWriteTime > lastDate)
                {
                    lastDate = file.LastWriteTime;
                    lastFile = file;
                }
            }
            // Null when no file was found; UploadErrorReport then treats it as a missing file.
            return lastFile?.FullName;
        }


    }

    /// <summary>
    /// Simple helper class for form uploads
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// Generates a simple MD5 checksum for a file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GenerateChecksum(string filePath)
        {
            // Streams the file through MD5 in 2,097,152-byte (2 MiB) blocks, so large zips are
            // never fully loaded into memory, and returns the digest formatted by HexStr.
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    int readiChunk;
                    var buffer = new byte[2097152];
                    while ((readiChunk = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        md5.TransformBlock(buffer, 0, readiChunk, null, 0);
                    }
                    // The empty final block completes the hash; md5.Hash can only be read after
                    // this call, and an empty file yields the MD5 of empty input.
                    md5.TransformFinalBlock(new byte[0], 0, 0);
                }

                return ISOUtilities.Hashes.Checksums.HexStr(md5.Hash);
            }
        }
    }



}
