/*
 * Restores Hyper-V virtual disks from a backup: the pre-restore step prepares each destination
 * location and picks every selected disk along with its chain of child disks. It then checks free
 * space and replaces RestoreFileList with just those chains. The main step builds one target
 * descriptor per file and runs a deduplicated restore, deleting any files already written if that
 * step does not finish. The post-restore step merges the restored differencing disks into their
 * parents on hosts older than Hyper-V 2016. PlatformSpecificPreRestoreOperations must run before
 * MainRestoreOperations, because it creates sharedDiskRestoreOperations and fills
 * restoreDestinations.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Backup;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Resources.Strings;
using Lannoto.WindowsAgent.Providers.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    /// <summary>
    /// Works from state kept in fields across the three restore phases, so the base class must call
    /// the phase overrides in order on one instance.
    /// </summary>
    public class HyperVDiskRestoreController : BaseRestoreController
    {
        private const bool SkipCorrupted = true;
        /// <summary>
        /// Generated once per controller in upper case, so the VSS restore provider and the
        /// post-restore disk steps receive the same identifier.
        /// </summary>
        private readonly string newGuid = Guid.NewGuid().ToString().ToUpper();
        /// <summary>
        /// Handed to RestoreVm and PostDiskRestoreMethods; its entries are deleted if the transfer
        /// fails and logged if it succeeds.
        /// </summary>
        private readonly List<string> restoredFileList = new List<string>();
        /// <summary>
        /// Stays null until PlatformSpecificPreRestoreOperations creates it; MainRestoreOperations
        /// and MergingDisks both depend on it.
        /// </summary>
        private SharedDiskRestoreOperations sharedDiskRestoreOperations;
        /// <summary>
        /// Replaced on every CheckFreeSpace call, so after pre-restore it holds the provider for
        /// the last selected disk's destination.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;
        /// <summary>
        /// Looked up by backup disk path to yield the restored disk path; it is shared with
        /// SharedDiskRestoreOperations and read when building the merge tree.
        /// </summary>
        private readonly SortedList<string, string> diskPathSubstitutionList = new SortedList<string, string>();
        /// <summary>
        /// Keyed by PlatformFilePath; SortedList.Add throws if the same file ends up in the chains
        /// of two selected disks.
        /// </summary>
        private readonly SortedList<string, string> restoreDestinations = new SortedList<string, string>();
        public HyperVDiskRestoreController(Job job, IProviderFactory providerFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, Contracts.Interfaces.Logging.ILogProviderFactory logProviderFactory, Contracts.Interfaces.Logging.ILogProvider logProvider) : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
        }

        /// <summary>
        /// Runs before the transfer and narrows RestoreFileList down to the chosen disks and their
        /// descendants, recording a destination for each one.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Locations are prepared before any free-space check, so that a destination that
            // cannot be prepared fails the job before space is measured on it.
            PrepareLocations();
            sharedDiskRestoreOperations = new SharedDiskRestoreOperations(Job, ProviderFactory, Logger);

            var disksList = new List<BackupFile>();

            // for each BackupFile in RestoreFileList get selected disk path
            // this should only be of type hyper v disk as well as it's children
            foreach (var disk in DiskRestorePareameters.DiskList)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Selected Disk Source Path: {disk.Key} Destination Path: {disk.Value.SelectedDestinationPath}");

                // Each selected disk searches only the Hyper-V disk entries of the original file
                // list, then walks from that disk down through its children.
                List<BackupFile> currentDiskList = GetSelectedDiskToRestore(RestoreFileList.Where(x => SourceFileTypes.IsFileHyperVDisk(x.SourceFilePath)).ToList(), disk.Key);
                foreach (var item in currentDiskList)
                {
                    // The backup location's string form is preferred; the plain selected path is
                    // used only when no Location is set.
                    restoreDestinations.Add(item.PlatformFilePath, disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath);
                }

                disksList.AddRange(currentDiskList);
                // Free space is checked per selected disk against its own destination, not summed
                // across disks that share a destination.
                CheckFreeSpace(currentDiskList, disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath);
            }

            // now that we have the selected disk we need to find it down from the top most file and append it to our list
            RestoreFileList = disksList;
        }

        private void PrepareLocations()
        {
            foreach (var disk in DiskRestorePareameters.DiskList)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Preparing backup location {disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath}");

                // A null Location means a plain destination path, which needs no preparation and
                // is skipped.
                if (disk.Value.Location != null && !ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger,
                                disk.Value.Location, false, false))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Location  " + (disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath) + " could not be prepared");
                    // The error code and the location are joined with the "|^|" separator;
                    // Location cannot be null on this branch.
                    throw new Exception("ALTERR_DRIVELOCATION_002" + "|^|" + disk.Value.Location?.ToString());
                }
            }
        }

        private void CheckFreeSpace(List<BackupFile> disksList, string restorePath)
        {
            string vssLogPath = ProviderFactory.GetVssLogPath("RESTORE");

            Log(MethodBase.GetCurrentMethod().Name, $"VSS log file to use = {vssLogPath}");
            // The VSS restore provider is created even when the free-space check below is skipped.
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, restorePath, vssLogPath, Logger);

            // Either the job's override flag or an override file in the profile's override folder
            // is enough to skip the space check.
            if (!DiskRestorePareameters.FreeSpaceOverride)
            {
                string overrideFilePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile);
                bool overrideFileExists = FileOp.Exists(overrideFilePath);

                if (!overrideFileExists)
                {
                    long totalRestoreSize = 0;
                    // Excluded files are not counted, and OriginalSize is summed; for example, a
                    // 10 GB base disk plus a 2 GB child means 12 GB is requested.
                    foreach (var file in disksList.Where(file => !file.Excluded))
                    {
                        totalRestoreSize += file.OriginalSize;
                    }

                    RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, null, restorePath, totalRestoreSize);
                }
            }
        }

        /// <summary>
        /// Builds the descriptors for the dedup restore and runs it, with the finally block
        /// cleaning up after any exception or abort.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Main restore operations...");

            CheckControllerAbort();
            // This is set true only after RestoreVm returns and progress is updated, so any
            // exception before that leads the finally block to delete the restored files.
            bool transferFinished = false;
            try
            {
                Log(methodName, "Starting to process file list...");

                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";

                // The total is not known at this point, so the progress display is reset and shown
                // as a marquee.
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject, suppressEqualMessages: false);

                RestoreDescriptor restoreDescriptor =
                    new RestoreDescriptor(
                        RestoreParameters.VersionTime,
                        CustomerId, Job.ClusterId,
                        Job.VirtualMachineSystemId,
                        TemporaryFolderProvider.FolderPath,
                        EncKey,
                        Logger);

                List<Contracts.Data.DataTransfer.Dedup.Stores.ITargetDescriptor> fileList = new List<Contracts.Data.DataTransfer.Dedup.Stores.ITargetDescriptor>();

                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject, suppressEqualMessages: false);

                foreach (var restoreFile in RestoreFileList)
                {
                    CheckControllerAbort();

                    // If a file has no recorded destination, destPath stays null and is passed on
                    // unchanged.
                    restoreDestinations.TryGetValue(restoreFile.PlatformFilePath, out string destPath);
                    // Gives the final restore path for this file, applying
                    // DiskRestorePareameters.OverwriteExistingDisks.
                    var restoreFilePath = sharedDiskRestoreOperations.GetAndCheckDestDiskRestore(destPath, diskPathSubstitutionList, restoreFile.PlatformFilePath, DiskRestorePareameters.OverwriteExistingDisks);

                    // For server 2016 the disk is sparse and needs special access
                    if ((BackupHistoryEntry.HostOperatingSystem == Contracts.Data.HostManagement.HostOperatingSystemType.HyperV2016)
                        || (BackupHistoryEntry.HostOperatingSystem == Contracts.Data.HostManagement.HostOperatingSystemType.HyperV2019))
                    {
                        // On 2016 and 2019 hosts a disk file gets a stream factory built from its
                        // final size and VHD block size, sector size and identifier. It is also
                        // keyed by SourceFilePath rather than PlatformFilePath.
                        if (SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                        {
                            fileList.Add(new Deduplication.Contracts.TargetDescriptor(restoreFile.SourceFilePath, restoreFilePath, restoreFile.FinalSize,
                                (path) => { return SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, restoreFile.VHDSectorSize, ConfigurationProvider, Logger, restoreFile.VHDIdentifier); }
                                ));

                            // This skips the generic descriptor below, so each file is added
                            // exactly once.
                            continue;
                        }
                    }

                    // Files on other host versions, and files that are not Hyper-V disks, are
                    // written to a plain target path.
                    fileList.Add(new Deduplication.Contracts.TargetDescriptor(restoreFile.PlatformFilePath, restoreFilePath, restoreFile.FinalSize));
                }

                PrimaryRestore restore = new PrimaryRestore();
                restore.Progress = ProgressObject;

                restore.ProgressEvent += OnProgressEvent;

                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject, suppressEqualMessages: false);
                // In a sandbox restore the corruption callback is null, so corrupted blocks within
                // MaximumCorruptedBlocks add no warning to the job.
                RestoreContext restoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? (Action)null : (Action)AddCorruptionWarning);
                using (ControlEvents controlEvents = new ControlEvents(this, Logger))
                {
                    controlEvents.StateChange
                        += DataTransferProgressEvent;
                    // The second-to-last flag is true only for hosts other than 2016 and 2019,
                    // which mirrors the stream-factory branch above.
                    restore.RestoreVm(RepoProvider, restoreDescriptor, fileList.ToArray(), restoredFileList, controlEvents, RestoreParameters.SandboxRestore, false, restoreContext,
                        ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, restoreDescriptor.SessionFolder, Logger), BackupHistoryEntry.HostOperatingSystem != Contracts.Data.HostManagement.HostOperatingSystemType.HyperV2016 && BackupHistoryEntry.HostOperatingSystem != Contracts.Data.HostManagement.HostOperatingSystemType.HyperV2019, true);
                    controlEvents.StateChange
                        -= DataTransferProgressEvent;
                }

                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject, suppressEqualMessages: false);

                transferFinished = true;
            }
            finally
            {
                // Each delete has its own try, so one failed deletion is logged and the remaining
                // files are still removed; the original exception still propagates.
                if (!transferFinished)
                {
                    Log(methodName, "Restore Failure, deleting Files");
                    foreach (string path in restoredFileList)
                    {
                        Log(methodName, $"Deleting: {path}");
                        try
                        {
                            // remove all copied files.
                            FileOp.SafeDelete(path);
                        }
                        catch (Exception ex)
                        {
                            Log(methodName, "Exception when deleting file", ex);
                        }
                    }
                }
                else
                {
                    Log(methodName, "RestoreDirectory Success");
                    foreach (string path in restoredFileList)
                    {
                        Log(methodName, $"Copied File: {path}");
                    }
                }
            }
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Forwards every dedup progress update to the job's progress, with duplicate messages
            // not suppressed.
            SetProgressObject(args.Progress, suppressEqualMessages: false);
        }

        /// <summary>
        /// Sets the final progress state and then runs the disk merge, which returns early when no
        /// merge is needed.
        /// </summary>
        protected override void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;

            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject, suppressEqualMessages: false);

            // merge disks
            MergingDisks();
        }

        /// <summary>
        /// Builds a linear chain starting at the selected disk; for example, base.vhdx selected,
        /// a.avhdx with parent base.vhdx and b.avhdx with parent a.avhdx give [base, a, b]. If no
        /// SourceFilePath matches, the list is empty.
        /// </summary>
        private List<BackupFile> GetSelectedDiskToRestore(List<BackupFile> restoreFileList, string selectedDisk)
        {
            List<BackupFile> diskList = new List<BackupFile>();
            //must get the selected disk to restore and it's children
            foreach (var item in restoreFileList)
            {
                // The comparison uses string.Equals, so it is exact and case-sensitive.
                if (item.SourceFilePath.Equals(selectedDisk))
                {
                    BackupFile backupFile = item;
                    while (backupFile != null)
                    {
                        diskList.Add(backupFile);
                        // The walk ends when no entry names the current disk as its parent.
                        backupFile = GetDiskChild(restoreFileList, backupFile.SourceFilePath);
                        if (backupFile == null)
                            break;
                    }
                }
            }

            return diskList;
        }

        private BackupFile GetDiskChild(List<BackupFile> restoreFileList, string parentPath)
        {
            // A disk with two or more children in the list cannot form a single chain, so
            // branching snapshot trees fail the restore with this error code.
            if (restoreFileList.Count(x => x.ParentPath == parentPath) > 1)
            {
                throw new Exception("ALTERR_HYPERVDISKRESTORECONTROLLER_001");
            }

            foreach (var item in restoreFileList)
            {
                if (item.ParentPath == parentPath)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// This method will find the restored disk path by suppling the backup file it's childit (child disk path)
        /// </summary>
        /// <param name="parentBackupDiskPath"></param>
        /// <param name="childBackupDiskPath"></param>
        /// <returns></returns>
        private DiskTree GetRestoredDisksTree(string parentBackupDiskPath, string childBackupDiskPath)
        {
            // Any path that is missing from the substitution list, or is null, leaves its field
            // null; a base disk has no ParentPath, so its ParentId stays null.
            string parentRestoreDiskPath = null;
            string childRestoreDiskPath = null;

            if (parentBackupDiskPath != null)
            {
                diskPathSubstitutionList.TryGetValue(parentBackupDiskPath, out parentRestoreDiskPath);
            }
            if (childBackupDiskPath != null)
            {
                diskPathSubstitutionList.TryGetValue(childBackupDiskPath, out childRestoreDiskPath);
            }

            return new DiskTree() { Id = childRestoreDiskPath, ParentId = parentRestoreDiskPath };
        }

        /// <summary>
        /// There are OS bugs with restoring server 2008 and server 2012, thus work requires to restore all the
        /// disks into 2012 server. As we do that we need to do a disk spanning
        /// </summary>
        private void MergingDisks()
        {
            // This relies on the host OS enum ordering later Hyper-V versions after HyperV2016; a
            // single restored file has nothing to merge.
            if (BackupHistoryEntry.HostOperatingSystem >= Contracts.Data.HostManagement.HostOperatingSystemType.HyperV2016 || RestoreFileList.Count <= 1)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Merging snapshots disks not needed. OS {BackupHistoryEntry.HostOperatingSystem} and number of restore files {RestoreFileList.Count}");
                return;
            }

            List<DiskTree> disksTree = new List<DiskTree>();

            foreach (var item in RestoreFileList)
            {
                DiskTree diskTree = GetRestoredDisksTree(item.ParentPath, item.SourceFilePath);
                disksTree.Add(diskTree);
            }

            // Merges run in exactly the order returned by DiskTrees.MergingOrderList for the tree
            // built from the child and parent pairs.
            var sortedList = DiskTrees.MergingOrderList(DiskTrees.BuildTree(disksTree));

            // An empty merge order returns before the post-disk-restore steps run.
            if (sortedList.Count == 0)
            {
                return;
            }

            // Post-restore steps run before merging; a parent-lookup failure they return is a warning.
            sharedDiskRestoreOperations.PostDiskRestoreMethods(newGuid, restoredFileList, diskPathSubstitutionList, out Exception postDiskRestoreWarning);
            // A returned warning is recorded and the icon is set, but merging still continues.
            if (postDiskRestoreWarning != null)
            {
                AddErrorMessage(postDiskRestoreWarning, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
                WarningIcon = true;
            }

            foreach (var item in sortedList)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Merging disk with child id: {item.Id} with it's parent id: {item.ParentId}");
                // Each entry merges the restored child disk at Id into its restored parent at
                // ParentId.
                VirtualMachineOperations.MergeVirtualHardDisk(item.Id, item.ParentId);
            }
        }

        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            BaseOperationResult OperationResult = base.BuildOperationResult(result, warningIcon);

            // Success counts the selected disks in DiskList rather than the files in their chains;
            // a base disk restored with two children still counts as 1.
            if (result == BaseResult.Success)
            {
                OperationResult.FilesProcessedCount = DiskRestorePareameters.DiskList.Count;
            }
            else
            {
                OperationResult.FilesProcessedCount = 0;
            }

            return OperationResult;
        }
    }
}
