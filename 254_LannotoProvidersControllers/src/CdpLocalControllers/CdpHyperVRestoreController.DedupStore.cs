/*
 * Restores a Hyper-V virtual machine from a deduplicated backup for the CDP restore flow, in three
 * stages that share this controller's fields. PlatformSpecificPreRestoreOperations checks version
 * compatibility, settles the main and VHD restore paths, creates the VSS restore provider and
 * checks free space. MainRestoreOperations maps every backup file to a destination and passes them
 * all to PrimaryRestore.RestoreVm, deleting whatever was restored if anything fails.
 * PostRestoreOperations then either applies the recorded substitutions and VSS metadata (for hosts
 * other than Windows Server 2016/2019) or imports the VM (for 2016/2019). The pre-restore stage
 * must run first, because it creates sharedRestoreOperations and vssRestoreProvider, which the
 * later stages use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Constants.Files;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks.Encode;
using Lannoto.Common.Backup.Diagnostics;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Transformations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Transport;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Manifest;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Restore;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Controllers.Common.Helpers;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.CDPLocalControllers
{
    public class CdpHyperVRestoreController : CdpBaseRestoreController
    {
        private const bool skipCorrupted = true;

        /// <summary>
        /// Set only for hosts other than Server 2016/2019, from the VSS metadata provider, and
        /// passed to GetDestFile for every file.
        /// </summary>
        private string defaultGuid;

        /// <summary>
        /// Filled by reference in MainRestoreOperations and read again in PostRestoreOperations.
        /// </summary>
        private string vssMetadata;

        /// <summary>
        /// A fresh GUID for each controller instance, used as the VSS restore provider id, passed
        /// to GetDestFile, and recorded as the restored VM id unless the 2016/2019 import replaces
        /// it.
        /// </summary>
        private readonly string newGuid;

        /// <summary>
        /// Passed to GetDestFile during the main stage and then to PostRestoreMethods, so anything
        /// recorded while mapping destinations is available after the restore.
        /// </summary>
        private readonly SortedList<string, string> substitutions;

        /// <summary>
        /// The 2016/2019 counterpart of substitutions: it is passed to GetDestFile2016 and later to
        /// PostRestoreOperations2016.
        /// </summary>
        private readonly SortedList<string, string> restoreMappings2016;

        /// <summary>
        /// Filled by RestoreVm. It drives the success log, the cleanup on failure and
        /// PostRestoreMethods.
        /// </summary>
        private readonly List<string> restoredFileList;

        private HyperVSharedRestoreOperations sharedRestoreOperations;

        private IVssRestoreProvider vssRestoreProvider;

        public CdpHyperVRestoreController(Lannoto.Contracts.Data.Jobs.Job job, Lannoto.Contracts.Interfaces.IProviderFactory providerFactory, IDriveSharing driveSharing, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            // Upper-cased, so a GUID such as 3f2a...c1 becomes 3F2A...C1.
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoreMappings2016 = new SortedList<string, string>();
            restoredFileList = new List<string>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            HostOperatingSystemType hostOperatingSystem = HostOperatingSystemType.Unknown;
            try
            {
                // A failure here is only logged, and Unknown is passed on to
                // CheckVersionCompatibility.
                hostOperatingSystem = base.ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }
            RestoreProvider.CheckVersionCompatibility(hostOperatingSystem, BackupHistoryEntry);
            sharedRestoreOperations = new HyperVSharedRestoreOperations(Job.VirtualMachineSystemId, base.ProviderFactory.HyperVConfigParser, base.ProviderFactory.VhdUtilities, base.ProviderFactory.ProfileFolderProvider, Logger);
            // Compared before either path is rewritten, because after CheckRestoreLocation the two
            // strings could no longer be compared as entered. When they match, the VHD path just
            // reuses the checked main path instead of being checked a second time.
            bool vhdPathIsMainPath = base.RestoreParameters.MainRestorePath.Equals(base.RestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            base.RestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(base.RestoreParameters.MainRestorePath, base.RestoreParameters.NewRestoreVmName);
            base.RestoreParameters.VhdRestorePath = ((!vhdPathIsMainPath) ? RestoreProvider.CheckRestoreLocation(base.RestoreParameters.VhdRestorePath, base.RestoreParameters.NewRestoreVmName) : base.RestoreParameters.MainRestorePath);
            // Original source paths are used to reject a restore location that lies inside the
            // original location.
            List<string> restoreFilesPaths = base.RestoreFileList.Select((BackupFile backupFile) => backupFile.SourceFilePath).ToList();
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(restoreFilesPaths, base.RestoreParameters.MainRestorePath, base.RestoreParameters.VhdRestorePath);
            string vssLogPath = base.ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodInfo.GetCurrentMethod().Name, "Vss log file to use = " + vssLogPath, null);
            vssRestoreProvider = base.ProviderFactory.GetVssRestoreProviderInstance(newGuid, base.RestoreParameters.MainRestorePath, vssLogPath, Logger);
            // The free-space check is skipped when the parameter asks for an override or the
            // override marker file exists. The VSS provider has already been created, so the early
            // return leaves nothing unset.
            if (base.RestoreParameters.FreeSpaceOverride || FileOp.Exists(Paths.Combine(base.ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                return;
            }
            long totalFreeSpaceRequired = 0L;
            // Only files not marked Excluded count. For example, files of 10 GB and 30 GB plus an
            // excluded 5 GB file require 40 GB.
            foreach (BackupFile item in base.RestoreFileList.Where(delegate (BackupFile file)
            {
                return !file.Excluded;
            }))
            {
                totalFreeSpaceRequired += item.OriginalSize;
            }
            RestoreProvider.CheckFreeSpace(base.ProviderFactory.DriveProvider, vssRestoreProvider, base.RestoreParameters.MainRestorePath, base.RestoreParameters.VhdRestorePath, totalFreeSpaceRequired);
        }

        protected override void MainRestoreOperations()
        {
            Exception ex = default(Exception);
            string currentMethod = MethodInfo.GetCurrentMethod().Name;
            Log(currentMethod, "Main restore operations...");
            // Only hosts other than Server 2016/2019 need the autorecover snapshot GUID and VSS
            // metadata. Errors come back through the ref parameter and are wrapped with an error
            // code.
            if (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016 && BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2019)
            {
                defaultGuid = base.ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(BackupHistoryEntry.GuestOsRestoreExtraInfo, Job.VirtualMachineSystemId, base.RestoreParameters.MainRestorePath, ref vssMetadata, ref ex, Logger);
                if (ex != null)
                {
                    throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", ex);
                }
            }
            CheckControllerAbort();
            bool restoreSucceeded = false;
            try
            {
                Log(currentMethod, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0L;
                SetProgressObject(ProgressObject);
                // Config files are moved ahead of all other files, and each group keeps its order.
                // For example, [disk.vhdx, vm.xml, b.avhdx] becomes [vm.xml, disk.vhdx, b.avhdx].
                List<BackupFile> orderedFiles = RestoreFileList.Where((BackupFile backupFile) => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                orderedFiles.AddRange(RestoreFileList.Where((BackupFile backupFile) => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
                RestoreFileList = orderedFiles;
                RestoreDescriptor descriptor = new RestoreDescriptor(base.RestoreParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, EncKey, Logger);
                List<Lannoto.Providers.Deduplication.Contracts.TargetDescriptor> targetDescriptors = new List<Lannoto.Providers.Deduplication.Contracts.TargetDescriptor>();
                ProgressObject.Current = 0L;
                ProgressObject.Total = 0L;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);
                if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 || BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2019)
                {
                    // A 2016/2019 backup must contain between one and three VM files. A count of 0
                    // or 4 throws, with the count appended after the "|^|" separator.
                    int vmFileCount = base.RestoreFileList.Count((BackupFile x) => SourceFileTypes.IsHyperV2016OrLaterVmFile(x.PlatformFilePath));
                    if (vmFileCount < 1 || vmFileCount > 3)
                    {
                        throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_004|^|" + vmFileCount);
                    }
                }
                foreach (BackupFile restoreFile in base.RestoreFileList)
                {
                    CheckControllerAbort();
                    string destFile;
                    if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 || BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2019)
                    {
                        destFile = sharedRestoreOperations.GetDestFile2016(base.RestoreParameters, restoreMappings2016, restoreFile.SourceFilePath, restoreFile.PlatformFilePath);
                    }
                    else
                    {
                        // SourceFilePath is passed both as the path and as the platform path here,
                        // unlike the 2016 branch, which passes PlatformFilePath.
                        destFile = sharedRestoreOperations.GetDestFile(base.RestoreParameters, substitutions, restoreFile.SourceFilePath, restoreFile.SourceFilePath, newGuid, defaultGuid);
                    }
                    // 2016/2019 disk files get a stream factory built from their block size,
                    // sector size and identifier. Every other file is read by PlatformFilePath as
                    // a plain target.
                    if ((BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 || BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2019) && SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                    {
                        // Copied into a local so the lambda captures a value for this iteration.
                        int sectorSize = restoreFile.VHDSectorSize;
                        targetDescriptors.Add(new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(restoreFile.SourceFilePath, destFile, restoreFile.FinalSize, (string path) => SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, sectorSize, ConfigurationProvider, Logger, restoreFile.VHDIdentifier)));
                    }
                    else
                    {
                        targetDescriptors.Add(new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(restoreFile.PlatformFilePath, destFile, restoreFile.FinalSize));
                    }
                }
                // Taken before the restore runs, so the retrospective lists every planned
                // destination, not only the files actually written.
                List<string> restoreDestinationFiles = targetDescriptors.Select((Lannoto.Providers.Deduplication.Contracts.TargetDescriptor x) => x.DestinationPath).ToList();
                PrimaryRestore primaryRestore = new PrimaryRestore();
                primaryRestore.Progress = ProgressObject;
                primaryRestore.ProgressEvent += OnProgressEvent;
                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject);
                // The corruption warning callback is attached only when this is not a sandbox
                // restore. The limit comes from MaximumCorruptedBlocks.
                RestoreContext RestoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks, (!base.RestoreParameters.SandboxRestore) ? new Action(base.AddCorruptionWarning) : null);
                ControlEvents ControlEvents = null;
                try
                {
                    ControlEvents = new ControlEvents(this, Logger);
                    ControlEvents.StateChange += DataTransferProgressEvent;
                    // The final flag before true is set only for hosts other than Server
                    // 2016/2019. Every restored path is added to restoredFileList for the cleanup
                    // and post stages.
                    primaryRestore.RestoreVm(RepoProvider, descriptor, targetDescriptors.ToArray(), restoredFileList, ControlEvents, base.RestoreParameters.SandboxRestore, dryRun: false, RestoreContext, base.ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, descriptor.SessionFolder, Logger), BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016 && BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2019, true);
                }
                finally
                {
                    // Runs even when RestoreVm throws, so the handler is always detached and the
                    // events object disposed.
                    if (ControlEvents != null)
                    {
                        ControlEvents.StateChange -= DataTransferProgressEvent;
                        ControlEvents.Dispose();
                    }
                }
                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);
                ((RestoreRetrospective)(object)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
                ((RestoreRetrospective)(object)Job.OperationRetrospective).RestoreDestinationFiles = restoreDestinationFiles;
                // Set only after the retrospective has been updated, so an exception at any
                // earlier step leaves it false and triggers cleanup.
                restoreSucceeded = true;
            }
            finally
            {
                if (restoreSucceeded)
                {
                    Log(currentMethod, "RestoreDirectory Success");
                    foreach (string restoredFile in restoredFileList)
                    {
                        Log(currentMethod, "Copied File: " + restoredFile);
                    }
                }
                else
                {
                    // Each deletion has its own guard, so one file that cannot be deleted does not
                    // stop the rest. The original exception still propagates after this block.
                    Log(currentMethod, "Restore Failure, deleting Files");
                    foreach (string restoredFile in restoredFileList)
                    {
                        Log(currentMethod, "Deleting: " + restoredFile);
                        try
                        {
                            FileOp.SafeDelete(restoredFile);
                        }
                        catch (Exception ex2)
                        {
                            Log(currentMethod, "Exception when deleting file", ex2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the dedup engine's progress object to the controller's progress.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        protected override void PostRestoreOperations()
        {
            // The base post-restore work runs before any Hyper-V specific steps.
            base.PostRestoreOperations();
            string currentMethod = MethodInfo.GetCurrentMethod().Name;
            Log(currentMethod, "Post restore operations...");
            if (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016 && BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2019)
            {
                // A config update failure is recorded as an error, while any other failure is
                // downgraded to a warning and sets WarningIcon.
                sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, base.RestoreParameters, restoredFileList, substitutions, vssRestoreProvider, out Exception configUpdateException, out Exception otherUpdateException);
                if (configUpdateException != null)
                {
                    AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, configUpdateException, Job.ID));
                }
                if (otherUpdateException != null)
                {
                    ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, otherUpdateException, Job.ID);
                    errorMessage.Severity = ErrorMessageSeverity.Warning;
                    WarningIcon = true;
                    AddErrorMessage(errorMessage);
                }
            }
            else
            {
                // Imports the restored VM, and the id it returns replaces the newGuid recorded in
                // the main stage. The first out value is discarded.
                sharedRestoreOperations.PostRestoreOperations2016(base.ProviderFactory.GetHyperVRestoreImportProvider(Logger), restoreMappings2016, base.RestoreParameters, out string _, out string newVmId16);
                ((RestoreRetrospective)(object)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newVmId16;
            }
        }
    }
}
