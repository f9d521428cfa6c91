/*
 * Runs a Hyper-V instant boot restore in three steps that share state through fields. The
 * pre-restore step checks OS compatibility, restore locations and free space, and creates the
 * shared restore helper and VSS provider. The main restore step uses both of those objects, so the
 * pre-restore step has to run first. The main step copies each backed-up file to its destination,
 * runs the post-restore step once, attaches the restored disks to the live instant boot session
 * and merges them while reporting progress. If anything fails, the created VM and any copied files
 * are removed. The new VM GUID, the GUID substitutions, the list of restored files and the VSS
 * metadata are filled in along the way and passed between these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5.InstantBootControllers
{
    /// <summary>
    ///     Representing the controller, the logic of IBR will be initiated from this class.
    /// </summary>
    public class HyperVInstantBootController : BaseInstantBootController
    {
        /// <summary>
        ///     Contains the Default VM Guid
        /// </summary>
        private string defaultGuid;

        /// <summary>
        /// Upper-case GUID created once per controller. It is used as the restored VM's system id,
        /// as the VSS provider key, when building destination names, and as the id recorded in the
        /// retrospective.
        /// </summary>
        private readonly string newGuid;

        /// <summary>
        ///     Contains substituted Restore Guids
        /// </summary>
        private readonly SortedList<string, string> substitutions;

        /// <summary>
        ///     Contains all restored files.
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        ///     SharedRestoreOperations for sharing functionality between HyperV, Uvm and Uvamware
        /// </summary>
        private SharedRestoreOperations sharedRestoreOperations;

        /// <summary>
        ///     VSS provider
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;

        /// <summary>
        ///     VssMetadata contains the information about the VSS snapshot
        /// </summary>
        private string vssMetadata;

        /// <summary>
        /// Set on the first call to PostRestoreOperations, so the post-restore work runs at most
        /// once even if that method is called again.
        /// </summary>
        private bool PostRestoreDone = false;

        /// <summary>
        ///     Constructor for the instantiation of the restore controller.
        /// </summary>
        public HyperVInstantBootController(Job job, IProviderFactory providerFactory, ILogProvider logProvider,
            bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            // Each controller instance gets its own new GUID, so two restores never share an id or
            // a substitution table.
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoredFileList = new List<string>();
        }

        /// <summary>
        ///     Log trace messages with proper class and method names
        /// </summary>
        /// <param name="methodName">Calling Method Name</param>
        /// <param name="message">The message.</param>
        /// <param name="parameters">Message formater parameters</param>
		[System.Diagnostics.DebuggerStepThrough]
        private void L(string methodName, string message, params object[] parameters)
        {
            // The message is passed through string.Format with the given parameters and then
            // prefixed with a fixed tag and the method name.
            var format = "HYPER-V_INSTANTBOOT_CONTROLLER: " + methodName + ": " + string.Format(message, parameters);

            // When no logger is set, the trace is simply dropped and no exception is raised.
            if (Logger != null)
                Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.HyperVInstantBootController", format);
        }

        /// <summary>
        ///     Log trace messages with proper class and method names
        /// </summary>
        /// <param name="methodName">Calling Method Name</param>
        /// <param name="ex">The exception that will be dumped</param>
        /// <param name="message">The message.</param>
        /// <param name="parameters">Message formater parameters</param>
		[System.Diagnostics.DebuggerStepThrough]
        private void L(string methodName, Exception ex, string message, params object[] parameters)
        {
            // Same formatting as the other overload, but the exception is passed on to the logger
            // along with the text.
            var format = "HYPER-V_INSTANTBOOT_CONTROLLER: " + methodName + ": " + string.Format(message, parameters);

            if (Logger != null)
                Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.HyperVInstantBootController", format, ex);
        }

        /// <summary>
        ///     Platfrom specific operation before Restore procedure.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            #region Pre-Restore-Operations

            // The default value remains in place if the agent environment lookup throws, so the
            // compatibility check below still gets an object to compare.
            var operatingSystem = new HostOperatingSystemType();
            try
            {
                operatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception exception)
            {
                // A failed OS lookup is logged and the method carries on; it does not stop the
                // restore.
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", exception);
            }

            // Compares the current host OS with the host OS recorded in the backup history entry.
            RestoreProvider.CheckVersionCompatibility(operatingSystem, BackupHistoryEntry.HostOperatingSystem);
            // Created here and used later by the main and post-restore steps. Both of those steps
            // depend on this method having run.
            sharedRestoreOperations = new SharedRestoreOperations(Job, ProviderFactory, Logger);

            // The equality test runs before MainRestorePath is rewritten. If both paths started
            // out the same, the VHD path then takes the adjusted main path instead of being
            // checked again on its own.
            var filePathsAreEqual = InstantBootParams.MainRestorePath.Equals(InstantBootParams.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            // Check that the restore location (including new VM name) is not a subfolder of (any of) the original file location(s).
            InstantBootParams.MainRestorePath = RestoreProvider.CheckRestoreLocation(InstantBootParams.MainRestorePath, InstantBootParams.NewRestoreVmName);
            InstantBootParams.VhdRestorePath = filePathsAreEqual ? InstantBootParams.MainRestorePath :
                RestoreProvider.CheckRestoreLocation(InstantBootParams.VhdRestorePath, InstantBootParams.NewRestoreVmName);
            // Check that writing to the new location does not overwrite any backup files going by the restore file list
            List<string> origFilePaths = RestoreFileList.Select(backupFile => backupFile.SourceFilePath).ToList();
            // Checks the new main and VHD paths against the source paths of every file in the
            // restore list.
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(origFilePaths,
                InstantBootParams.MainRestorePath, InstantBootParams.VhdRestorePath);

            // Uses the VSS log path for the "RESTORE" kind of operation.
            var vssLogFile = ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogFile);
            // The VSS provider is keyed by the new GUID and the main restore path. It is needed by
            // the free-space check below and by the post-restore step.
            vssRestoreProvider =
                ProviderFactory.GetVssRestoreProviderInstance(newGuid, InstantBootParams.MainRestorePath,
                    vssLogFile, Logger);

            // The free-space check is skipped when the job sets FreeSpaceOverride or when the
            // override marker file exists under the profile override folder's parent.
            if (!InstantBootParams.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                //Proceed with free space check
                long restoreSizeNeeded = 0;

                //Check if there is enough space on target
                foreach (var file in RestoreFileList.Where(file => file.Updated && !file.Excluded))
                {
                    // Only updated, non-excluded files count toward the space needed. For example,
                    // sizes of 10 GB and 5 GB plus one excluded 20 GB file give 15 GB.
                    restoreSizeNeeded += file.OriginalSize;
                }

                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider,
                    InstantBootParams.MainRestorePath, InstantBootParams.VhdRestorePath, restoreSizeNeeded);
            }

            #endregion
        }

        #region Main Restore Methods

        /// <summary>
        ///     Do Main Hyper-v restore operations
        /// </summary>
        protected override void MainRestoreOperations()
        {
            // Filled in by the metadata lookup below. A non-null value stops the restore before
            // any file is written.
            Exception vssException;
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Main restore operations...");
            // Reads the default VM GUID and the VSS metadata from the backup's guest OS extra
            // info. vssMetadata is kept for the post-restore step.
            defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                BackupHistoryEntry.GuestOsRestoreExtraInfo, Job.VirtualMachineSystemId, InstantBootParams.MainRestorePath,
                out vssMetadata, out vssException, Logger);

            // The metadata error is wrapped under a fixed error code with the original exception
            // as its inner exception.
            if (vssException != null)
                throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", vssException);

            // This abort check runs before the try block, so an abort here skips the failure
            // cleanup in the finally block.
            CheckControllerAbort();
            var success = false;

            try
            {
                L("MainRestoreOperations", "Instantiating instant boot provider of Session ID: " + InstantBootParams.InstantBootSessionId);

                // Get VM Disk Paths
                var vmDisks = ProviderFactory.InstantBootSessionProvider.GetSessionDetails(InstantBootParams.InstantBootSessionId).VmRestoreDisks;
                // vmDisks holds the instant boot disk paths. Each path is later used as a key into
                // the backup-to-destination map, so each must equal one of the backup file paths
                // built below.
                L("MainRestoreOperations", "VmDisksCount: " + vmDisks.Count());

                //start background restore
                L("MainRestoreOperations", "Starting background restore");

                Log(methodName, "Starting to process file list...");

                // Sets progress to the data-restore phase with no total yet.
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject);

                // Order the list and process all the config files first
                // This is important to ensure that we have the VirtualMachine object which can be used while processing the virtual disk files
                var orderedFileList = RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                // Where keeps the original order inside each group, so the config files come first
                // in their own order, followed by all other files in theirs.
                orderedFileList.AddRange(RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
                RestoreFileList = orderedFileList;

                var destFileList = new List<string>();
                var restoredVirtualDiskPathList = new Dictionary<string, string>();

                foreach (var file in RestoreFileList)
                {
                    CheckControllerAbort();
                    // The backup-side path is built from the backup folder, the file's directory
                    // identifier and its backup file name.
                    var returnFile = Paths.CombineMultiple(VmBackupFolder, file.DirectoryIdentifier,
                        file.BackupFileName);
                    //Get restore destination
                    var destFile = sharedRestoreOperations.GetDestFile(InstantBootParams, substitutions, returnFile,
                        file.SourceFilePath, newGuid, defaultGuid);

                    // Double quotes inside the paths are doubled so each path stays clearly
                    // delimited in the trace line.
                    L("MainRestoreOperations", "Adding mapping: \"{0}\" to \"{1}\"", returnFile.Replace("\"", "\"\""), destFile.Replace("\"", "\"\""));
                    // Dictionary.Add throws if the same backup path appears twice. The map is
                    // later used to find each disk's restored file for attaching and merging.
                    restoredVirtualDiskPathList.Add(returnFile, destFile);

                    destFileList.Add(destFile);
                    // Opens a log region for this file. The finally block below always closes it,
                    // even when the transfer throws.
                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName, null), "Processing restore of file: " + file.SourceFilePath);

                    try
                    {
                        Log(methodName, "Backup location = " + returnFile);
                        Log(methodName, "Restoring to = " + destFile);

                        ProgressObject.Current = 0;
                        ProgressObject.Total = 0;
                        ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";

                        // FileCurrent counts files processed so far. AllowAbort is turned off
                        // during each copy, while marquee mode shows activity with no byte counts.
                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        ProgressObject.CurrentFilePath = file.SourceFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject);

                        // A persistent temp folder is created only for delta-type files. For all
                        // other files an empty folder path goes into the descriptor.
                        var persistentTemporaryFolderProvider = SourceFileTypes.IsFileDeltaType(file.SourceFilePath) ?
                                ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp) : null;

                        // The descriptor carries the delta flag, version timestamp, treatment,
                        // password and the verification database in the backup folder. Delta and
                        // OTU decompression follow the checksum verification setting.
                        var dtDescriptor = DataTransferDescriptor.GetRestoreDescriptor(returnFile, destFile,
                            SourceFileTypes.IsFileDeltaType(file.SourceFilePath), file.VersionTimestamp, file.Treatment,
                            persistentTemporaryFolderProvider == null ? "" : persistentTemporaryFolderProvider.FolderPath, Password,
                            Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase),
                                isForConsoleOnly: false, decompressDeltaAndOTU: InstantBootParams.RestoreWithChecksumVerifications, providerTimestampProvider: ProviderFactory.PathTimestampProvider, log: Logger);

                        var dtProvider =
                            ProviderFactory.GetDataTransferProviderInstance(dtDescriptor);
                        // Progress events are handled by the same handler that the polling loop
                        // below feeds.
                        dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;
                        // Starts the transfer. Its outcome is read only through GetResult in the
                        // loop that follows.
                        dtProvider.ProcessFile(string.Empty);

                        BaseResult result;
                        // Polls once a second, forwarding progress and applying abort, pause or
                        // throttle each time. The loop repeats only while GetResult reports Pause,
                        // and any other value ends it.
                        do
                        {
                            Thread.Sleep(1000);
                            CommonDtProgressHandler(dtProvider.GetProgress());

                            result = dtProvider.GetResult();
                            CheckAbortPauseThrottle(dtProvider);
                        } while (result == BaseResult.Pause);

                        // Detaches the handler added above before acting on the result, so this
                        // provider raises no more events into the controller.
                        dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;
                        // Refreshes the connection to the backup folder after each file.
                        RestoreProvider.RefreshConnection(ProviderFactory.DriveProvider, VmBackupFolder);

                        switch (result)
                        {
                            case BaseResult.Success:
                                // Only files that finished successfully are recorded. This list
                                // drives the post-restore step and the file deletion on failure.
                                restoredFileList.Add(destFile);
                                if (persistentTemporaryFolderProvider != null)
                                    persistentTemporaryFolderProvider.Delete();
                                break;
                            case BaseResult.Failure:
                                // A failed transfer rethrows the provider's own exception, which
                                // ends the loop and leads to the failure cleanup.
                                throw dtProvider.GetException();
                            case BaseResult.Abort:
                                throw new OperationCanceledException();
                            default:
                                // Any result other than Success, Failure or Abort is treated as an
                                // error.
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName, null), "");
                    }
                }

                L("MainRestoreOperations", "Main restore done. Performing post restore operations");

                // Post-restore runs here, before the disks are attached. The PostRestoreDone flag
                // makes any later call return without doing anything.
                PostRestoreOperations();

                L("MainRestoreOperations", "All disk files have been restored. Will now open them and bind them to the live instant boot disks");
                // Binds each live instant boot disk to its restored file, found through the
                // backup-to-destination map. A disk with no entry in that map causes a
                // KeyNotFoundException.
                for (var i = 0; i < vmDisks.Length; i++)
                {
                    L("MainRestoreOperations", "Attaching file: {0}", vmDisks[i]);
                    ProviderFactory.InstantBootSessionProvider.AttachRestoreStream(InstantBootParams.InstantBootSessionId, null, null, restoredVirtualDiskPathList[vmDisks[i]], RestoreFileList, restoredVirtualDiskPathList, substitutions);
                }

                L("MainRestoreOperations", "Starting merge");
                // Switches progress to the merge phase. FileTotal is set to the number of instant
                // boot disks, and abort is allowed again.
                ProgressObject.CurrentSubOperationCode = "MERGING";
                ProgressObject.ShowMarquee = false;
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = vmDisks.Length;

                // Merge progress is reported on a fixed scale of one million. For example, a
                // fraction of 0.25 is shown as 250000.
                ProgressObject.Total = 1000000;
                ProgressObject.FileCurrent = 0;
                ProgressObject.AllowAbort = true;
                ProgressObject.ShowingCurrentInBytes = false;
                foreach (var disk in vmDisks)
                {
                    ProgressObject.FileCurrent++;
                    L("MainRestoreOperations", string.Format("Merging file {0} of {1}", ProgressObject.FileCurrent, ProgressObject.FileTotal));
                    ProgressObject.Current = 0;
                    SetProgressObject(ProgressObject);

                    DifferencingStream stream;
                    try
                    {
                        // Any exception from MergeVm is logged and replaced with a fixed error
                        // code, and the original is not attached to the new exception.
                        stream = ProviderFactory.InstantBootSessionProvider.MergeVm(InstantBootParams.InstantBootSessionId, null, restoredVirtualDiskPathList[disk], disk) as DifferencingStream;
                    }
                    catch (Exception ex)
                    {
                        L("MainRestoreOperations", ex, "An error occurred while starting the merge");
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_014");
                    }

                    // MergeVm's result is cast with "as", so a provider returning a stream of
                    // another type yields null here, not Stream.Null.
                    if (stream == null)
                    {
                        L("MainRestoreOperations", "stream was null");
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_014");
                    }

                    L("MainRestoreOperations", "Merge successfully started. Monitoring progress");
                    MergeProcessState state;
                    // Checks once a second for a pending abort, reads the merge state and updates
                    // progress. The loop stops as soon as the state is no longer Merging.
                    do
                    {
                        // On abort, progress is switched to ABORTING without further abort
                        // requests before the cancellation is thrown.
                        if (AbortPending)
                        {
                            L("MainRestoreOperations", "Abort detected");
                            ProgressObject.CurrentSubOperationCode = "ABORTING";
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = false;
                            SetProgressObject(ProgressObject);
                            throw new OperationCanceledException();
                        }

                        // The state is read before the progress value, so the final pass still
                        // reports progress for the state that ends the loop.
                        state = stream.MergeState;
                        // A MergeProgress of 0.375 becomes Current = 375000 against the total of
                        // 1000000.
                        ProgressObject.Current = (long)(stream.MergeProgress() * 1000000);
                        SetProgressObject(ProgressObject);

                        Thread.Sleep(1000);
                    } while (state == MergeProcessState.Merging);

                    // A merge error is raised under its own code with the merge exception
                    // attached.
                    if (state == MergeProcessState.Error)
                    {
                        L("MainRestoreOperations", stream.MergeException, "An error has occurred while the merge was in progress");
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_015", stream.MergeException);
                    }
                    // Any end state other than Error or Completed is raised under a separate code.
                    if (state != MergeProcessState.Completed)
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_016");

                    L("MainRestoreOperations", "Virtual disk was merged successfully");
                }

                ((InstantBootRetrospective)Job.OperationRetrospective).RestoreDestinationFiles = destFileList;
                // Set only after every file is copied and every disk is merged. Any exception
                // before this point leaves the flag false and triggers the cleanup below.
                success = true;
            }
            finally
            {
                ((InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
                // On failure, first removes a VM that was created under the new name and GUID,
                // then deletes each recorded file. Every cleanup error is logged and swallowed, so
                // the original exception still propagates.
                if (!success)
                {
                    try
                    {
                        //We know that at least some files were copied so let's make check if something was brought down...
                        var cimProvider = ProviderFactory.GetHyperVLocalHostEnvironmentProvider();
                        // The VM to look for is identified by the requested new name and the GUID
                        // made by this controller.
                        var vm = new Contracts.Data.Config.VirtualMachine
                        {
                            VirtualMachineName = InstantBootParams.NewRestoreVmName,
                            VirtualMachineSystemId = newGuid
                        };
                        // The VM is deleted only if the target host reports that it exists.
                        if (cimProvider.VirtualMachineExists(InstantBootParams.RestoreToHost, vm))
                        {
                            Log(methodName, "Deleting VM");
                            cimProvider.DeleteVirtualMachine(InstantBootParams.RestoreToHost, vm);
                            Log(methodName, "VM Deleted");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(methodName, "Exception while deleting VM", ex);
                    }

                    Log(methodName, "Restore Failure, deleting Files");
                    foreach (var f in restoredFileList)
                    {
                        Log(methodName, "Deleting: " + f);
                        try
                        {
                            // Each file is deleted separately, so one failed delete does not stop
                            // the others.
                            FileOp.SafeDelete(f);
                        }
                        catch (Exception ex)
                        {
                            Log(methodName, "Exception when deleting file", ex);
                        }
                    }
                }
                else
                {
                    // On success, each copied destination file is logged.
                    Log(methodName, "RestoreDirectory Success");

                    foreach (var f in restoredFileList)
                        Log(methodName, "Copied File: " + f);
                }
            }
        }

        private void dtProvider_DataTransferProgressEvent(object sender,
            DataTransferProgressEventArgs e)
        {
            // Events that carry no progress object are ignored.
            if (e.DataTransferProgress == null) return;
            CommonDtProgressHandler(e.DataTransferProgress);
        }

        #endregion

        #region PostRestore Methods

        /// <summary>
        ///     Do Hyper-V post restore operations
        /// </summary>
        protected override void PostRestoreOperations()
        {
            // Returns at once after the first call, so the post-restore work never runs twice.
            if (PostRestoreDone)
                return;

            PostRestoreDone = true;

            // The base class's post-restore work runs before the Hyper-V specific steps.
            base.PostRestoreOperations();
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Post restore operations...");

            Exception exception, vssException;
            // Passes the new GUID, VSS metadata, restored files, substitutions and VSS provider to
            // the shared helper. Errors come back through out parameters and are not thrown.
            sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, InstantBootParams, restoredFileList,
                       substitutions, vssRestoreProvider, out exception, out vssException);

            // A general post-restore error is recorded as a verification error, and the job
            // carries on.
            if (exception != null)
                AddErrorMessage(
                    ErrorMessageHandler.BuildFromException(DateTime.Now, exception, Job.ID, ErrorMessageOperationType.RestoreRetrospective,
                        ErrorMessageSeverity.VerificationError));

            // A VSS error is built as a verification error, then lowered to a warning, and the
            // warning icon is set.
            if (vssException != null)
            {
                var errorMessage =
                    ErrorMessageHandler.BuildFromException(DateTime.Now, vssException, Job.ID,
                        ErrorMessageOperationType.RestoreRetrospective, ErrorMessageSeverity.VerificationError);
                errorMessage.Severity = ErrorMessageSeverity.Warning;

                WarningIcon = true;
                AddErrorMessage(errorMessage);
            }
        }

        #endregion
    }
}
