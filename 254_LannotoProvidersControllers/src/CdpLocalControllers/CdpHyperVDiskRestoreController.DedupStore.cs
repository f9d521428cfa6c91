/*
 * Restores the virtual disks of a local Hyper-V VM from a deduplicated backup store. Before the
 * restore, it prepares the destination locations, expands each selected disk into its chain of
 * parent and differencing disks, records a destination per disk and checks free space. The main
 * step builds one restore target per disk and hands them to PrimaryRestore; if that fails, files
 * already restored are deleted. After the restore, hosts older than the 2016 types that have more
 * than one disk file get each child disk merged into its restored parent. restoreDestinations is
 * filled before the restore and read during it; diskPathSubstitutionList is passed to the shared
 * disk operations during the restore and read again when merging.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Caching;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.EncryptionKey;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.FilterTypes;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.ProgressData;
using Lannoto.Contracts.Data.ResourceObject;
using Lannoto.Contracts.Data.RestoreSet;
using Lannoto.Contracts.Data.VirtualDisks;
using Lannoto.Contracts.Extensions;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.V6DT;
using Lannoto.Contracts.Interfaces.VirtualDisks;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Operation.Job.ControlMessage;
using Lannoto.Providers.Common;
using Lannoto.Providers.Common.VirtualDisks;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Controllers.CDPLocalControllers
{
    /// <summary>
    /// Represents an Hyper-V Virtual Disk Restore Controller for Local VMs.
    /// </summary>
    public class CdpHyperVDiskRestoreController : CdpBaseRestoreController
    {
        /// <summary>
        ///  Comparable to the SilentlyContinue property on PS cmdlets.
        /// </summary>
        private const bool SkipCorrupted = true;

        /// <summary>
        /// A unique name for this restore.
        /// </summary>
        private readonly string newGuid;

        /// <summary>
        /// Shared restore operations for hyperV disks
        /// </summary>
        private SharedDiskRestoreOperations sharedDiskRestoreOperations;

        /// <summary>
        /// VSS restore provider
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;

        /// <summary>
        /// The restored file lists
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        /// The disk path substitution list
        /// </summary>
        private readonly SortedList<string, string> diskPathSubstitutionList;

        /// <summary>
        /// Restore Destinations
        /// </summary>
        private readonly SortedList<string, string> restoreDestinations;

        /// <summary>
        /// Initializes a new instance of the <see cref="CdpHyperVDiskRestoreController"/> class.
        /// </summary>
        /// <param name="job">The job that contains info about the restore.</param>
        /// <param name="providerFactory">The provider factory.</param>
        /// <param name="driveSharing">The drive sharing provider to use.</param>
        /// <param name="controllerLoggerPathBuilder">A path builder to provide paths for controller logging</param>
        /// <param name="logProviderFactory">A provider to create different type of log providers</param>
        /// <param name="logProvider">A provider to log events related to this action.</param>
        public CdpHyperVDiskRestoreController(
            Job job,
            IProviderFactory providerFactory,
            IDriveSharing driveSharing,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            // Upper-case GUID string created once per controller; it is the name handed to every
            // VSS restore provider created here and to PostDiskRestoreMethods, so both share one
            // identity for this restore.
            newGuid = Guid.NewGuid().ToString().ToUpper();
            restoredFileList = new List<string>();
            // Both lists are keyed by backup-side disk paths; SortedList.Add throws
            // ArgumentException on a duplicate key, so a disk path may be recorded only once.
            diskPathSubstitutionList = new SortedList<string, string>();
            restoreDestinations = new SortedList<string, string>();
        }

        /// <summary>
        /// Executes general tasks before the restore process starts.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Runs first so that a destination location that cannot be prepared throws before any
            // destinations are recorded or free space is checked.
            PrepareLocations();

            // Created here rather than in the constructor because Job, ProviderFactory and Logger
            // are used as they stand at pre-restore time; MainRestoreOperations and MergingDisks
            // both depend on this instance.
            sharedDiskRestoreOperations = new SharedDiskRestoreOperations(Job, ProviderFactory, Logger);

            List<BackupFile> restoreFileList = new List<BackupFile>();

            // Each key is the source path of a disk the user selected; the value names either a
            // backup Location or a plain SelectedDestinationPath.
            foreach (KeyValuePair<string, VirtualDiskRestoreDestination> kvp in DiskRestorePareameters.DiskList)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Selected Disk Source Path: " + kvp.Key + " Destination Path: " + kvp.Value.SelectedDestinationPath);

                // Only Hyper-V disk files are searched, and the returned list starts at the
                // selected disk and then follows its differencing children.
                var disksList = GetSelectedDiskToRestore(RestoreFileList.Where(x=>SourceFileTypes.IsFileHyperVDisk(x.SourceFilePath)).ToList(), kvp.Key);

                foreach (BackupFile disk in disksList)
                {
                    // Every disk in a chain goes to the same destination: the Location's string
                    // form when a Location is set, otherwise SelectedDestinationPath. A disk that
                    // appears in two selected chains makes Add throw.
                    restoreDestinations.Add(disk.PlatformFilePath, kvp.Value?.Location?.ToString() ?? kvp.Value.SelectedDestinationPath);
                }

                restoreFileList.AddRange(disksList);

                // Free space is checked per selected disk against that disk's own destination, so
                // two disks sent to one drive are each checked alone, not summed.
                CheckFreeSpace(disksList, kvp.Value?.Location?.ToString() ?? kvp.Value.SelectedDestinationPath);
            }

            // RestoreFileList is replaced, so the main restore, the merge step and the file count
            // all see only the chains of the selected disks.
            RestoreFileList = restoreFileList;
        }

        /// <summary>
        /// Prepares the Locations for the operation
        /// </summary>
        /// <exception cref="System.Exception">Location  could not be prepared</exception>
        private void PrepareLocations()
        {
            foreach (KeyValuePair<string, VirtualDiskRestoreDestination> kvp in DiskRestorePareameters.DiskList)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing backup location " + (kvp.Value?.Location?.ToString() ?? kvp.Value.SelectedDestinationPath));

                // Only destinations given as a Location object are prepared through the backup
                // location pool; a plain path skips this check.
                if (kvp.Value.Location != null && !ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, kvp.Value.Location, false, false))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Location  " + (kvp.Value?.Location?.ToString() ?? kvp.Value.SelectedDestinationPath) + " could not be prepared");

                    // The message carries an error code and the location separated by "|^|".
                    throw new Exception("ALTERR_DRIVELOCATION_002|^|" + kvp.Value?.Location);
                }
            }
        }

        /// <summary>
        /// Checks the free space.
        /// </summary>
        /// <param name="disksList">The disks list.</param>
        /// <param name="restorePath">The restore path.</param>
        private void CheckFreeSpace(List<BackupFile> disksList, string restorePath)
        {
            // The VSS restore provider field is replaced on every call, so after pre-restore it
            // holds the one made for the last selected disk's path.
            string vssLogPath = ProviderFactory.GetVssLogPath("RESTORE");

            Log(MethodBase.GetCurrentMethod().Name, "VSS log file to use = " + vssLogPath);

            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(
                newGuid,
                restorePath,
                vssLogPath,
                Logger);

            // Verify free space if override file does not exist
            if (!DiskRestorePareameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                // Sums OriginalSize of non-excluded disks only; for example, a 40 GB base disk
                // plus a 2 GB differencing disk requires 42 GB at restorePath.
                long requiredSpace = 0;

                foreach (BackupFile file in disksList.Where(file => file.Excluded == false))
                {
                    requiredSpace += file.OriginalSize;
                }

                RestoreProvider.CheckFreeSpace(
                    ProviderFactory.DriveProvider,
                    vssRestoreProvider,
                    null,
                    restorePath,
                    requiredSpace);
            }
        }

        /// <summary>
        /// Executes the restore tasks.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            // Start restore
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Main restore operations...");
            // Honors an abort that arrived before any data is moved.
            CheckControllerAbort();
            // Set only after every step in the try block returns, so the finally block can tell
            // whether restored files must be removed.
            bool success = false;
            try
            {
                Log(methodName, "Starting to process file list...");
                // Setup progress data
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject, false);
                // Bundles the version time, customer, cluster, VM id, temporary folder and
                // encryption key that the dedup restore needs to find and decrypt the backed-up
                // data.
                var operationDescriptor = new Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RestoreDescriptor(
                    RestoreParameters.VersionTime,
                    CustomerId,
                    Job.ClusterId,
                    Job.VirtualMachineSystemId,
                    TemporaryFolderProvider.FolderPath,
                    EncKey, Logger );


                List<ITargetDescriptor> targets = new List<ITargetDescriptor>();

                // Reset progress
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;

                // Setup marquee for now - we can get the total data when we get a first query about our missing / available data
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject, false);

                foreach (BackupFile restoreFile in RestoreFileList)
                {
                    CheckControllerAbort();

                    // When no destination was recorded for this disk, formattedRestorePath stays
                    // null and is passed on as such.
                    restoreDestinations.TryGetValue(restoreFile.PlatformFilePath, out var formattedRestorePath);

                    // The shared operations turn the destination folder into a full target path,
                    // taking OverwriteExistingDisks into account, and receive the substitution
                    // list that MergingDisks later reads to map backup paths to restored paths.
                    string finalRestorePath = sharedDiskRestoreOperations.GetAndCheckDestDiskRestore(formattedRestorePath, this.diskPathSubstitutionList, restoreFile.PlatformFilePath, this.DiskRestorePareameters.OverwriteExistingDisks);

                    // For the two 2016 host types, Hyper-V disk files become targets keyed by
                    // SourceFilePath that carry a stream factory; every other case falls through
                    // to a plain target keyed by PlatformFilePath.
                    if (BackupHistoryEntry.HostOperatingSystem == Contracts.Data.HostManagement.HostOperatingSystemType.HYPERV2016_ONPREM ||
                        BackupHistoryEntry.HostOperatingSystem == Contracts.Data.HostManagement.HostOperatingSystemType.HYPERV2016_AZURE)
                    {
                       // After the pre-restore filtering every entry is a Hyper-V disk, so on 2016
                       // hosts this branch is taken for each file.
                       if (SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                        {
                            // The lambda captures the sector size and restoreFile; a C# foreach
                            // variable is fresh in each iteration, so each target's factory uses
                            // its own file's values.
                            int sector_size = restoreFile.VHDSectorSize;
                            targets.Add(new TargetDescriptor(restoreFile.SourceFilePath, finalRestorePath, restoreFile.FinalSize,
                            (path) =>
                            {
                                // The stream is only built when the restore calls the factory with
                                // a path, using the file's final size, block size, sector size and
                                // VHD identifier.
                                return SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, sector_size, ConfigurationProvider, Logger, restoreFile.VHDIdentifier);
                            }));
                            // Skips the plain target below so this disk is not added twice.
                            continue;
                        }
                    }

                    targets.Add(new TargetDescriptor(restoreFile.PlatformFilePath, finalRestorePath, restoreFile.FinalSize));
                }

                PrimaryRestore primary = new PrimaryRestore();
                primary.Progress = ProgressObject;
                // Forwards progress from the dedup restore to this controller's progress object.
                primary.ProgressEvent += OnProgressEvent;

                // Aborting is allowed only while the data transfer runs and is switched off again
                // right after it.
                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject, false);

                // Corruption is tolerated up to the configured maximum of corrupted blocks;
                // sandbox restores pass no callback, so they add no corruption warning.
                var restoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks,
                   (RestoreParameters.SandboxRestore ? null : new Action(this.AddCorruptionWarning)));

                // ControlEvents carries control signals between this controller and the restore;
                // its StateChange handler is removed in the finally block before the using block
                // disposes it.
                var controlEvents = new ControlEvents(this, Logger);
                using (controlEvents)
                {
                    controlEvents.StateChange += DataTransferProgressEvent;
                    try
                    {
                        // restoredFileList is passed in and read after the call to decide which
                        // files to delete or report. The second-to-last argument is true exactly
                        // when the host is neither 2016 type, matching the targets built without a
                        // stream factory.
                        primary.RestoreVm(RepoProvider,
                                  operationDescriptor,
                                  targets.ToArray(),
                                  this.restoredFileList,
                                  controlEvents,
                                  this.RestoreParameters.SandboxRestore,
                                  false,
                                  restoreContext,
                                  this.ProviderFactory.GetDataVerificationProvider(null, this.ConfigurationProvider, operationDescriptor.SessionFolder, this.Logger),
                                  (BackupHistoryEntry.HostOperatingSystem != Contracts.Data.HostManagement.HostOperatingSystemType.HYPERV2016_ONPREM && BackupHistoryEntry.HostOperatingSystem != Contracts.Data.HostManagement.HostOperatingSystemType.HYPERV2016_AZURE),
                                  true
                                  );
                    }
                    finally
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                    }
                }

                // Cannot stop the job now
                ProgressObject.AllowAbort = false;

                // We're done but we don't know how long the operations that follow will take since they are not progress based. For these we need the marquee.
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject, false);

                // Reached only when the transfer and the progress updates completed without an
                // exception.
                success = true;
            }
            finally
            {
                // An exception from the try block still propagates after this cleanup runs.
                if (!success)
                {
                    // failure
                    Log(methodName, "Restore Failure, deleting Files");
                    foreach (string file in restoredFileList)
                    {
                        Log(methodName, "Deleting: " + file);
                        try
                        {
                            // Each delete is wrapped on its own so that one file that cannot be
                            // deleted does not stop the rest from being removed.
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception exception)
                        {
                            Log(methodName, "Exception when deleting file", exception);
                        }
                    }
                }
                else
                {
                    // success
                    Log(methodName, "RestoreDirectory Success");
                    // On success the list is only logged; the files stay in place for the merge
                    // step.
                    foreach (string file in restoredFileList)
                    {
                        Log(methodName, "Copied File: " + file);
                    }
                }
            }
        }

        /// <summary>
        /// Handle the progress event invoked by the restore operation
        /// </summary>
        /// <param name="sender">Invoker</param>
        /// <param name="args">Progress event arguments</param>
        private void OnProgressEvent(object sender, Contracts.Data.DataTransfer.Dedup.Operations.DedupProgressEventArgs args)
        {
            // Publishes the progress object carried by the event as this controller's current
            // progress.
            SetProgressObject(args.Progress, false);
        }


        /// <summary>
        /// Executes general tasks after a successful restore process
        /// </summary>
        protected override void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...");

            // The completion phase has no measurable progress, so it shows a marquee and cannot be
            // aborted.
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject, false);

            // Merging runs last, after the data and any substitution mappings exist.
            MergingDisks();
        }

        /// <summary>
        /// Method to get all disks to restore
        /// </summary>
        /// <param name="restoreFileList"></param>
        /// <param name="selectedDisk"></param>
        /// <returns></returns>
        private List<BackupFile> GetSelectedDiskToRestore(List<BackupFile> restoreFileList, string selectedDisk)
        {
            // Walks each chain from the selected disk downward. For example, base.vhdx, then
            // a.avhdx whose ParentPath is base.vhdx, then b.avhdx whose ParentPath is a.avhdx,
            // gives [base, a, b]. String.Equals is ordinal and case-sensitive, and a source path
            // that occurs twice adds its chain twice.
            List<BackupFile> ret = new List<BackupFile>();

            foreach (BackupFile file in restoreFileList)
            {
                if (file.SourceFilePath.Equals(selectedDisk))
                {
                    var currentFile = file;

                    while (currentFile != null)
                    {
                        ret.Add(currentFile);
                        currentFile = GetDiskChild(restoreFileList, currentFile.SourceFilePath);

                        if (currentFile == null) break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Method to get a possible disk file chain
        /// </summary>
        /// <param name="restoreFileList"></param>
        /// <param name="parentPath"></param>
        /// <returns></returns>
        private BackupFile GetDiskChild(List<BackupFile> restoreFileList, string parentPath)
        {
            // A parent with more than one child means the chain branches; that is rejected with an
            // error code instead of choosing one branch.
            if (restoreFileList.Count(x => x.ParentPath == parentPath) > 1)
            {
                throw new Exception("ALTERR_HYPERVDISKRESTORECONTROLLER_001");
            }

            // Because of the check above, the first match is the only child; null means the chain
            // ends here.
            foreach (BackupFile file in restoreFileList)
            {
                if (file.ParentPath == parentPath)
                {
                    return file;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the parent/child restored disk tree
        /// </summary>
        /// <param name="parentBackupDiskPath"></param>
        /// <param name="childBackupDiskPath"></param>
        /// <returns></returns>
        private DiskTree GetRestoredDisksTree(string parentBackupDiskPath, string childBackupDiskPath)
        {
            // Maps backup-side paths to restored paths through diskPathSubstitutionList. A null or
            // unmapped path gives a null id, so a base disk, whose ParentPath is null, gets a null
            // ParentId.
            string parentRecoveredDiskPath = null;

            if (parentBackupDiskPath != null)
            {
                this.diskPathSubstitutionList.TryGetValue(parentBackupDiskPath, out parentRecoveredDiskPath);
            }

            string childRecoveredDiskPath = null;

            if (childBackupDiskPath != null)
            {
                this.diskPathSubstitutionList.TryGetValue(childBackupDiskPath, out childRecoveredDiskPath);
            }

            return new DiskTree { Id = childRecoveredDiskPath, ParentId = parentRecoveredDiskPath };
        }

        /// <summary>
        /// Process the merging of the restored disks, required by:
        ///  - Windows Server 2012
        ///  - Windows Server 2012 R2
        /// </summary>
        private void MergingDisks()
        {
            // Relies on enum ordering: any host type at or after HYPERV2016_ONPREM is treated as
            // not needing a merge, and a single disk file has nothing to merge into.
            if (this.BackupHistoryEntry.HostOperatingSystem >= Contracts.Data.HostManagement.HostOperatingSystemType.HYPERV2016_ONPREM || this.RestoreFileList.Count <= 1)
            {
                Log(MethodBase.GetCurrentMethod().Name, 
                    string.Format("Merging snapshots disks not needed. OS {0} and number of restore files {1}",
                    this.BackupHistoryEntry.HostOperatingSystem, 
                    this.RestoreFileList.Count));
                return;
            }

            List<DiskTree> disks = new List<DiskTree>();

            // One tree node per restored disk, linking its restored path to its restored parent's
            // path.
            foreach (BackupFile disk in this.RestoreFileList)
            {
                DiskTree restore = this.GetRestoredDisksTree(disk.ParentPath, disk.SourceFilePath);

                disks.Add(restore);
            }

            // The tree is flattened into the order in which merges are run, one after another,
            // below.
            IList<DiskTree> disksMergeFifoOrder = DiskTrees.MergingOrderList(DiskTrees.BuildTree(disks));

            Exception exception = null;
            if (disksMergeFifoOrder.Count != 0)
            {
                // Runs the shared post-restore disk steps before any merge; a failure comes back
                // through the out parameter instead of being thrown.
                this.sharedDiskRestoreOperations.PostDiskRestoreMethods(this.newGuid, this.restoredFileList, this.diskPathSubstitutionList, out exception);

                // A parent-lookup failure is only a warning; the shared operations skip that disk.
                if (exception != null)
                {
                    this.AddErrorMessage(exception, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
                    // The restore is still reported as done, but with a warning icon.
                    this.WarningIcon = true;
                }

                foreach (DiskTree disk in disksMergeFifoOrder)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Merging disk with child id: " + disk.Id + " with it's parent id: " + disk.ParentId);
                    // Merges the restored child disk at Id into its restored parent at ParentId.
                    VirtualMachineOperations.MergeVirtualHardDisk(disk.Id, disk.ParentId);
                }
            }
        }

        /// <summary>
        /// Build the operation result for the restore operation
        /// </summary>
        /// <param name="result"></param>
        /// <param name="warningIcon"></param>
        /// <returns></returns>
        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // Starts from the base result and only overrides the processed-file count.
            BaseOperationResult ret = base.BuildOperationResult(result, warningIcon);

            if (result == BaseResult.Success)
            {
                // Counts selected disks, not disk files: one selected disk with two differencing
                // disks counts as 1, and any result other than success counts as 0.
                ret.FilesProcessedCount = this.DiskRestorePareameters.DiskList.Count;
            }
            else
            {
                ret.FilesProcessedCount = 0;
            }

            return ret;
        }
    }
}
