/*
 * Restores a Hyper-V virtual machine from an offsite backup session by supplying the
 * platform-specific steps of BaseOffsiteRestoreController. PlatformSpecificCalls prepares the
 * restore: it gets the restore provider, checks OS compatibility, settles the main and VHD restore
 * paths, creates the VSS restore provider and may check free space. RestoreFiles gets a default
 * GUID and the VSS metadata, then transfers each session file to its destination, config files
 * first, polling a data transfer provider until it finishes, and deletes what it wrote if any file
 * fails. PostOffsiteRestoreOperations passes the GUIDs' results, metadata, substitution table and
 * restored file list to SharedRestoreOperations and turns the returned error and warning
 * exceptions into job messages. These steps share instance fields, so RestoreFiles and
 * PostOffsiteRestoreOperations depend on PlatformSpecificCalls having set sharedRestoreOperations,
 * RestoreProvider and vssRestoreProvider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Package;
using Lannoto.Contracts.Data.Util;
using Lannoto.Contracts.GuestAgent.Data;
using Lannoto.Contracts.Interfaces.Common;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.RuntimeEnvironment;
using Lannoto.Contracts.Interfaces.SessionManager;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    /// <summary>
    /// Performs a Hyper-V restore from an offsite backup
    /// </summary>
    public class HyperVOffsiteRestoreController : BaseOffsiteRestoreController
    {
        /// <summary>
        /// Set in RestoreFiles from the VSS metadata provider and passed to GetDestFile for every
        /// file; it is null until RestoreFiles runs.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Filled by reference in GetAutorecoverSnapshotDefaultGuid during RestoreFiles and later
        /// handed to PostRestoreMethods.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Generated once per controller; the same value goes to the VSS restore provider, to
        /// GetDestFile for each file and to PostRestoreMethods, so all of them work with one
        /// identifier.
        /// </summary>
        private readonly string newGuid;

        /// <summary>
        /// This class never writes to the table itself; it is passed by reference to GetDestFile
        /// for each file and then to PostRestoreMethods, so both calls see the same instance.
        /// </summary>
        private readonly SortedList<string, string> substitutions;

        /// <summary>
        /// Destination paths of files whose transfer succeeded, in restore order; used to delete
        /// them if a later file fails, and passed to PostRestoreMethods.
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        /// Created in PlatformSpecificCalls, not in the constructor, so it stays null until that
        /// method has run.
        /// </summary>
        private SharedRestoreOperations sharedRestoreOperations;

        /// <summary>
        /// Vss Restore Provider
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;

        /// <summary>
        /// Restore Provider
        /// </summary>
        protected IRestoreProvider RestoreProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="HyperVOffsiteRestoreController" /> class
        /// </summary>
        /// <param name="job">The Job<see cref="Job" /></param>
        /// <param name="providerFactory">The ProviderFactory<see cref="IProviderFactory" /></param>
        /// <param name="serverProviderFactory">The serverProviderFactory<see cref="IBackupServerProviderFactory" /></param>
        /// <param name="logProvider">The logProvider<see cref="ILogProvider" /></param>
        /// <param name="remote">The remote<see cref="bool" /></param>
        /// <param name="remoteInvokerAddress">The remoteInvokerAddress<see cref="string" /></param>
        public HyperVOffsiteRestoreController(Job job, IProviderFactory providerFactory, IBackupServerProviderFactory serverProviderFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, serverProviderFactory, logProvider, remote, remoteInvokerAddress)
        {
            // Guid.ToString gives the 36-character hyphenated form, which is then upper-cased.
            this.newGuid = Guid.NewGuid().ToString().ToUpper();
            this.substitutions = new SortedList<string, string>();
            this.restoredFileList = new List<string>();
        }

        protected override void PlatformSpecificCalls()
        {

            // Created first because RestoreFiles and PostOffsiteRestoreOperations both use it.
            sharedRestoreOperations = new SharedRestoreOperations(Job, ProviderFactory, Logger);

            this.Log(MethodBase.GetCurrentMethod().Name, "Starting Platform Specific Calls");

            // The provider is tied to the VM backup folder, the offsite restore source and the
            // temporary folder path for the rest of the restore.
            this.RestoreProvider = this.ProviderFactory.GetIRestoreProvider(this.VmBackupFolder, this.OffsiteRestoreParameters.RestoreFromLocation, this.Logger, this.TemporaryFolderProvider.FolderPath);
            
            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("RestoreProvider retrieved. VmBackupFolder: {0}, RestoreFromLocation: {1} ", this.VmBackupFolder, this.OffsiteRestoreParameters.RestoreFromLocation));

            //Get restore host operation system 
            HostOperatingSystemType restoreHostOs = default(HostOperatingSystemType);
            // A failed OS lookup is only logged; restoreHostOs keeps
            // default(HostOperatingSystemType) and the compatibility check below still runs with
            // that value.
            try
            {
                restoreHostOs = this.ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }

            // Compares the OS of the host doing the restore with the OS recorded for the backed-up
            // VM.
            this.RestoreProvider.CheckVersionCompatibility(restoreHostOs, this.SessionVm.HostOperatingSystem);

            this.Log(MethodBase.GetCurrentMethod().Name, "Version Compatibility checked");

            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("MainRestorePath: {0}", this.OffsiteRestoreParameters.MainRestorePath));
            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("VhdRestorePath: {0}", this.OffsiteRestoreParameters.VhdRestorePath));


            //Check we're not pointing both the main and vhd to the same root folder.
            bool overrideRootFolder =
                this.OffsiteRestoreParameters.MainRestorePath.Equals(this.OffsiteRestoreParameters.VhdRestorePath,
                    StringComparison.OrdinalIgnoreCase);

            // The comparison is made on the paths as given, before CheckRestoreLocation rewrites
            // MainRestorePath; after that they could no longer be compared this way.
            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("Path {0}", (overrideRootFolder ? "matches" : "does not match")));

            //Set the restore paths together checking once more for validity
            this.OffsiteRestoreParameters.MainRestorePath =
                this.RestoreProvider.CheckRestoreLocation(this.OffsiteRestoreParameters.MainRestorePath,
                    this.OffsiteRestoreParameters.NewRestoreVmName);

            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("MainRestorePath set to: {0}", this.OffsiteRestoreParameters.MainRestorePath));

            // When the paths matched ignoring case, for example "D:\VMs" and "d:\vms", the VHD
            // path reuses the already checked main path instead of running CheckRestoreLocation a
            // second time, so both end up in the same folder.
            this.OffsiteRestoreParameters.VhdRestorePath =
                (overrideRootFolder
                    ? this.OffsiteRestoreParameters.MainRestorePath
                    : this.RestoreProvider.CheckRestoreLocation(this.OffsiteRestoreParameters.VhdRestorePath,
                        this.OffsiteRestoreParameters.NewRestoreVmName));

            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("VhdRestorePath set to: {0}", this.OffsiteRestoreParameters.VhdRestorePath));

            // The original locations of every backed-up file, used to check the final restore
            // paths against them.
            List<string> originalFilePaths = this.SessionVm.Files.Select(sessionVmFile => sessionVmFile.OriginalFilePath).ToList();

            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("{0} restore source paths found", originalFilePaths.Count));

            this.RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(originalFilePaths, this.OffsiteRestoreParameters.MainRestorePath, this.OffsiteRestoreParameters.VhdRestorePath);

            this.Log(MethodBase.GetCurrentMethod().Name, "Restore Location Child of Original Restore Location Completed");

            // The VSS log path is keyed by the "OFFRESTORE" label.
            string logFile = ProviderFactory.GetVssLogPath("OFFRESTORE");

            this.Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + logFile);

            // Must come after the paths are settled, since the provider receives the final
            // MainRestorePath together with newGuid.
            this.vssRestoreProvider = this.ProviderFactory.GetVssRestoreProviderInstance(this.newGuid, this.OffsiteRestoreParameters.MainRestorePath, logFile, this.Logger);

            this.Log(MethodBase.GetCurrentMethod().Name, "VSS Restore Provider Retrieved");

            // The free-space check is skipped if the parameters request an override or if the
            // override file exists in the profile's override folder parent.
            if (!OffsiteRestoreParameters.FreeSpaceOverride &&
                !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "FreeSpaceOverride is false. Calculating Sum Original Size");

                // Totals OriginalSize over all session files; for example a 40,000 MB disk and a 1
                // MB config file give 40,001 MB to check.
                long sumOriginalSize = 0;
                foreach (var file in SessionVm.Files)
                {
                    sumOriginalSize += file.OriginalSize;
                }

                // Both restore paths are passed, so the check can cover the main and VHD
                // locations, along with the VSS provider.
                this.RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, OffsiteRestoreParameters.MainRestorePath,
                    OffsiteRestoreParameters.VhdRestorePath, sumOriginalSize);
                this.Log(MethodBase.GetCurrentMethod().Name, "Check Free Space completed");
            }

            this.Log(MethodBase.GetCurrentMethod().Name, "Platform Specific Completed");
        }

        protected override void PostOffsiteRestoreOperations()
        {
            // The base class operations run before the Hyper-V specific ones.
            base.PostOffsiteRestoreOperations();

            var method = MethodBase.GetCurrentMethod().Name;

            this.Log(method, "Post restore operations...");
            
            // The shared operations report problems through these out parameters instead of
            // throwing, so an error and a warning can both be recorded from one call.
            Exception errorException;
            Exception warningException;
            sharedRestoreOperations.PostRestoreMethods(
                this.newGuid,
                this.vssMetadata,
                this.OffsiteRestoreParameters,
                this.restoredFileList,
                this.substitutions,
                this.vssRestoreProvider,
                out errorException,
                out warningException);

            // An error exception becomes a job message with Error severity.
            if (errorException != null)
            {
                this.AddErrorMessage(ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    errorException,
                    Job.ID,
                    ErrorMessageOperationType.Restore,
                    ErrorMessageSeverity.Error,
                    false));
            }

            if (warningException != null)
            {
                // The message is built with Error severity and then changed to Warning, and
                // WarningIcon is set before it is added.
                var warningMessage = ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    warningException,
                    Job.ID,
                    ErrorMessageOperationType.Restore,
                    ErrorMessageSeverity.Error,
                    false);
                warningMessage.Severity = ErrorMessageSeverity.Warning;
                WarningIcon = true;
                this.AddErrorMessage(warningMessage);
            }
            
        }

        #region Restore Files

        /// <summary>
        /// Transfers each backed-up file to its destination and records it; any exception leaves
        /// success false, so the finally block deletes every file already restored.
        /// </summary>
        protected override void RestoreFiles()
        {
            var method = MethodBase.GetCurrentMethod().Name;

            this.Log(method, "Entered RestoreFiles...");

            Exception ex = null;

            // Returns the default GUID and fills vssMetadata by reference; failures come back
            // through ex rather than being thrown.
            this.defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                SessionVm.GuestOsRestoreExtraInfo,
                this.Job.VirtualMachineSystemId, this.OffsiteRestoreParameters.MainRestorePath, ref this.vssMetadata,
                ref ex, Logger);

            if (ex != null)
            {
                // The metadata error is wrapped with a fixed code string and stops the restore
                // before any file is copied.
                throw new Exception("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002", ex);
            }

            // Lets an abort requested during metadata retrieval stop the job before the file loop.
            CheckControllerAbort();

            bool success = false;
            try
            {
                this.Log(method, "Starting to process file list...");

                // Files that IsConfigFile accepts come first, then the rest; Where keeps the
                // original order inside each group, so [a.vhdx, vm.xml, b.vhdx] becomes [vm.xml,
                // a.vhdx, b.vhdx].
                var allFiles = SessionVm.Files.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.OriginalFilePath)).ToList();
                allFiles.AddRange(SessionVm.Files.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.OriginalFilePath)));

                // must initialize files data here
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                // Byte total starts at zero while FileTotal is the file count; FileCurrent is
                // advanced once per file in the loop.
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = allFiles.Count;
                SetProgressObject(ProgressObject);

                string destFile;

                foreach (SessionVmFile backupFile in allFiles)
                {
                    // Checked before each file, so an abort takes effect between transfers as well
                    // as during polling.
                    CheckControllerAbort();

                    //Set destination path and filename
                    destFile = sharedRestoreOperations.GetDestFile(this.OffsiteRestoreParameters, substitutions,
                        backupFile.LocalBackupFilePath, backupFile.OriginalFilePath, this.newGuid, this.defaultGuid);

                    // Each file gets its own log region, closed in the finally block even when the
                    // transfer throws.
                    Logger.StartRegion(
                        this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "Processing restore of file: " + backupFile.LocalBackupFilePath);
                    try
                    {
                        Log(method, "Backup location = " + backupFile.FileNameWithoutTimestamp);

                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = true;
                        ProgressObject.CurrentFilePath = backupFile.LocalBackupFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject);

                        var wcfOptions = new DataTransferProperties.WcfOptions
                        {
                            ServerSide = false,
                            ServerBackupLocation = ServerBackupLocation,
                            PushToClient = null,
                            WanConnectionDetails = ConnectionDetails,
                            SessionId = SessionId,
                            VmId = SessionVm.ID,
                            FileId = backupFile.ID,
                        };

                        // Only delta-type files get a persistent temporary folder; it is deleted
                        // only after a successful transfer.
                        IPersistentTemporaryFolderProvider tempFolderProvider = SourceFileTypes.IsFileDeltaType(backupFile.OriginalFilePath)
                            ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp)
                            : null;

                        // The delta flag uses the same IsFileDeltaType test; the descriptor also
                        // carries the session timestamp, decryption key, checksum verification
                        // setting and the WCF options above.
                        DataTransferDescriptor descriptor = DataTransferDescriptor.GetRestoreDescriptor(
                            "",
                            destFile,
                            SourceFileTypes.IsFileDeltaType(backupFile.OriginalFilePath),
                            SessionVm.VersionTimeStamp,
                            Treatment.TreatmentType.FileAndZero_NoSkip_Checksum,
                            tempFolderProvider == null ? "" : tempFolderProvider.FolderPath,
                            DecryptionKey,
                            "",
                            false,
                            this.OffsiteRestoreParameters.RestoreWithChecksumVerifications,
                            wcfOptions, ProviderFactory.PathTimestampProvider, Logger);

                        IDataTransferProvider dataTransferProvider = this.ProviderFactory.GetDataTransferProviderInstance(descriptor);

                        // The handler is attached before ProcessFile starts so early progress
                        // events are not missed.
                        dataTransferProvider.DataTransferProgressEvent += this.dtProvider_DataTransferProgressEvent;
                        dataTransferProvider.ProcessFile(method);

                        BaseResult result;
                        // Polls once a second: pushes progress, reads the result and checks abort,
                        // pause and throttle, repeating while the result is IsStillExecuting.
                        do
                        {
                            Thread.Sleep(1000);
                            this.CommonDtProgressHandler(dataTransferProvider.GetProgress());
                            result = dataTransferProvider.GetResult();
                            this.CheckAbortPauseThrottle(dataTransferProvider);
                        } while (result == BaseResult.IsStillExecuting);

                        dataTransferProvider.DataTransferProgressEvent -= this.dtProvider_DataTransferProgressEvent;
                        // The connection to the backup folder is refreshed after every file
                        // transfer.
                        this.RestoreProvider.RefreshConnection(this.ProviderFactory.DriveProvider, this.VmBackupFolder);

                        // Only Succeeded records the file; Failed rethrows the provider's
                        // exception, Aborted throws OperationCanceledException and any other
                        // result throws ArgumentOutOfRangeException.
                        switch (result)
                        {
                            case BaseResult.Succeeded:
                                restoredFileList.Add(destFile);
                                
                                if (tempFolderProvider != null)
                                {
                                    tempFolderProvider.Delete();
                                }
                                break;
                            case BaseResult.Failed:
                                throw dataTransferProvider.GetException();
                            case BaseResult.Aborted:
                                throw new OperationCanceledException();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), method), "");
                    }
                }

                // Reached only when every file in allFiles reported Succeeded.
                success = true;
            }
            finally
            {
                // Deletes only the files in restoredFileList, so a file whose transfer failed is
                // not in the list and is not deleted here; a failed delete is logged and the loop
                // continues with the next file.
                if (!success)
                {
                    this.Log(method, "Restore Failure, deleting Files");
                    foreach (string file in restoredFileList)
                    {
                        this.Log(method, "Deleting: " + file);
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception exception)
                        {
                            this.Log(method, "Exception when deleting file", exception);
                        }
                    }
                }
                else
                {
                    this.Log(method, "RestoreDirectory Success");
                    foreach (string file in restoredFileList)
                    {
                        this.Log(method, "Copied File: " + file);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards only events that carry progress data to the shared progress handler.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                this.CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

        #endregion

    }
}
