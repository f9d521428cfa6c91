/*
 * Restores a Hyper-V virtual machine from an offsite backup by overriding three steps of a base
 * secondary restore controller. PlatformSpecificCalls runs first: it creates the shared restore
 * helper and the restore and VSS providers, checks OS compatibility, settles the main and VHD
 * restore paths and may check free space. RestoreFiles puts configuration files first, maps every
 * backup file to a destination, and passes all targets to one deduplicated RestoreVm call; if that
 * fails, it deletes the files already restored. PostOffsiteRestoreOperations finishes through the
 * shared helper. Backups from a Windows Server 2016 host use restoreMappings2016, while the others
 * use GUID substitution through newGuid, defaultGuid and the VSS metadata string.
 */
namespace Lannoto.Providers.ControllersV7.OffsiteControllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Streams;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.DataTransfer;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Jobs.OperationParameters;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.VSS;
    using Lannoto.Contracts.OffsiteServer.Interfaces;
    using Lannoto.Providers.ControllersV5;
    using Lannoto.Providers.ControllersV7.Helpers;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Providers;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Providers.HyperV;
    using Lannoto.Resources.Strings;
    using Exception = System.Exception;

    /// <summary>
    /// Instance fields carry state from one override to the next, so sharedRestoreOperations,
    /// RestoreProvider and vssRestoreProvider stay null until PlatformSpecificCalls has run.
    /// </summary>
    public class HyperVSecondaryRestoreController : BaseSecondaryRestoreController
    {
        private const bool skipCorruption = true;
        /// <summary>
        /// Built in RestoreFiles as a stable partition with configuration files first, then
        /// assigned back to RestoreData.RestoreFileList.
        /// </summary>
        private List<BackupFile> sortedFileList;
        /// <summary>
        /// Set only for backups not from a Windows Server 2016 host, from the VSS metadata
        /// provider, and passed together with newGuid to GetDestFile.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Reset in PlatformSpecificCalls, filled by reference in RestoreFiles, and read by
        /// PostRestoreMethods.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Generated once per controller in uppercase form; it names the VSS restore provider
        /// instance and is the replacement GUID when destination paths are built.
        /// </summary>
        private readonly string newGuid;

        // used in case of a remap or copy restore
        private readonly SortedList<string, string> substitutions;

        /// <summary>
        /// Passed to RestoreVm as the list of restored files. Afterwards its entries are logged on
        /// success, deleted on failure, and handed to PostRestoreMethods.
        /// </summary>
        private readonly List<string> restoredFileList;

        // used only in case of 2016 Hyper-V restore
        private readonly SortedList<string, string> restoreMappings2016;

        // shared code between OffsiteServer and Manager
        private SharedRestoreOperations sharedRestoreOperations;

        /// <summary>
        /// Created in PlatformSpecificCalls only after the main restore path is final; it is used
        /// for the free-space check and after the restore.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;

        /// <summary>
        /// Assigned at the start of PlatformSpecificCalls and used there for every location and
        /// compatibility check.
        /// </summary>
        protected IRestoreProvider RestoreProvider;

        /// <summary>
        /// The collections and the GUID are created here, so they exist before any override runs
        /// and stay the same objects for the controller's whole life.
        /// </summary>
        public HyperVSecondaryRestoreController(Lannoto.Contracts.Data.Jobs.Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            this.newGuid = Guid.NewGuid().ToString().ToUpper();
            this.substitutions = new SortedList<string, string>();
            this.restoredFileList = new List<string>();
            this.restoreMappings2016 = new SortedList<string, string>();
        }

        /// <summary>
        /// Order matters: the restore provider must exist before the checks, the main path is
        /// settled before the VHD path (which may copy it), and the VSS provider is built from the
        /// settled main path before the free-space check uses it.
        /// </summary>
        protected override void PlatformSpecificCalls()
        {
            this.sharedRestoreOperations = new SharedRestoreOperations(this.Job, this.ProviderFactory, this.Logger);
            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Starting Platform Specific Calls");

            this.RestoreProvider = this.ProviderFactory.GetIRestoreProvider(
                this.VmBackupFolder,
                this.OffsiteRestoreParameters.RestoreFromLocation,
                this.Logger,
                this.TemporaryFolderProvider.FolderPath);

            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                string.Format(
                    "RestoreProvider retrieved. VmBackupFolder: {0}, RestoreFromLocation: {1} ",
                    this.VmBackupFolder,
                    this.OffsiteRestoreParameters.RestoreFromLocation));

            HostOperatingSystemType backupOperatingSystem = this.RestoreData.BackupHistory.HostOperatingSystem;   // === OS version of backed up VM which we are restoring
            // Starts at 0 and stays 0 if the OS lookup throws; the exception is only traced, and
            // the compatibility check below still runs with that value.
            HostOperatingSystemType thisOperatingSystem = 0;   // == OS version this code is running on
            try
            {
                thisOperatingSystem = this.ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                this.Logger.Trace(
                    this,
                    MethodInfo.GetCurrentMethod(),
                    "Cannot get OS details - HostOperatingSystem in backup history will be empty",
                    ex);
            }

            // Compares the running OS with the backup's host OS; this method reads no result, so
            // any rejection must come from the provider itself.
            this.RestoreProvider.CheckVersionCompatibility(thisOperatingSystem, backupOperatingSystem);
            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Version Compatibility checked");

            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                string.Format("MainRestorePath: {0}", this.OffsiteRestoreParameters.MainRestorePath));
            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                string.Format("VhdRestorePath: {0}", this.OffsiteRestoreParameters.VhdRestorePath));

            // The comparison happens before either path is rewritten and ignores case, so "D:\VMs"
            // and "d:\vms" count as a match.
            bool match = this.OffsiteRestoreParameters.MainRestorePath.Equals(
                this.OffsiteRestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);

            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                string.Format("Path {0}", match ? "matches" : "does not match"));

            // CheckRestoreLocation returns the path to use for the new VM name, and that result
            // replaces the parameter.
            this.OffsiteRestoreParameters.MainRestorePath = this.RestoreProvider.CheckRestoreLocation(
                this.OffsiteRestoreParameters.MainRestorePath,
                this.OffsiteRestoreParameters.NewRestoreVmName);

            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                string.Format(
                    "MainRestorePath set to: {0}",
                    this.OffsiteRestoreParameters.MainRestorePath));

            // When the two paths matched, the VHD path takes the already checked main path rather
            // than being checked a second time.
            this.OffsiteRestoreParameters.VhdRestorePath = match
                                                               ? this.OffsiteRestoreParameters.MainRestorePath
                                                               : this.RestoreProvider.CheckRestoreLocation(
                                                                   this
                                                                       .OffsiteRestoreParameters
                                                                       .VhdRestorePath,
                                                                   this
                                                                       .OffsiteRestoreParameters
                                                                       .NewRestoreVmName);

            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                string.Format(
                    "VhdRestorePath set to: {0}",
                    this.OffsiteRestoreParameters.VhdRestorePath));

            // Cleared before RestoreFiles fills it by reference, so PostRestoreMethods never sees
            // text from an earlier run of this controller.
            this.vssMetadata = "";

            // All source paths are taken, including files marked Excluded; only the free-space sum
            // below filters those out.
            var allRestoreSources = this.RestoreData.RestoreFileList
                .Select(restoreFile => restoreFile.SourceFilePath)
                .ToList();

            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                string.Format(
                    "{0} restore source paths found",
                    allRestoreSources.Count));

            // Runs with both settled paths and every original source path.
            this.RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(
                allRestoreSources,
                this.OffsiteRestoreParameters.MainRestorePath,
                this.OffsiteRestoreParameters.VhdRestorePath);
            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                "Restore Location Child of Original Restore Location Completed");

            // Get easy to recognize log file
            string vssLogName = this.ProviderFactory.GetVssLogPath("OFFRESTORE");
            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Vss log file to use = " + vssLogName);
            this.vssRestoreProvider = this.ProviderFactory.GetVssRestoreProviderInstance(
                this.newGuid,
                this.OffsiteRestoreParameters.MainRestorePath,
                vssLogName,
                this.Logger);
            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "VSS Restore Provider Retrieved");

            // The free-space check is skipped when the parameter flag is set or when the override
            // file exists in the profile's override folder parent.
            if (!this.OffsiteRestoreParameters.FreeSpaceOverride &&
                !FileOp.Exists(
                        Paths.Combine(
                            this.ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                            FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                this.Logger.Trace(
                    this,
                    MethodInfo.GetCurrentMethod(),
                    "FreeSpaceOverride is false. Calculating Sum Original Size");

                // Only files that are not excluded count: for files of 10, 20 and 5 GB with the 5
                // GB one excluded, 30 GB is passed on.
                var sumOriginalSize = this.RestoreData.RestoreFileList
                       .Where(file => file.Excluded == false)
                       .Sum(file => file.OriginalSize);

                this.RestoreProvider.CheckFreeSpace(
                    this.ProviderFactory.DriveProvider,
                    this.vssRestoreProvider,
                    this.OffsiteRestoreParameters.MainRestorePath,
                    this.OffsiteRestoreParameters.VhdRestorePath,
                    sumOriginalSize);
                this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Check Free Space completed");
            }

            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Platform Specific Completed");
        }

        /// <summary>
        /// Switches progress to a marquee that cannot be aborted, then runs the post-restore step
        /// for the backup's host OS.
        /// </summary>
        protected override void PostOffsiteRestoreOperations()
        {
            this.Logger.Trace(
                this,
                MethodInfo.GetCurrentMethod(),
                "Post offsite restore operations...");

            // Show "long operation" screen
            this.ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.FileTotal = 0;
            this.SetProgressObject(this.ProgressObject);

            string memberName = MethodInfo.GetCurrentMethod().Name;
            this.Log(memberName, "Post restore operations...", null);

            // These two out strings receive the results of the 2016 call and are never read.
            string _;
            string __;
            if (this.RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
            {
                this.sharedRestoreOperations.PostRestoreOperations2016(
                    this.restoreMappings2016,
                    this.OffsiteRestoreParameters,
                    out _,
                    out __);
            }
            else
            {
                Exception e;
                Exception warningException;
                // Uses the state built earlier: newGuid, the VSS metadata filled in RestoreFiles,
                // the restored files, the GUID substitutions and the VSS provider.
                this.sharedRestoreOperations.PostRestoreMethods(
                    this.newGuid,
                    this.vssMetadata,
                    this.OffsiteRestoreParameters,
                    this.restoredFileList,
                    this.substitutions,
                    this.vssRestoreProvider,
                    out e,
                    out warningException);
                // A returned error is recorded as a Medium-severity restore message; it is not
                // thrown.
                if (e != null)
                {
                    this.AddErrorMessage(
                        ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            e,
                            this.Job.ID,
                            ErrorMessageOperationType.Restore,
                            ErrorMessageSeverity.Medium,
                            false));
                }

                if (warningException != null)
                {
                    // The warning is built at Medium severity and then lowered to Low, and the
                    // warning icon is set before the message is added.
                    ErrorMessage warningErrorMessage =
                        ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            warningException,
                            this.Job.ID,
                            ErrorMessageOperationType.Restore,
                            ErrorMessageSeverity.Medium,
                            false);

                    warningErrorMessage.Severity = ErrorMessageSeverity.Low;
                    this.WarningIcon = true;
                    this.AddErrorMessage(warningErrorMessage);
                }
            }
        }

        /// <summary>
        /// Forwards deduplication progress to the controller's progress object; it is subscribed
        /// only while RestoreFiles runs the transfer.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            this.SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Builds one target descriptor per backup file and restores them all in one RestoreVm
        /// call; the outer finally either logs the files restored or deletes them.
        /// </summary>
        protected override void RestoreFiles()
        {
            System.Exception e = null;
            string memberName = MethodInfo.GetCurrentMethod().Name;
            this.Log(memberName, "Entered RestoreFiles...", null);

            // For backups not from a 2016 host, the default GUID and the VSS metadata are read
            // first. A failure here is wrapped with exception code 002 and thrown before the try,
            // so no cleanup runs.
            if (this.RestoreData.BackupHistory.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016)
            {
                // get the newly backedup VM Guid so we can replace it with new Guid, or at least in restore location the VM can have different name set by user
                // IMPORTANT: VHD files are backed up with the new GUID, so use the name
                // created when the session was created to build the restore path for the VHDs.
                this.defaultGuid = this.ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                    this.RestoreData.BackupHistory.GuestOsRestoreExtraInfo,
                    this.Job.VirtualMachineSystemId,
                    this.OffsiteRestoreParameters.MainRestorePath,
                    ref this.vssMetadata,
                    ref e,
                    this.Logger);
                if (e != null)
                {
                    throw new Exception(
                        ExceptionCodes.HYPERVOFFSITERESTORECONTROLLER_002.AddExceptionCode(), e);
                }
            }

            // Honors an abort request before any file work starts.
            this.CheckControllerAbort();
            bool wasSuccessfulRestore = false;
            try
            {
                this.Log(memberName, "Starting to process file list...", null);
                // Keeps the original order within each group: files [disk1, config, disk2] become
                // [config, disk1, disk2].
                this.sortedFileList =
                    (from backupFile in this.RestoreData.RestoreFileList
                     where SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)
                     select backupFile).ToList();

                this.sortedFileList.AddRange(
                    from backupFile in this.RestoreData.RestoreFileList
                    where !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)
                    select backupFile);

                // The ordered list replaces the original, so the 2016 count and the loop below
                // both use it.
                this.RestoreData.RestoreFileList = this.sortedFileList;

                this.ProgressObject.CurrentSubOperationCode = OperationCodes.ProcessingData;
                this.ProgressObject.Total = 0;
                this.ProgressObject.FileTotal = this.sortedFileList.Count;
                this.SetProgressObject(this.ProgressObject);

                var restore = new SecondaryRestore(this.Telemetry) { Progress = this.ProgressObject };

                var targetRestoreProvider = this.GetSecondaryTargetRestoreProvider();

                var targetDescriptors = new List<Lannoto.Providers.Deduplication.Contracts.TargetDescriptor>();

                restore.Progress = this.ProgressObject;
                // Subscribed here and removed in the inner finally, so the handler does not
                // outlive this call.
                restore.ProgressEvent += this.OnProgressEvent;

                // A 2016 backup must contain one or two VM files as counted by IsHyperV2016VmFile.
                // A count of 0 or 3 throws code 003 with the count appended after the delimiter,
                // and the outer cleanup then runs.
                if (this.RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
                {
                    // check there are up to 2 VM files ( .VMRS, .VMCX, but not .VMGS ) and store in local var
                    int countBootVmFiles = this.RestoreData.RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016VmFile(x.PlatformFilePath));

                    if (countBootVmFiles < 1 || countBootVmFiles > 2)
                    {
                        throw new Exception(string.Concat(ExceptionCodes.HYPERVOFFSITERESTORECONTROLLER_003.AddExceptionCode(), ExceptionCodes.ExceptionCodesDelimiter, countBootVmFiles));
                    }
                }

                // Each file gets an abort check and a destination path before its descriptor is
                // added.
                foreach (BackupFile restoreFile in this.RestoreData.RestoreFileList)
                {
                    this.CheckControllerAbort();
                    string destFile;
                    if (this.RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
                    {
                        // build destination
                        destFile = this.sharedRestoreOperations.GetDestFile2016(
                            this.OffsiteRestoreParameters,
                            this.restoreMappings2016,
                            restoreFile.SourceFilePath,
                            restoreFile.PlatformFilePath);
                    }
                    else
                    {
                        // build destination
                        destFile = this.sharedRestoreOperations.GetDestFile(
                            this.OffsiteRestoreParameters,
                            this.substitutions,
                            restoreFile.SourceFilePath,
                            restoreFile.SourceFilePath,
                            this.newGuid,
                            this.defaultGuid);
                    }

                    if (this.RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
                    {
                        // A 2016 disk descriptor carries a stream factory built from the file's
                        // size, block size, sector size and identifier; the stored sector size is
                        // cast to the VHD sector size type.
                        if (SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))   // must be run in backup OS so we get correct value of restoreFile.SourceFilePath
                        {
                            var sectorSize = (VirtualDiskStream.VhdSectorSize)restoreFile.VHDSectorSize;
                            targetDescriptors.Add(
                                new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(
                                    restoreFile.SourceFilePath,
                                    destFile,
                                    restoreFile.FinalSize,
                                    path => this.sharedRestoreOperations.Get2016Stream(
                                path,
                                restoreFile.FinalSize,
                                restoreFile.VHDBlockSize,
                                sectorSize,
                                restoreFile.VHDIdentifier)));
                        }
                        else
                        {
                            // Other 2016 files use PlatformFilePath as the source, whereas hosts
                            // other than 2016 use SourceFilePath.
                            targetDescriptors.Add(new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(restoreFile.PlatformFilePath, destFile, restoreFile.FinalSize));
                        }
                    }
                    else
                    {
                        targetDescriptors.Add(new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(restoreFile.SourceFilePath, destFile, restoreFile.FinalSize));
                    }
                }

                try
                {
                    // Abort is allowed and the marquee turned off only for the data transfer
                    // itself.
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = false;
                    this.SetProgressObject(this.ProgressObject);

                    // Sandbox restores pass no corruption callback, so corruption raises no
                    // warning there; the limit on corrupted blocks comes from configuration.
                    var restoreContext = new RestoreContext(
                        new ConfigurationProvider(this.ProviderFactory.ProfileFolderProvider, this.Logger).MaximumCorruptedBlocks,
                        this.OffsiteRestoreParameters.SandboxRestore ? null : new Action(this.AddCorruptionWarning));

                    // The control events forward state changes to DataTransferProgressEvent and
                    // are disposed as soon as RestoreVm returns or throws.
                    using (var controlEvents = new ControlEvents(this, this.RestoreDescriptor.Logger))
                    {
                        controlEvents.StateChange += this.DataTransferProgressEvent;

                        this.Logger.Trace(
                            this,
                            MethodInfo.GetCurrentMethod(),
                            "Starting VM Offsite Restore");
                        // The argument after the restore context is true for every host other than
                        // Windows Server 2016.
                        restore.RestoreVm(
                            targetRestoreProvider,
                            this.RestoreDescriptor,
                            this.DedupConfigProvider,
                            targetDescriptors.ToArray(),
                            this.restoredFileList,
                            controlEvents,
                            this.TemporaryFolderProvider,
                            this.OffsiteRestoreParameters.SandboxRestore,
                            false,
                            restoreContext,
                            this.RestoreData.BackupHistory.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016,
                            true);
                        this.Logger.Trace(
                            this,
                            MethodInfo.GetCurrentMethod(),
                            "VM Restored successfully");
                    }

                    // Set only when RestoreVm returned without throwing; every later branch
                    // depends on this flag.
                    wasSuccessfulRestore = true;
                }
                catch (Exception exception)
                {
                    this.Logger.Trace(
                        this,
                        MethodInfo.GetCurrentMethod(),
                        "Failed restore VM",
                        exception.Unwrap());
                    // On failure the Bus is disposed if present, and the exception is rethrown
                    // with its original stack.
                    this.Bus?.Dispose();
                    throw;
                }
                finally
                {
                    restore.ProgressEvent -= this.OnProgressEvent;
                    // The target provider is disposed when there is no Bus or after a successful
                    // restore; after a failure with a Bus it is left to the Bus disposal above.
                    if (this.Bus == null || (wasSuccessfulRestore && targetRestoreProvider != null))
                    {
                        targetRestoreProvider?.Dispose();
                    }
                }
            }
            finally
            {
                // The outer finally runs for any failure inside the try, including the 2016 count
                // check and errors while building descriptors.
                if (wasSuccessfulRestore)
                {
                    this.Log(memberName, "RestoreDirectory Success", null);
                    foreach (string file in this.restoredFileList)
                    {
                        this.Log(memberName, "Copied File: " + file, null);
                    }
                }
                else
                {
                    this.Log(
                        memberName,
                        "Restore Failure, deleting Files",
                        null);

                    foreach (string file in this.restoredFileList)
                    {
                        this.Log(memberName, "Deleting: " + file, null);
                        // Each deletion has its own try, so one file that cannot be deleted does
                        // not stop the rest from being removed.
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception ex)
                        {
                            this.Log(memberName, "Exception when deleting file", ex);
                        }
                    }
                }
            }
        }
    }
}
