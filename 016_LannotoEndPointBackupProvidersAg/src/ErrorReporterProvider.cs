/*
 * Gathers diagnostics into a dated folder under a root directory, zips the folder, and can upload
 * the zip in parts to a remote endpoint. GenerateReportAsync runs one report at a time on the
 * thread pool, guarded by a static flag. GenerateReport then runs fixed steps: HandleDirectories
 * sets the static Directory and FolderName and creates the sub-folders that ErrorReporterConstants
 * names. The collectors write sanitized config, registry, event log, msinfo32 and copied log data
 * into those folders. ZipAndDeleteOriginalFolder sets the static ZipFilePath, which
 * UploadErrorReport reads. Logger is a fresh trace source for each report and is disposed when
 * GenerateReport ends.
 */
using Lannoto.EndPointBackup.Common;
using JsonSettings = Lannoto.EndPointBackup.Common.JsonSettings;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.ErrorReporter;
using Lannoto.EndPointBackup.Providers.Agent.Config;
using Lannoto.EndPointBackup.Providers.Agent.ErrorReporter.Data;
using Lannoto.EndPointBackup.Providers.Agent.ErrorReporter.Helpers;
using Lannoto.Base.Utilities.Hashes;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Lannoto.EndPointBackup.Contracts.Data.Overrides;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.EndPointBackup.Providers.Agent.ErrorReporter
{
    using Constants = Lannoto.EndPointBackup.Common.Constants;

    /// <summary>
    /// Process-wide error report builder; its paths live in static fields, so every instance sees
    /// and changes the same Directory, FolderName and ZipFilePath.
    /// </summary>
    public class ErrorReporterProvider : BaseComponent
    {
        #region Private Fields
        /// <summary>
        /// Created lazily by GetInstance under errorReporterLock.
        /// </summary>
        private static ErrorReporterProvider errorReporterInstance;
        /// <summary>
        /// Starts true; the constructor sets it to false when Utilities.IsServerCore() returns
        /// true. SaveMSInfo uses the Program Files msinfo32 path when this is false and the system
        /// directory path when it is true.
        /// </summary>
        private static bool isServerCore = true;
        /// <summary>
        /// Volatile because the report tasks run on thread-pool threads and must see the latest
        /// value written by another task.
        /// </summary>
        private static volatile bool isReportInProgress = false;
        /// <summary>
        /// Holds the msinfo32 process only while SaveMSInfo runs; SaveMSInfo disposes it in its
        /// finally block.
        /// </summary>
        private static Process processMSInfo;
        private static readonly object errorReporterLock = new object();
        /// <summary>
        /// Default output root. HandleDirectories replaces it with a caller-supplied directory,
        /// GenerateReportAsync restores the default afterwards, and UploadErrorReport searches it
        /// for the newest file.
        /// </summary>
        public static string Directory = Paths.GetErrorReporterDir();
        /// <summary>
        /// Per-report folder name set by HandleDirectories; ZipAndDeleteOriginalFolder combines it
        /// with Directory to find the folder to zip.
        /// </summary>
        public static string FolderName;
        /// <summary>
        /// Set only after a successful zip; the auto-upload path of UploadErrorReport reads it
        /// directly.
        /// </summary>
        public static string ZipFilePath;
        #endregion

        #region Constructors
        public ErrorReporterProvider() : base("ErrorReporter")
        {
            if (Utilities.IsServerCore())
                isServerCore = false;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// GetInstance of Error Reporter singleton to work off
        /// </summary>
        public static ErrorReporterProvider GetInstance()
        {
            // The first check skips the lock once the instance exists; the second, inside the
            // lock, stops two threads that both saw null from each building an instance.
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
        /// Generates a report and returns the outcome
        /// </summary>
        /// <param name="directory">Directory of output file</param>
        /// <returns>Outcome of the report generation</returns>
        public Task<ErrorReportToolOutcome> GenerateReportAsync(ErrorReportDetails errorReportDetails, string directory)
        {
            // The whole report, including any upload, runs inside this task, so the caller awaits
            // the outcome instead of blocking.
            return Task.Factory.StartNew(() =>
            {
                // A second request that arrives during a running report returns
                // AnotherInstanceRunning and leaves the shared static paths alone.
                if (isReportInProgress)
                {
                    Logger.Warn("Another error report generation is in progress.", this);
                    return ErrorReportToolOutcome.AnotherInstanceRunning;
                }

                isReportInProgress = true;
                try
                {
                    return GenerateReport(errorReportDetails, directory);
                }
                finally
                {
                    // Restores the root even after an exception, so a caller-supplied directory
                    // does not carry over into later reports or into a later UploadErrorReport
                    // search.
                    Directory = Paths.GetErrorReporterDir();
                    isReportInProgress = false;
                }
            });
        }

        /// <summary>
        /// Runs the report synchronously and maps each failure to an outcome. It does not check or
        /// set isReportInProgress; only GenerateReportAsync does.
        /// </summary>
        public ErrorReportToolOutcome GenerateReport(ErrorReportDetails errorReportDetails, string directory)
        {
            // Each report gets its own trace source; the finally block removes it from the tracing
            // dictionary and disposes it.
            Logger = ServiceTracing.InitTraceSource("ErrorReporter");
            // Just in case caller didn't pass something in
            errorReportDetails = errorReportDetails ?? new ErrorReportDetails();
            try
            {
                // Only a directory failure stops the run early. The five steps that follow each
                // catch and log their own exceptions, and their return values are ignored, so a
                // failed step leaves that part missing from the report.
                if (!HandleDirectories(directory, errorReportDetails))
                    return ErrorReportToolOutcome.DirectoryCreationFailed;

                HandleConfigs();
                GetRegistryInformation();
                GenerateWindowsEventLogs();
                SaveMSInfo();
                CopyExistingLogsAndProfileFolders();

                // On success ZipFilePath now points at the new zip and the unzipped folder has
                // been deleted.
                if (!ZipAndDeleteOriginalFolder())
                    return ErrorReportToolOutcome.ZippingFailed;

                // With AutoUpload set, the result of the upload becomes the report outcome, so an
                // upload failure is reported as ZippingFailed even though the zip exists.
                return errorReportDetails.AutoUpload
                    ? UploadErrorReport(errorReportDetails)
                    : ErrorReportToolOutcome.GeneratedSuccessfully;
            }
            catch (Exception ex)
            {
                Logger.Error("GenerateReport error", ex, this);
                // Any exception that escapes the steps above ends up here as GeneralError.
                return ErrorReportToolOutcome.GeneralError;
            }
            finally
            {
                ServiceTracing.RemoveTracerFromDictionaryByComponentName("ErrorReporter");
                ((IDisposable)Logger).Dispose();
            }
        }

        /// <summary>
        /// Splits the zip into parts of up to 2,000,000 bytes and posts each part as multipart form
        /// data. It then posts a completion form that carries the GUID, a checksum of the whole zip
        /// and the user's details. Every failure path returns ZippingFailed.
        /// </summary>
        public ErrorReportToolOutcome UploadErrorReport(ErrorReportDetails errorReportDetails)
        {
            try
            {
                Logger.Info("Starting error report upload", this);

                // One GUID ties every part and the completion call together; parts are named
                // "{guid}_{n}.prt" with n counting from 1.
                var uploadGuid = Guid.NewGuid();
                HttpWebResponse webResponse = null;
                FileStream fileStream = null;
                // Built-in endpoints, used unless the configuration override supplies a non-empty
                // URL for each.
                var fileUploadUrl = "https://upload.example/upload.aspx";
                var urlDone = "https://upload.example/JoinParts.asmx/AJP";

                var configOverrideIni = Utilities.GetConfigurationOverride();

                if (configOverrideIni != null && !string.IsNullOrEmpty(configOverrideIni.ErrorReportUploadURL))
                {
                    fileUploadUrl = configOverrideIni.ErrorReportUploadURL;
                }

                if (configOverrideIni != null && !string.IsNullOrEmpty(configOverrideIni.ErrorReportDoneUrl))
                {
                    urlDone = configOverrideIni.ErrorReportDoneUrl;
                }

                // A direct call, not one made from GenerateReport, uploads the most recently
                // written file in Directory, whatever its type. A missing directory gives null,
                // File.Exists(null) is false, and the method returns ZippingFailed.
                if (!errorReportDetails.AutoUpload)
                {
                    ZipFilePath = GetLastZipGenerated(Directory);
                }

                if (!File.Exists(ZipFilePath))
                {
                    Logger.Warn("No file found to upload", this);
                    return ErrorReportToolOutcome.ZippingFailed;
                }

                // The total size is used only to work out the logged percentage.
                long totalFileSize = Lannoto.Base.IO.FileOp.GetFileSize(ZipFilePath, true);
                long totalBytesUploaded = 0;
                int percentageUploaded = 0;
                bool uploadSucceeded = false;

                try
                {
                    using (fileStream = File.OpenRead(ZipFilePath))
                    {
                        int bytesRead;
                        var partCounter = 0L;
                        // 2,000,000 bytes, not 2 MiB. A 5,000,000-byte zip goes up as three parts
                        // of 2,000,000, 2,000,000 and 1,000,000 bytes, named _1, _2 and _3.
                        var buffer = new byte[2000000]; // 2 megabytes
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0) //Read in chunks of 2MB
                        {
                            partCounter++;
                            // Copies only the bytes filled by this read, so a short last part does
                            // not carry leftover bytes from the previous read.
                            byte[] partBytes = buffer.Take(bytesRead).ToArray();
                            var partFileName = string.Format("{0}_{1}.prt", uploadGuid, partCounter);

                            Logger.Info("Uploading chunk " + partFileName, this);

                            var form = new Dictionary<string, object>
                            {
                                {"AuthToken", "<UPLOAD_AUTH_TOKEN>"},
                                {"guid", uploadGuid},
                                {"filename", partFileName},
                                {"fileformat", "prt"},
                                {"file", new FormUpload.FileParameter(partBytes, partFileName, "application/octet-stream")}
                            };

                            // The response content is not inspected. A part counts as sent when
                            // this call returns without throwing.
                            webResponse = FormUpload.MultipartFormDataPost(fileUploadUrl, "Lannoto", form);

                            webResponse.GetResponseStream();
                            webResponse.Close();

                            try
                            {
                                totalBytesUploaded += bytesRead;
                                // Example: after 2,000,000 of 5,000,000 bytes this gives 40.
                                // Math.Round rounds midpoints to even, so 2.5 becomes 2. A tiny
                                // first part of a huge file rounds to 0 and is lifted to 1 below.
                                percentageUploaded = Convert.ToInt32(Math.Round((100.00 * totalBytesUploaded) / totalFileSize));

                                //We don't want 0% to be sent as that means something went wrong
                                if (percentageUploaded == 0)
                                    percentageUploaded = 1;

                                Logger.Info(string.Format("Percentage uploaded: {0}", percentageUploaded), this);
                            }
                            catch (Exception ex)
                            {
                                // A progress calculation error is logged and the part loop
                                // continues.
                                Logger.Error("Failed to send progress update whilst uploading chunks", ex, this);
                            }
                        }
                    }

                    Logger.Info("Chunk uploading finished", this);
                    // Reached only when every part was read and posted without an exception; any
                    // exception in the loop skips it and leaves uploadSucceeded false.
                    uploadSucceeded = true;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error whilst uploading chunks for zip file: " + ZipFilePath, ex, this);
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream.Dispose();
                    }

                    // webResponse holds only the response for the last part posted; earlier ones
                    // were closed inside the loop.
                    if (webResponse != null)
                    {
                        webResponse.Close();
                    }
                }

                if (uploadSucceeded)
                {
                    Logger.Info("Calling done url", this);

                    var fileName = Lannoto.Base.IO.Paths.GetFileName(ZipFilePath);
                    // Checksum of the whole zip file, sent with the GUID in the completion call.
                    var checksum = FileHelper.GenerateChecksum(ZipFilePath);
                    // The country code stays empty if the culture lookup fails. The license fields
                    // are sent as empty strings and false.
                    var countryCodeTwoLetter = "";
                    bool issueType = false;
                    var licenseEdition = "";
                    var licenseKeysString = "";

                    try
                    {
                        // RegionInfo throws for a neutral culture LCID; the catch below then keeps
                        // the empty code, and the upload continues.
                        countryCodeTwoLetter =
                            new RegionInfo(CultureInfo.CurrentCulture.LCID)
                                .TwoLetterISORegionName;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to get culture code", ex, this);
                    }

                    var dataChecksum = new Dictionary<string, object>
                    {
                        {"AuthToken", "<DONE_AUTH_TOKEN>"},
                        {"guid", uploadGuid},
                        {"checksum", checksum},
                        {"fullname", errorReportDetails.FullName},
                        {"email", errorReportDetails.Email},
                        {"description", errorReportDetails.Description},
                        {"phone", errorReportDetails.Phone},
                        {"ticket", errorReportDetails.Ticket},
                        {"productVersion", Utilities.GetServiceVersion()},
                        {"countryCode", countryCodeTwoLetter},
                        {"platform", "Endpoint Backup"},
                        {"licenseKeys", licenseKeysString},
                        {"licenseEdition", licenseEdition},
                        {"licenseIssue", issueType},
                        {"filename", fileName},
                    };
                    // The completion call's response is not kept. An exception here falls to the
                    // outer catch, and the method returns ZippingFailed even though all parts were
                    // sent.
                    FormUpload.MultipartFormDataPost(urlDone, "Lannoto", dataChecksum, true);

                    Logger.Info("Upload complete", this);

                    return ErrorReportToolOutcome.GeneratedSuccessfully;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error whilst uploading chunks for zip file: " + ZipFilePath, ex, this);
            }
            // Reached when the part upload failed or any exception escaped; every such case is
            // reported as ZippingFailed.
            return ErrorReportToolOutcome.ZippingFailed;
        }
        
        /// <summary>
        /// Hook function to open the report tool externally.
        /// </summary>
        public bool LaunchToolExternally()
        {
            var toolLaunched = false;
            try
            {
                // Starts the separate reporter executable from the installation directory without
                // waiting for it to exit.
                var toolPath = Path.Combine(Paths.GetInstallationDir(), "Lannoto End Point Backup Error Reporter.exe");
                Process extenalProcess = new Process
                {
                    StartInfo = {FileName = toolPath, WindowStyle = ProcessWindowStyle.Normal}
                };
                extenalProcess.Start();
                toolLaunched = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in LuanchToolExternally", ex, this);
            }
            // True only when Process.Start returned without throwing.
            return toolLaunched;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Handles the directory structure required for the error report
        /// </summary>
        /// <param name="directory">Output directory</param>
        /// <returns>bool of success</returns>
        private bool HandleDirectories(string directory, ErrorReportDetails errorReportDetails)
        {
            // Directory Generation
            if (!string.IsNullOrEmpty(directory))
                Directory = directory;

            // The folder name is made from the local time to the second: "LannotoErrorReport_"
            // plus yyyy-MM-dd_HH-mm-ss when there is no email, or the email text as given plus "_"
            // and yyyyMMddHHmmss otherwise. Two reports started in the same second get the same
            // name.
            if (string.IsNullOrEmpty(errorReportDetails.Email))
                FolderName = $"LannotoErrorReport_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
            else
                FolderName = errorReportDetails.Email + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");

            // The four sub-folders are tried only after the root exists. All four are attempted
            // even if an earlier one fails, because each result is stored before the combined
            // check.
            if (Utilities.CreateDirectory(Directory))
            {
                var createMSInfoDirectory =
                    Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryMsInfo());
                var createStoreLogsDirectory =
                    Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryInstallInfo());
                var createWindowsEventLogDirectories =
                    Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryWindowsEvent());
                var createRegistryInfoDirectory =
                    Utilities.CreateDirectory(ErrorReporterConstants.GetErrorReportFileDirectoryRegistryInfo());

                if (createStoreLogsDirectory && createWindowsEventLogDirectories && createMSInfoDirectory &&
                    createRegistryInfoDirectory)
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
        /// Copies the logs and profile folders across if they exist
        /// </summary>
        private bool CopyExistingLogsAndProfileFolders()
        {
            // Collects one result per source and destination pair returned by
            // ErrorReporterConstants; the copy includes only files with the extensions listed in
            // Constants.ErrorReportIncludedFileExtensions.
            List<bool> copyOperations = new List<bool>();
            try
            {
                foreach (var directory in ErrorReporterConstants.GetInstallInfoSourceDestinationDirectories())
                {
                    copyOperations.Add(Utilities.CopyFolder(directory.Key, directory.Value,
                        Constants.ErrorReportIncludedFileExtensions));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error whilst copying existing Logs", ex, this);
            }
            // Success means every recorded copy returned true; the result is logged and returned,
            // but GenerateReport ignores it.
            var success = copyOperations.TrueForAll(c => c);
            if (success)
            {
                Logger.Info("Copied Logs successfully", this);
                return success;
            }

            Logger.Info("Copied Logs with failure(s)", this);
            return success;
        }

        /// <summary>
        /// Copies system configs over and sanitizes config
        /// </summary>
        /// <returns>bool: has been successful</returns>
        private bool HandleConfigs()
        {
            var sanitizeSuccess = false;
            try
            {
                // Sanitized copies go into a Config sub-folder of the install-info folder, so they
                // are zipped with the rest of the report.
                var configOutputDirectory = Path.Combine(
                    ErrorReporterConstants.GetErrorReportFileDirectoryInstallInfo(),
                    Paths.Directories.Config.ToString());
                Utilities.CreateDirectory(configOutputDirectory);

                Logger.Info("Generating sanitized config", this);
                // The encryption key, license information and included directory list are set to
                // null before the current config is serialized.
                var endpointSettings = ConfigProvider.GetInstance().GetCurrentConfig();

                endpointSettings.EncryptionKey = null;
                endpointSettings.LicenseInformation = null;
                endpointSettings.IncludedDirectoryList = null;
                // The MSP manager and MSP names are masked only when MSP settings exist.
                if (endpointSettings.EndpointManagerMspSettings != null)
                {
                    var managerName =
                        Utilities.MaskFirstLastCharacters(endpointSettings.EndpointManagerMspSettings.MspManagerName);
                    endpointSettings.EndpointManagerMspSettings.MspManagerName = managerName;

                    var mspName = Utilities.MaskFirstLastCharacters(endpointSettings.EndpointManagerMspSettings.MspName);
                    endpointSettings.EndpointManagerMspSettings.MspName = mspName;
                }
                var sanitizedConfigJson = JsonSettings.LowercaseJsonSerializer.SerializeObject(endpointSettings);
                Logger.Info("Saving sanitized config file", this);
                Utilities.SaveTextFile(sanitizedConfigJson, Path.Combine(configOutputDirectory, "Config.altj"));
                Logger.Info("Sanitized config saved, starting endpoint details", this);

                // In the endpoint details, the access key is masked every two characters and the
                // manager address is masked as an IP address. The SAS tokens and agent password
                // are set to null before the details are written to EndpointDetails.altj.
                var endpointDetails = EndpointDetailsProvider.GetInstance().GetCurrentConfig();

                endpointDetails.AccessKey = Utilities.MaskEveryTwoCharacters(endpointDetails.AccessKey);
                endpointDetails.EndpointManagerAddress =
                    Utilities.MaskIPAddress(endpointDetails.EndpointManagerAddress);
                endpointDetails.SasTokens = null;
                endpointDetails.AgentPassword = null;
                var sanitizedEndpointDetailsJson =
                    JsonSettings.LowercaseJsonSerializer.SerializeObject(endpointDetails);
                Logger.Info("Saving sanitized endpoint details file", this);
                Utilities.SaveTextFile(sanitizedEndpointDetailsJson,
                    Path.Combine(configOutputDirectory, "EndpointDetails.altj"));

                Logger.Info("Saved sanitized endpoint details", this);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not extract config", ex, this);
            }
            return sanitizeSuccess;
        }

        private bool SaveMSInfo()
        {
            try
            {
                Logger.Info("Starting MSInfo process", this);
                string sPath = "";

                // Picks the Program Files msinfo32 path when isServerCore is false and the system
                // directory path when it is true.
                if (!isServerCore)
                {
                    sPath = Environment.GetEnvironmentVariable("ProgramFiles") +
                            "\\Common Files\\microsoft shared\\MSInfo\\msinfo32.exe";
                }
                else
                {
                    sPath = Path.Combine(Environment.SystemDirectory, "msinfo32.exe");
                }

                processMSInfo = new Process();

                processMSInfo.StartInfo.FileName = sPath;
                // The /nfo switch tells msinfo32 to save its report to the given file; the path is
                // quoted so spaces in it do not split the argument.
                processMSInfo.StartInfo.Arguments = "/nfo \"" + Path.Combine(ErrorReporterConstants.GetErrorReportFileDirectoryMsInfo(), "msinfo.nfo") + "\"";
                processMSInfo.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processMSInfo.Start();
                // Waits with no timeout, so the report does not move on to copying logs and
                // zipping until msinfo32 exits.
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
                processMSInfo.Dispose();
            }
        }

        /// <summary>
        /// Generates Windows Events logs and saves them to disk
        /// </summary>
        /// <returns>bool: has been successful</returns>
        private bool GenerateWindowsEventLogs()
        {
            try
            {
                Logger.Info("Generating windows event Logs", this);
                var directory = ErrorReporterConstants.GetErrorReportFileDirectoryWindowsEvent();

                // A default EventLogSession targets the local machine.
                var session = new EventLogSession();

                // The query "*" exports every event from the Application and System logs. With
                // tolerateQueryErrors set to false, a query error throws and lands in the catch.
                session.ExportLogAndMessages("Application", PathType.LogName, "*",
                    Path.Combine(directory, "Application.evtx"), false, CultureInfo.CurrentCulture);
                session.ExportLogAndMessages("System", PathType.LogName, "*", Path.Combine(directory, "System.evtx"),
                    false, CultureInfo.CurrentCulture);
                // Deletes the LocaleMetaData sub-folder in the event log folder, so it is not
                // zipped into the report.
                Utilities.DeleteFilesAndFolders(Path.Combine(directory, "LocaleMetaData"), true);

                Logger.Info("Generating windows event Logs successfully", this);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("GenerateWindowsEventLogs error", ex, this);
            }
            return false;
        }

        /// <summary>
        /// Gets required registry information and outputs to a txt file
        /// </summary>
        /// <returns>bool: has been successful</returns>
        private bool GetRegistryInformation()
        {
            try
            {
                var directory = ErrorReporterConstants.GetErrorReportFileDirectoryRegistryInfo();

                // A null result, returned when the TLS lookup failed, becomes an empty list so the
                // loop and the Count check below still work.
                List<TlsInfo> protocols = RetrieveTlsVersions() ?? new List<TlsInfo>();

                string netFxVersion = RetrieveNetFxVersion();

                StringBuilder stringToWrite = new StringBuilder();

                // Written as a header line, the version string, then two blank lines, ahead of any
                // TLS blocks.
                if (!string.IsNullOrEmpty(netFxVersion))
                {
                    stringToWrite.Append(" ---- .NET Framework Version ----");
                    stringToWrite.AppendLine();
                    stringToWrite.AppendLine(netFxVersion);
                    stringToWrite.AppendLine();
                    stringToWrite.AppendLine();
                }

                // Each TLS folder gets a header block followed by one "User:Version" line per
                // value found, for example "Client:1". Two blank lines follow every entry,
                // including a null one.
                foreach (TlsInfo infoSet in protocols)
                {
                    if (infoSet != null)
                    {
                        stringToWrite.Append(" ----------------------------------");
                        stringToWrite.AppendLine();
                        stringToWrite.Append(" " + infoSet.VersionFolder);
                        stringToWrite.AppendLine();
                        stringToWrite.Append(" ----------------------------------");
                        stringToWrite.AppendLine();

                        foreach (TlsVersion version in infoSet.TlsVersions)
                        {
                            stringToWrite.AppendLine(version.User + ":" + version.Version.ToString());
                        }
                    }
                    stringToWrite.AppendLine();
                    stringToWrite.AppendLine();
                }

                var outputRegistryInfoLocation = Path.Combine(directory, "RegistryInfo.dat");
                // If neither the .NET version nor any TLS folder was found, no file is written,
                // and the method still returns true.
                if (!String.IsNullOrWhiteSpace(netFxVersion) || protocols.Count > 0)
                {
                    File.WriteAllText(outputRegistryInfoLocation, stringToWrite.ToString());
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not get registry information", ex, this);
            }
            return false;
        }

        private List<TlsInfo> RetrieveTlsVersions()
        {
            List<TlsInfo> protocols = new List<TlsInfo>();
            try
            {
                // Lists the SCHANNEL protocol sub-keys under HKLM. A missing key gives an empty
                // list, not null.
                using (RegistryKey key =
                    Registry.LocalMachine.OpenSubKey(
                        "SYSTEM\\\\CurrentControlSet\\\\Control\\\\SecurityProviders\\\\SCHANNEL\\\\Protocols"))
                {
                    if (key != null)
                    {
                        foreach (string folderName in key.GetSubKeyNames())
                        {
                            // Case-sensitive match: a folder named "TLS 1.2" is kept and one named
                            // "SSL 3.0" is skipped.
                            if (folderName.Contains("TLS"))
                            {
                                List<TlsVersion> versions = new List<TlsVersion>();
                                using (RegistryKey folderKey =
                                    Registry.LocalMachine.OpenSubKey(
                                        "SYSTEM\\\\CurrentControlSet\\\\Control\\\\SecurityProviders\\\\SCHANNEL\\\\Protocols\\\\" +
                                        folderName))
                                {
                                    // The folder is added to the result even when neither Client
                                    // nor Server has an Enabled value, and it then prints a header
                                    // with no lines under it.
                                    if (folderKey != null)
                                    {
                                        using (RegistryKey clientKey =
                                            Registry.LocalMachine.OpenSubKey(
                                                "SYSTEM\\\\CurrentControlSet\\\\Control\\\\SecurityProviders\\\\SCHANNEL\\\\Protocols\\\\" +
                                                folderName + "\\Client"))
                                        {
                                            if (clientKey != null && clientKey.GetValue("Enabled") != null)
                                            {
                                                // The Enabled value goes through its hex text and
                                                // back. A DWORD of 1 stays 1. A DWORD read as -1
                                                // becomes "ffffffff" and then 4294967295, so it
                                                // shows unsigned.
                                                long ClientVersion =
                                                    Convert.ToInt64(
                                                        Convert.ToInt32(clientKey.GetValue("Enabled").ToString())
                                                            .ToString("x"), 16);
                                                TlsVersion clientTlsVersion = new TlsVersion()
                                                {
                                                    User = "Client",
                                                    Version = ClientVersion,
                                                };
                                                versions.Add(clientTlsVersion);
                                            }
                                        }

                                        using (RegistryKey serverKey =
                                            Registry.LocalMachine.OpenSubKey(
                                                "SYSTEM\\\\CurrentControlSet\\\\Control\\\\SecurityProviders\\\\SCHANNEL\\\\Protocols\\\\" +
                                                folderName + "\\Server"))
                                        {
                                            if (serverKey != null && serverKey.GetValue("Enabled") != null)
                                            {
                                                long ServerVersion =
                                                    Convert.ToInt64(
                                                        Convert.ToInt32(serverKey.GetValue("Enabled").ToString())
                                                            .ToString("x"), 16);
                                                TlsVersion serverTlsVersion = new TlsVersion()
                                                {
                                                    User = "Server",
                                                    Version = ServerVersion,
                                                };
                                                versions.Add(serverTlsVersion);
                                            }
                                        }
                                    }
                                }

                                TlsInfo versionFolder = new TlsInfo()
                                {
                                    VersionFolder = folderName,
                                    TlsVersions = versions,
                                };

                                protocols.Add(versionFolder);
                            }
                        }
                    }
                }
                // Holds one entry per matching folder; any exception returns null instead.
                return protocols;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not retrieve TLS protocols", ex, this);
                return null;
            }
        }

        /// <summary>
        /// Returns the Version string under the .NET Framework v4 Full setup key, or null when the
        /// key or value is missing. The "as string" cast also yields null when the value is not a
        /// string.
        /// </summary>
        private string RetrieveNetFxVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    "Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    object release = key.GetValue("Version");
                    if (release == null)
                    {
                        return null;
                    }

                    return release as string;
                };
            }
            catch (Exception ex)
            {
                Logger.Error("Could not retrieve .Net version", ex, this);
                return null;
            }
        }

        /// <summary>
        /// ZipFilePath is set to the folder path plus ".zip" only when zipping succeeds. On failure
        /// the unzipped folder stays in place and ZipFilePath keeps its earlier value.
        /// </summary>
        private bool ZipAndDeleteOriginalFolder()
        {
            Logger.Info("Staring to zip error folder", this);
            string folderPath = Path.Combine(Directory, FolderName);
            var zipCompleted = Utilities.ZipFolder(folderPath);
            if (zipCompleted)
            {
                Logger.Info("Zipping completed, deleting older folder", this);
                ZipFilePath = folderPath + ".zip";
                Utilities.DeleteFilesAndFolders(folderPath, true);
            }

            return zipCompleted;
        }

        /// <summary>
        /// Returns the full path of the file with the latest LastWriteTime in the directory, not
        /// only zip files. Because the comparison is strict, a tie keeps the first file listed. An
        /// empty or missing directory gives null.
        /// </summary>
        private string GetLastZipGenerated(String directory)
        {
            DirectoryInfo dInfo = new DirectoryInfo(directory);
            if (dInfo == null || !dInfo.Exists)
            {
                return null;
            }

            FileInfo[] files = dInfo.GetFiles();
            DateTime lastWritten = DateTime.MinValue;
            FileInfo lastModified = null;
            foreach (FileInfo element in files)
            {
                if (element.LastWriteTime > lastWritten)
                {
                    lastWritten = element.LastWriteTime;
                    lastModified = element;
                }
            }

            return lastModified?.FullName;
        }
        #endregion
    }
}
