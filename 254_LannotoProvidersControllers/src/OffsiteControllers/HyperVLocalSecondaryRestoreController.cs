/*
 * Restores a Hyper-V virtual machine from a secondary store onto the local host, building on
 * LocalSecondaryRestoreController. PlatformSpecificCalls checks version compatibility, settles the
 * main and VHD restore paths, gets the VSS restore provider and checks free space. RestoreFiles
 * maps each backed-up file to a destination and streams the whole entity through
 * SecondaryRestoreOperation. PostOffsiteRestoreOperations then finishes the VM on the host. Hosts
 * on Windows Server 2016 or later use restoreMappings2016, while older hosts use newGuid,
 * defaultGuid, vssMetadata, substitutions and restoredFileList. sharedRestoreOperations is only
 * created in PlatformSpecificCalls, and the mappings and substitutions are filled in RestoreFiles,
 * so both must run before PostOffsiteRestoreOperations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    public class HyperVLocalSecondaryRestoreController : LocalSecondaryRestoreController
    {
        public HyperVLocalSecondaryRestoreController(Job job, Contracts.Interfaces.IProviderFactory providerFactory,
            ILogProvider logProvider) : base(job, providerFactory, logProvider)
        {
            // One upper-case GUID per controller instance. The same value goes to the VSS restore
            // provider, to GetDestFile and to PostRestoreMethods, so all of them see one
            // identifier.
            this.newGuid = Guid.NewGuid().ToString().ToUpper();
            this.substitutions = new SortedList<string, string>();
            this.restoredFileList = new List<string>();
            this.restoreMappings2016 = new SortedList<string, string>();
        }

        /// <summary>
        /// Set only on pre-2016 hosts, from GetAutorecoverSnapshotDefaultGuid in RestoreFiles. On
        /// 2016+ hosts it stays null and is not read.
        /// </summary>
        private string defaultGuid;

        private HyperVSharedRestoreOperations sharedRestoreOperations;

        /// <summary>
        /// Reset to empty in PlatformSpecificCalls. On pre-2016 hosts it is filled through the out
        /// parameter in RestoreFiles and read by PostRestoreMethods.
        /// </summary>
        private string vssMetadata;

        private IVssRestoreProvider vssRestoreProvider;

        private readonly string newGuid;

        /// <summary>
        /// Filled by GetDestFile on pre-2016 hosts and passed on to PostRestoreMethods.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Gets destination paths only after RestoreEntity succeeds. It serves as the list of files
        /// to delete or report in the cleanup of RestoreFiles.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Filled by GetDestFile2016 during RestoreFiles and read by PostRestoreOperations2016 on
        /// 2016+ hosts.
        /// </summary>
        private readonly SortedList<string, string> restoreMappings2016;
        protected IRestoreProvider RestoreProvider;

        protected override void PlatformSpecificCalls()
        {
            //Restore Host Specific code
            this.sharedRestoreOperations = new HyperVSharedRestoreOperations(this.Job.VirtualMachineSystemId,
                this.ProviderFactory.HyperVConfigParser,
                this.ProviderFactory.VhdUtilities,
                this.ProviderFactory.ProfileFolderProvider, this.Logger);

            Tracer.Info("Starting Platform Specific Calls");
            this.RestoreProvider = this.ProviderFactory.GetIRestoreProvider();
            Tracer.Info(string.Format("RestoreProvider retrieved.  RestoreFromLocation: {0} ",
                (this.OffsiteRestoreParameters as RestoreParameters).RestoreFromLocation));

            // Stays 0 if the OS query throws. CheckVersionCompatibility is still called with that
            // value rather than stopping the restore.
            HostOperatingSystemType hostOperatingSystem = 0;
            //Lannoto 198: Ensure required elements are in place
            try
            {
                // Gathering this information is problematic, anytime we fail to retrieve it we log the error and continue on
                hostOperatingSystem = this.ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception e)
            {
                Tracer.Warn(
                    "Cannot get OS details - HostOperatingSystem in backup history will be empty",
                    e);
            }

            this.RestoreProvider.CheckVersionCompatibility(hostOperatingSystem, this.RestoreData.BackupHistory);
            Tracer.Info("Version Compatibility checked");

            Tracer.Info("MainRestorePath: " + (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath +
                        ", VhdRestorePath: " + (this.OffsiteRestoreParameters as RestoreParameters).VhdRestorePath);

            // Compared before CheckRestoreLocation rewrites MainRestorePath, so the test sees the
            // paths the user gave. For example, "D:\VMs" and "d:\vms" match, and VhdRestorePath
            // then just reuses the checked main path instead of being checked a second time.
            var useMainForVhd =
                (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath.Equals(
                    (this.OffsiteRestoreParameters as RestoreParameters).VhdRestorePath,
                    StringComparison.OrdinalIgnoreCase);

            Tracer.Info("Path " + (useMainForVhd ? "matches" : "does not match"));

            // Lannoto 198: Ensure required elements are in place
            (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath =
                this.RestoreProvider.CheckRestoreLocation(
                    (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath,
                    (this.OffsiteRestoreParameters as RestoreParameters).NewRestoreVmName);

            Tracer.Info("MainRestorePath set to: " + (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath);

            (this.OffsiteRestoreParameters as RestoreParameters).VhdRestorePath = !useMainForVhd
                ? this.RestoreProvider.CheckRestoreLocation(
                    (this.OffsiteRestoreParameters as RestoreParameters).VhdRestorePath,
                    (this.OffsiteRestoreParameters as RestoreParameters).NewRestoreVmName)
                : (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath;

            Tracer.Info("VhdRestorePath set to: " + (this.OffsiteRestoreParameters as RestoreParameters).VhdRestorePath);

            // Pre-2016 hosts overwrite this later in RestoreFiles. On 2016+ hosts it stays empty.
            this.vssMetadata = "";

            var restoreSourcePaths =
                this.RestoreData.RestoreFileList.Select(restoreFile => restoreFile.SourceFilePath).ToList();

            Tracer.Info(string.Format("{0} restore source paths found", restoreSourcePaths.Count));

            // Receives the final, already checked main and VHD paths together with every source
            // path in the restore list, including excluded ones.
            this.RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(restoreSourcePaths,
                (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath,
                (this.OffsiteRestoreParameters as RestoreParameters).VhdRestorePath);

            Tracer.Info("Restore Location Child of Original Restore Location Completed");

            var vssLogPath = this.ProviderFactory.GetVssLogPath("OFFRESTORE");
            Tracer.Info("Vss log file to use = " + vssLogPath);

            // Created with the final MainRestorePath, which means it must come after
            // CheckRestoreLocation. CheckFreeSpace below uses it as well.
            this.vssRestoreProvider = this.ProviderFactory.GetVssRestoreProviderInstance(this.newGuid,
                (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath, vssLogPath, this.Logger);

            Tracer.Info("VSS Restore Provider Retrieved");

            // The free-space check is skipped when the job asks for an override or when the
            // override file exists under OverrideFolderParent.
            if (!(this.OffsiteRestoreParameters as RestoreParameters).FreeSpaceOverride &&
                !FileOp.Exists(
                    Paths.Combine(this.ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                        FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                Tracer.Info("FreeSpaceOverride is false. Calculating Sum Original Size");
                // Only files that are not excluded count. For example, files of 10, 2 and 5 GB
                // with the 5 GB one excluded give 12 GB, which is checked against both restore
                // paths.
                var sumOriginalSize =
                    this.RestoreData.RestoreFileList.Where(file => !file.Excluded).Sum(file => file.OriginalSize);
                this.RestoreProvider.CheckFreeSpace(this.ProviderFactory.DriveProvider, this.vssRestoreProvider,
                    (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath,
                    (this.OffsiteRestoreParameters as RestoreParameters).VhdRestorePath, sumOriginalSize);

                Tracer.Trace("Check Free Space completed");
            }

            Tracer.Info("Platform Specific Completed");
        }

        protected override void PostOffsiteRestoreOperations()
        {
            Tracer.Info("Post offsite restore operations...");

            // During post-restore work the progress shows a marquee, cannot be aborted and reports
            // no file count.
            this.ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.FileTotal = 0;
            SetProgressObject(this.ProgressObject);

            // Lannoto 571: Hyper-V on Server 2016 uses new code
            if (OSHelpers.IsWindowsServer2016OrLater(this.RestoreData.BackupHistory.HostOperatingSystem))
            {
                // Both exceptions reported by the 2016 path are discarded, so nothing from it
                // reaches the job's error messages.
                this.sharedRestoreOperations.PostRestoreOperations2016(
                    this.ProviderFactory.GetHyperVRestoreImportProvider(this.Logger), this.restoreMappings2016,
                    this.OffsiteRestoreParameters as RestoreParameters, out var _, out var _);
            }
            else
            {
                Exception ignoredError;
                Exception unimportantWarning;
                this.sharedRestoreOperations.PostRestoreMethods(this.newGuid, this.vssMetadata,
                    this.OffsiteRestoreParameters as RestoreParameters, this.restoredFileList, this.substitutions,
                    this.vssRestoreProvider, out ignoredError, out unimportantWarning);
                // An ignored error is recorded as an Error-severity message but does not stop the
                // restore.
                if (ignoredError != null)
                {
                    AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ignoredError, this.Job.ID,
                        ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Error));
                }

                if (unimportantWarning != null)
                {
                    // Large VM restore tests on VHDX's where information was sometimes left unreset in the dedicon dll results in this warning indicating the reset value was not changed
                    // This doesn't appear to leave the VM in a bad state nor does it impact the booting of the VM.
                    ErrorMessage warning = BuildWarningMessageAndSetIcon(unimportantWarning);
                    AddErrorMessage(warning);
                }
            }
        }

        /// <summary>
        /// Builds the message with Error severity, lowers it to Warning and sets WarningIcon, so
        /// the job shows a warning state. Both the post-restore warning and the
        /// failed-restore-with-kept-data case use it.
        /// </summary>
        private ErrorMessage BuildWarningMessageAndSetIcon(Exception additionalWarning)
        {
            ErrorMessage warning = ErrorMessageHandler.BuildFromException(DateTime.Now, additionalWarning, Job.ID,
                ErrorMessageOperationType.RestoreError,
                ErrorMessageSeverity.Error);
            warning.Severity = ErrorMessageSeverity.Warning;
            WarningIcon = true;
            return warning;
        }

        /// <summary>
        /// Forwards deduplication progress to the shared progress object.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        protected override void RestoreFiles()
        {
            Tracer.Info("Restoring files");
            // Only pre-2016 hosts need the autorecover snapshot default GUID and VSS metadata. Any
            // failure to read them ends the restore under a fixed error code, wrapping the
            // original exception.
            if (!OSHelpers.IsWindowsServer2016OrLater(this.RestoreData.BackupHistory.HostOperatingSystem))
            {
                this.defaultGuid =
                    this.ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                        this.RestoreData.BackupHistory.GuestOsRestoreExtraInfo, this.Job.VirtualMachineSystemId,
                        (this.OffsiteRestoreParameters as RestoreParameters).MainRestorePath,
                        out this.vssMetadata, out var metaDataGetException);

                if (metaDataGetException != null)
                {
                    throw new Exception(
                        "ALTERR_HYPERVOFFSITERESTORECONTROLLER_002",
                        metaDataGetException);
                }
            }

            CheckControllerAbort();

            var restoreResult = false;

            try
            {
                Tracer.Info("Sorting file list");
                // OrderBy is stable, so config files come first and every other file keeps its
                // relative order. For example, [disk1, config, disk2] becomes [config, disk1,
                // disk2].
                this.RestoreData.RestoreFileList =
                    this.RestoreData.RestoreFileList.OrderBy(backupFile =>
                        SourceFileTypes.IsConfigFile(backupFile.SourceFilePath) ? 0 : 1).ToList();

                this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                this.ProgressObject.Total = 0;
                this.ProgressObject.FileTotal = this.RestoreData.RestoreFileList.Count;
                SetProgressObject(this.ProgressObject);

                var descriptors = new List<ITargetDescriptor>();

                if (OSHelpers.IsWindowsServer2016OrLater(this.RestoreData.BackupHistory.HostOperatingSystem))
                {
                    // On 2016+ hosts between one and three files must match
                    // IsHyperV2016OrLaterVmFile. Any other count throws before any data is
                    // written, with the count appended after the "|^|" separator.
                    var vhdxCount = RestoreData.RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016OrLaterVmFile(x.PlatformFilePath));

                    if (vhdxCount < 1 || vhdxCount > 3)
                        throw new Exception("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003" + "|^|" + vhdxCount);
                }

                foreach (var restoreFile in this.RestoreData.RestoreFileList)
                {
                    CheckControllerAbort();

                    string destFile;

                    // Lannoto 571: Hyper-V on Server 2016 uses new code
                    if (OSHelpers.IsWindowsServer2016OrLater(this.RestoreData.BackupHistory.HostOperatingSystem))
                    {
                        // GetDestFile2016 records the mapping in restoreMappings2016 for use in
                        // PostRestoreOperations2016.
                        destFile = this.sharedRestoreOperations.GetDestFile2016(
                            this.OffsiteRestoreParameters as RestoreParameters,
                            this.restoreMappings2016, restoreFile.SourceFilePath, restoreFile.PlatformFilePath);
                    }
                    else
                    {
                        // The source path is passed twice and the pre-2016 GUIDs are supplied, so
                        // substitutions can be built for post-restore use.
                        destFile = this.sharedRestoreOperations.GetDestFile(
                            this.OffsiteRestoreParameters as RestoreParameters,
                            this.substitutions, restoreFile.SourceFilePath, restoreFile.SourceFilePath, this.newGuid,
                            this.defaultGuid);
                    }

                    // Lannoto 366: If this VM was restored from a 2008/2008R2 host and is a VHDX/avhdx, path will be 'physical' path (prefixed with '?') and this is running on a 2012+ host
                    // we hit this issue. Work around this. This behaviour is fixed in 2016+ hosts.
                    if (OSHelpers.IsWindowsServer2016OrLater(this.RestoreData.BackupHistory.HostOperatingSystem) &&
                        SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                    {
                        // On 2016+ hosts a disk file is keyed by its SourceFilePath. It gets a
                        // stream factory built from its final size, block size, sector size and
                        // identifier, so the disk is written through Get2016Stream rather than as
                        // a plain file.
                        descriptors.Add(new TargetDescriptor(restoreFile.SourceFilePath, destFile,
                            restoreFile.FinalSize,
                            path => SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize,
                                restoreFile.VHDBlockSize,
                                restoreFile.VHDSectorSize, this.Logger, restoreFile.VHDIdentifier)));
                    }
                    else
                    {
                        // All other files are keyed by PlatformFilePath and use the default
                        // destination stream.
                        descriptors.Add(new TargetDescriptor(restoreFile.PlatformFilePath, destFile,
                            restoreFile.FinalSize));
                    }
                }

                try
                {
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = false;
                    SetProgressObject(ProgressObject);

                    // Sandbox restores pass no corruption callback, so corrupted blocks up to
                    // MaximumCorruptedBlocks raise no corruption warning for them.
                    var context = new RestoreContext(this.RestoreControllerOptions.MaximumCorruptedBlocks,
                        (this.OffsiteRestoreParameters as RestoreParameters).SandboxRestore ? null : (Action)AddCorruptionWarning);

                    ControlEvents controlEvents = null;
                    try
                    {
                        // Listen to the events
                        controlEvents = new ControlEvents(this, this.RestoreDescriptor.Logger);
                        // Data-transfer state changes are routed to DataTransferProgressEvent for
                        // as long as the entity restore runs.
                        controlEvents.StateChange += DataTransferProgressEvent;

                        Tracer.Info("Starting Entity Offsite Restore");
                        // For each source file, OpenDestinationStream looks up the matching
                        // descriptor to open its destination. Any failure here skips the AddRange
                        // below, so restoredFileList does not change.
                        this.SecondaryRestoreOperation.RestoreEntity(
                            sourceFile => this.OpenDestinationStream(sourceFile, descriptors), false, false);

                        // only add targets to restored list (so they can be undone if we fail) if we successfully restored
                        restoredFileList.AddRange(descriptors.Select(desc => desc.DestinationPath));
                        Tracer.Info("Entity Restored successfully");
                    }
                    finally
                    {
                        if (controlEvents != null)
                        {
                            // do this before the operation is deleted else it will try and update deleted progress
                            controlEvents.StateChange -= DataTransferProgressEvent;
                            controlEvents.Dispose();
                        }
                    }

                    // Set only after the entity restore and event cleanup both succeed. The
                    // finally block below relies on it to tell success from failure.
                    restoreResult = true;
                }
                catch (Exception e)
                {
                    // The unwrapped exception is logged, but the original exception is rethrown
                    // unchanged to the caller.
                    Tracer.Warn("Failed restore VM", WrappedException.Unwrap(e));
                    throw;
                }
            }
            finally
            {
                // On failure, unless data is to be kept, each path in restoredFileList is deleted.
                // A failed delete is logged and the loop moves on to the remaining files.
                if (!restoreResult && !RestoreControllerOptions.KeepDataOnFailedRestore)
                {
                    Tracer.Info("Restore Failure, deleting Files");
                    foreach (var filePath in restoredFileList)
                    {
                        Tracer.Info("Deleting: " + filePath);
                        try
                        {
                            FileOp.SafeDelete(filePath);
                        }
                        catch (Exception deleteEx)
                        {
                            Tracer.Warn("Exception when deleting file", deleteEx);
                        }
                    }
                }
                else if (restoreResult)
                {
                    Tracer.Info("RestoreDirectory Success");
                }
                else
                {
                    // Reached only when the restore failed and KeepDataOnFailedRestore is set. A
                    // warning says disks may already be on the host, while the exception still
                    // propagates.
                    Tracer.Warn("RestoreDirectory Success with warnings");
                    Exception warning =
                        new Exception(
                            "The restore operation failed unexpectedly, however, virtual disks might have already been restored to the host and may contain data.");
                    ErrorMessage message = BuildWarningMessageAndSetIcon(warning);
                    AddErrorMessage(message);
                }

                // Kept files are logged both after a success and after a failure where the data is
                // kept.
                if (restoreResult || RestoreControllerOptions.KeepDataOnFailedRestore)
                {
                    foreach (var filePath in restoredFileList)
                    {
                        Tracer.Info("Copied File: " + filePath);
                    }
                }
            }
        }
    }
}
