/*
 * Restores selected Hyper-V virtual disks from a deduplicated store to chosen destinations, along
 * with every differencing disk that chains down from each selection. The pre-restore step expands
 * each selected disk into its parent-to-child chain and records a destination for each member. It
 * also checks free space and replaces RestoreFileList with the expanded list. The main step builds
 * one target descriptor per disk and runs PrimaryRestore inside an entity session and a store
 * restore session, deleting the files listed in restoredFileList if anything throws. The
 * post-restore step merges restored snapshot chains for backups taken on hosts older than Windows
 * Server 2016, using paths carried in diskPathSubstitutionList.
 */
using System;
using Lannoto.Providers.Deduplication.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Overrides the platform-specific pre, main and post restore steps and the result builder of
    /// CdpBaseRestoreController; the steps read RestoreFileList, DiskRestoreParameters and
    /// BackupHistoryEntry from the base class.
    /// </summary>
    public class CdpHyperVDiskRestoreController : CdpBaseRestoreController
    {
        protected const bool SkipCorrupted = true;

        protected Lannoto.Providers.Controllers.Common.Operations.SharedDiskRestoreOperations sharedDiskRestoreOperations;

        /// <summary>
        /// Upper-case GUID made once per controller and passed both to
        /// GetVssRestoreProviderInstance and to PostDiskRestoreMethods, so both calls receive the
        /// same identifier.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// Handed to RestoreVm and PostDiskRestoreMethods; MainRestoreOperations treats its entries
        /// as files written by this restore, deleting them on failure and logging them on success.
        /// </summary>
        protected readonly List<string> restoredFileList;
        /// <summary>
        /// Replaced on every CheckFreeSpace call, so after pre-restore it holds the provider built
        /// for the last selected disk's destination.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;

        //this is a shortcircuit between the RestoreFileList SourceFile and the restore destination
        //it could be better to do this in the datatransfer but for now shortcut
        protected readonly SortedList<string, string> diskPathSubstitutionList;

        /// <summary>
        /// Maps each chain member's PlatformFilePath to its destination: the Location as a string
        /// when one is set, otherwise SelectedDestinationPath.
        /// </summary>
        protected readonly SortedList<string, string> restoreDestinations;

        public CdpHyperVDiskRestoreController(Lannoto.Vmb.SharedContracts.Data.Jobs.Job job, Lannoto.Contracts.Interfaces.IProviderFactory providerFactory, IDriveSharing driveSharing, ILogProvider logProvider) : base(job, providerFactory, driveSharing, logProvider)
        {
            newGuid = Guid.NewGuid().ToString().ToUpper();
            restoredFileList = new List<string>();
            diskPathSubstitutionList = new SortedList<string, string>();
            restoreDestinations = new SortedList<string, string>();
        }

        /// <summary>
        /// Must run before MainRestoreOperations, which looks up destinations in
        /// restoreDestinations and relies on sharedDiskRestoreOperations being created here.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Locations are prepared first so the free-space check below inspects a destination
            // that already exists.
            PrepareLocations();

            sharedDiskRestoreOperations = new SharedDiskRestoreOperations(Job, ProviderFactory, Logger);

            var newRestoreFileList = new List<BackupFile>();

            foreach (var disk in DiskRestoreParameters.DiskList)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Selected Disk Source Path: " + disk.Key + " Destination Path: " + disk.Value.SelectedDestinationPath);

                // get all related disks
                List<BackupFile> childDiskList = GetSelectedDiskToRestore(RestoreFileList.Where(x => SourceFileTypes.IsFileHyperVDisk(x.SourceFilePath)).ToList(), disk.Key);
                // Each chain member is keyed by PlatformFilePath; SortedList.Add throws
                // ArgumentException on a duplicate key, so a disk reached from two selections
                // stops the restore here.
                foreach (var childDisk in childDiskList)
                {
                    restoreDestinations.Add(childDisk.PlatformFilePath, (disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath));
                }

                // Only chain members enter the new list, so any file not under a selected disk is
                // dropped when RestoreFileList is replaced after the loop.
                newRestoreFileList.AddRange(childDiskList);

                //call free space check for each disk
                CheckFreeSpace(childDiskList, disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath);
            }

            //update RestoreFileList
            RestoreFileList = newRestoreFileList;
        }

        private void PrepareLocations()
        {
            foreach (var disk in DiskRestoreParameters.DiskList)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing backup location " + (disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath));
                if (disk.Value.Location != null)
                {
                    ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(disk.Value.Location);
                }
            }
        }

        /// <summary>
        /// Called once per selected disk with that disk's chain. A VSS restore provider for
        /// restorePath is created even when the space check itself is skipped.
        /// </summary>
        protected void CheckFreeSpace(List<BackupFile> disksList, string restorePath)
        {
            var vssLogFilePath = ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "VSS log file to use = " + vssLogFilePath);
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, restorePath, vssLogFilePath, Logger);

            //modified to skip the freespace check if the checker says yes
            if (!RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                long totalDiskSize = 0;
                // Excluded files add nothing; for a chain of a 40 GB base and a 2 GB snapshot,
                // with the snapshot excluded, 40 GB is checked.
                foreach (var file in disksList.Where(file => !file.Excluded))
                {
                    totalDiskSize += file.OriginalSize;
                }

                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, null, restorePath, totalDiskSize);
            }
        }

        /// <summary>
        /// Errors are not caught here; the outer finally only cleans up or logs before the
        /// exception continues to the caller.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            var methodInfo = MethodBase.GetCurrentMethod().Name;
            Log(methodInfo, "Main restore operations...");

            CheckControllerAbort();

            var success = false;
            try
            {
                Log(methodInfo, "Starting to process file list...");

                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                var restoreDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, SblEncKey.ToDedup(), Logger);
                var targetDescriptors = new List<ITargetDescriptor>();

                foreach (var restoreFile in RestoreFileList)
                {
                    CheckControllerAbort();
                    // A file with no recorded destination leaves restoreDestination null, which is
                    // passed as is to GetAndCheckDestDiskRestore.
                    restoreDestinations.TryGetValue(restoreFile.PlatformFilePath, out string restoreDestination);

                    //initial pass: just find and modify and report destination
                    var destFilePath = sharedDiskRestoreOperations.GetAndCheckDestDiskRestore(restoreDestination,
                                                                                              diskPathSubstitutionList,
                                                                                              restoreFile.PlatformFilePath,
                                                                                              DiskRestoreParameters.OverwriteExistingDisks);
                    // Hyper-V disks backed up from Windows Server 2016 or 2019 are addressed by
                    // SourceFilePath and given a stream factory built from the file's VHD size,
                    // block size, sector size and identifier; every other file is addressed by
                    // PlatformFilePath with no factory.
                    if ((BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 || BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2019)
                        && SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                    {
                        var vhdSectorSize = restoreFile.VHDSectorSize;
                        targetDescriptors.Add(new TargetDescriptor(restoreFile.SourceFilePath, destFilePath, restoreFile.FinalSize,
                            (path) => SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, vhdSectorSize, Logger, restoreFile.VHDIdentifier)));
                    }
                    else targetDescriptors.Add(new TargetDescriptor(restoreFile.PlatformFilePath, destFilePath, restoreFile.FinalSize));

                    // The total is the sum of each disk's OriginalDiskCapacity, not its stored
                    // size; the marquee stays on until the loop finishes and the total is
                    // complete.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                // The handler forwards each reported progress object to SetProgressObject; it is
                // detached in the inner finally so the restore object keeps no reference to the
                // controller.
                var primaryRestore = new PrimaryRestore { Progress = ProgressObject };
                primaryRestore.ProgressEvent += OnProgressEvent;

                ProgressObject.AllowAbort = true;
                ProgressObject.ShowMarquee = false;

                SetProgressObject(ProgressObject);

                // In a sandbox restore no corruption warning callback is given; otherwise
                // AddCorruptionWarning is passed, and MaximumCorruptedBlocks is passed as well.
                var restoreContext = new RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks,
                                                        RestoreParameters.SandboxRestore ? null : (Action)AddCorruptionWarning);

                ControlEvents controlEvents = null;
                try
                {
                    controlEvents = new ControlEvents(this, Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;

                    var storeRestoreDescriptor = new RestoreOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, (EntityIdentifier)Entity, RestoreParameters.VersionTime, true, RestorePreloadedConfig.StoreServiceDetails.Address);

                    var sessionDescriptor = new EntitySessionOperationDescriptor(
                        JobId,
                        Job.StoreAuthToken,
                        Job.OperationTimeUtc,
                        SblBackupLocation,
                        SblRealmId,
                        (EntityIdentifier)Entity,
                        "VMB9",
                        SessionType.Restore,
                        SblEncKey,
                        false,
                        true,
                        RestorePreloadedConfig.StoreServiceDetails.Address);

                    // The entity session is opened before the store restore session and, by nested
                    // using, disposed after it, so the store session always runs inside a live
                    // entity session.
                    using (this.inception.StartEntitySession(sessionDescriptor, this.cancellationTokenSource.Token))
                    using (var storeRestore = this.inception.CreateStoreRestoreSession(storeRestoreDescriptor))
                    {
                        // The second-to-last flag is true only when the backup host was neither
                        // Windows Server 2016 nor 2019, matching the stream-factory branch above.
                        primaryRestore.RestoreVm(ConcurrencyOptionsResolver.Resolve(SessionType.Restore, SblBackupLocation), TubeControllerOptions, restoreDescriptor, targetDescriptors.ToArray(),
                                       restoredFileList, controlEvents, storeRestore.Component, SblBackupLocation, RestoreParameters.SandboxRestore,
                                       false, /*doesn't apply for a straight VHD file restore*/ restoreContext,
                                       false, /*means to use current value*/
                        /*The restore host os version is either the same as the backup os, and no transformation is done, or
                         * the restore host os was selected from a restore operation where by definition no transformation is required.
                         * Therefore it is always safe to assume that the vhd block size is not to be altered. */
                                       (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016 &&
                                        BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2019), //microsoft disk partition alignment behavior available since 2016
                                       true);
                    }
                }
                finally
                {
                    // ControlEvents may be null if its constructor threw, so unsubscribing and
                    // disposing are guarded while the progress handler is always removed.
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                    primaryRestore.ProgressEvent -= OnProgressEvent;
                }

                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                success = true;
            }
            finally
            {
                // success is set only after RestoreVm returns and progress is reset, so any
                // exception or abort check that throws before then lands here.
                if (!success)
                {
                    Log(methodInfo, "Restore Failure, deleting Files");

                    foreach (var file in restoredFileList)
                    {
                        Log(methodInfo, "Deleting: " + file);
                        // Each deletion is attempted separately; a failure is logged and the loop
                        // continues with the remaining files.
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception ex)
                        {
                            Log(methodInfo, "Exception when deleting file", ex);
                        }
                    }

                }
                else
                {
                    Log(methodInfo, "RestoreDirectory Success");

                    foreach (var file in restoredFileList)
                    {
                        Log(methodInfo, "Copied File: " + file);
                    }
                }
            }
        }

        /// <summary>
        /// Progress comes from the dedup restore's own progress object, replacing the controller's
        /// displayed state each time.
        /// </summary>
        protected void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Resets progress to an indeterminate, non-abortable state before merging, since
        /// MergingDisks reports no numeric progress.
        /// </summary>
        protected override void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);

            MergingDisks();
        }

        /// <summary>
        /// For each file whose SourceFilePath equals selectedDisk, walks down its children.
        /// Example: base.vhdx, snap1.avhdx with ParentPath base.vhdx, and snap2.avhdx with
        /// ParentPath snap1.avhdx give [base, snap1, snap2] in that order.
        /// </summary>
        private List<BackupFile> GetSelectedDiskToRestore(List<BackupFile> restoreFileList, string selectedDisk)
        {
            List<BackupFile> disksList = new List<BackupFile>();

            foreach (var file in restoreFileList)
            {
                if (file.SourceFilePath.Equals(selectedDisk))
                {
                    BackupFile diskChild = file;
                    while (diskChild != null)
                    {
                        disksList.Add(diskChild);
                        diskChild = GetDiskChild(restoreFileList, diskChild.SourceFilePath);
                        if (diskChild == null) break;
                    }
                }
            }

            return disksList;
        }

        private BackupFile GetDiskChild(List<BackupFile> restoreFileList, string parentPath)
        {
            // A disk with two children has no single chain to follow, so the error code is thrown
            // and the whole pre-restore step fails.
            int childrenCount = restoreFileList.Count(x => x.ParentPath == parentPath);
            if (childrenCount > 1) throw new Exception("ALTERR_HYPERVDISKRESTORECONTROLLER_001");

            foreach (var file in restoreFileList)
            {
                if (file.ParentPath == parentPath) return file;
            }

            return null;
        }

        /// <summary>
        /// Converts backup paths into restored entries through diskPathSubstitutionList; a null
        /// path or a missing key leaves that side of the DiskTree null.
        /// </summary>
        private DiskTree GetRestoredDisksTree(string parentBackupDiskPath, string childBackupDiskPath)
        {
            var parentId = (string)null;
            var childId = (string)null;
            if (parentBackupDiskPath != null)
            {
                diskPathSubstitutionList.TryGetValue(parentBackupDiskPath, out parentId);
            }
            if (childBackupDiskPath != null)
            {
                diskPathSubstitutionList.TryGetValue(childBackupDiskPath, out childId);
            }

            return new DiskTree { Id = childId, ParentId = parentId };
        }

        private void MergingDisks()
        {
            // Relies on the enum ordering: any host at or after Windows Server 2016, or a single
            // restored file, needs no merge.
            if (BackupHistoryEntry.HostOperatingSystem >= HostOperatingSystemType.WindowsServer2016 || RestoreFileList.Count <= 1)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Merging snapshots disks not needed. OS {0} and number of restore files {1}", BackupHistoryEntry.HostOperatingSystem, RestoreFileList.Count));
                return;
            }

            var diskTreeList = new List<DiskTree>();
            foreach (var file in this.RestoreFileList)
            {
                diskTreeList.Add(this.GetRestoredDisksTree(file.ParentPath, file.SourceFilePath));
            }

            // Builds trees from the parent and child pairs, then derives the roots to merge in the
            // order that MergingOrderList returns.
            var diskTrees = DiskTrees.BuildTree(diskTreeList);
            var rootTrees = DiskTrees.MergingOrderList(diskTrees);
            if (rootTrees.Count > 0)
            {
                Exception exception;
                // A parent-lookup failure reported by these post-restore steps is recorded as a
                // warning; merging goes ahead, as the shared operations skip such a disk.
                this.sharedDiskRestoreOperations.PostDiskRestoreMethods(this.newGuid, this.restoredFileList, this.diskPathSubstitutionList, out exception);
                if (exception != null)
                {
                    this.AddErrorMessage(exception, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
                    this.WarningIcon = true;
                }
                foreach (var root in rootTrees)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Merging disk with child id: " + root.Id + " with it's parent id: " + root.ParentId);
                    // Merges the child disk identified by Id into the disk identified by ParentId,
                    // one tree root at a time.
                    VirtualMachineOperations.MergeVirtualHardDisk(root.Id, root.ParentId);
                }
            }
        }

        /// <summary>
        /// A successful result counts the disks the user selected, not the chain members restored
        /// for them; any other result reports zero, and a null DiskRestoreParameters keeps the base
        /// class's count.
        /// </summary>
        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            var operationResult = base.BuildOperationResult(result, warningIcon);

            if (result == BaseResult.Success)
            {
                if (this.DiskRestoreParameters != null)
                {
                    operationResult.FilesProcessedCount = DiskRestoreParameters.DiskList.Count;
                }
            }
            else
            {
                operationResult.FilesProcessedCount = 0;
            }

            return operationResult;
        }
    }
}
