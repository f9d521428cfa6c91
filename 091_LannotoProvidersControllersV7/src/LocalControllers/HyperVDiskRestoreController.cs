/*
 * Restores Hyper-V virtual disks from a backup version to chosen destinations. Before the restore,
 * it checks host OS compatibility, prepares locations, walks each selected disk's differencing
 * chain, maps every chain file to its destination and checks free space. The main step builds one
 * target descriptor per chain file, runs a dedup data restore, and deletes partly restored files
 * if that restore throws. Afterwards, for backups from hosts older than Windows2016, restored
 * child disks are merged into their parents, in the order given by a built disk tree. The
 * pre-restore step fills the fields that the later steps read, so it must run first.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Constants.CSVFields;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reporting;
using Lannoto.Contracts.Data.TestOperations;
using Lannoto.Contracts.Exceptions.Alteration;
using Lannoto.Contracts.Exceptions.Alteration.Data;
using Lannoto.Contracts.Exceptions.Alteration.Data.Actions;
using Lannoto.Contracts.Exceptions.Alteration.Infrastructure;
using Lannoto.Contracts.Interfaces.CloudArchive;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.FileSystem;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Providers.DataTransfer;
using Lannoto.Contracts.Providers.DataTransfer.FractoProxy;
using Lannoto.Contracts.Providers.Security;
using Lannoto.Contracts.Providers.VSS;
using Lannoto.Providers.Buses;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Base;
using Lannoto.Providers.Deduplication.Configuration.Deduplication;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.Base;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Volumes.Base;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.OffsiteServer.Client;
using Lannoto.Providers.OnDemandOperations;
using Lannoto.Resources.Strings;

#endregion

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    /// <summary>
    /// Keeps per-restore state across the pre-restore, main and post-restore overrides: destination
    /// map, disk path substitutions and the list of files written.
    /// </summary>
    public class HyperVDiskRestoreController : BaseRestoreController
    {
        private const bool SkipCorrupted = true;
        /// <summary>
        /// Uppercase GUID made once per controller; it identifies the VSS restore provider and is
        /// passed to the post-restore disk methods.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// Filled by the data restore as files are written; read to delete them on failure, to log
        /// them on success, and by the merge step.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Null until PlatformSpecificPreRestoreOperations runs, so the main and post-restore steps
        /// depend on that call coming first.
        /// </summary>
        private SharedDiskRestoreOperations sharedDiskRestoreOperations;
        /// <summary>
        /// Replaced on every CheckFreeSpace call, so after pre-restore it holds the provider for
        /// the last selected disk's destination.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;
        /// <summary>
        /// Handed to GetAndCheckDestDiskRestore and PostDiskRestoreMethods, and later looked up by
        /// backup path to get the disk ids used for merging.
        /// </summary>
        private readonly SortedList<string, string> diskPathSubstitutionList;
        /// <summary>
        /// Maps each chain file's PlatformFilePath to its destination string; SortedList.Add throws
        /// on a duplicate key, so a file reached from two selected disks stops the pre-restore.
        /// </summary>
        private readonly SortedList<string, string> restoreDestinations;

        public HyperVDiskRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            newGuid = Guid.NewGuid().ToString().ToUpper();
            restoredFileList = new List<string>();
            diskPathSubstitutionList = new SortedList<string, string>();
            restoreDestinations = new SortedList<string, string>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // If the OS lookup throws, the default enum value goes into the compatibility check
            // below instead of the real host OS.
            HostOperatingSystemType hostOperatingSystemType = default(HostOperatingSystemType);
            try
            {
                hostOperatingSystemType = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", e);
            }

            // Compares the current host OS against the OS recorded in the backup history before
            // anything is written.
            RestoreProvider.CheckVersionCompatibility(hostOperatingSystemType, BackupHistoryEntry.HostOperatingSystem);

            // Locations are prepared before any destination is used for free-space checks or
            // restore.
            PrepareLocations();

            sharedDiskRestoreOperations = new SharedDiskRestoreOperations(Job, ProviderFactory, Logger);

            List<BackupFile> restoreFileList = new List<BackupFile>();
            foreach (var disk in DiskRestorePareameters.DiskList)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    $"Selected Disk Source Path: {disk.Key} Destination Path: {disk.Value}", null);
                // Only Hyper-V disk files are searched, so each chain holds the selected disk plus
                // its descendants and nothing else.
                var filelist = GetSelectedDiskToRestore(
                    RestoreFileList.Where(x => SourceFileTypes.IsFileHyperVDisk(x.SourceFilePath)).ToList(), disk.Key);

                foreach (var restoreFile in filelist)
                {
                    // The prepared Location wins when set; otherwise the user's selected path
                    // string is the destination.
                    restoreDestinations.Add(restoreFile.PlatformFilePath, disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath);
                }

                restoreFileList.AddRange(filelist);

                // Free space is checked per selected disk against that disk's own destination, not
                // as one total.
                CheckFreeSpace(filelist, disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath);
            }
            // Replacing the list drops every file that is not part of a selected disk chain, so
            // the later steps see only these.
            RestoreFileList = restoreFileList;
        }

        private void PrepareLocations()
        {
            foreach (var disk in DiskRestorePareameters.DiskList)
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    $"Preparing backup location {disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath}",
                    null);


                // Only entries with a Location object are prepared; plain selected paths skip this
                // and are never rejected here.
                if (disk.Value.Location != null && !ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(
                    ProviderFactory.DriveProvider, Logger, disk.Value.Location, false))
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        $"Location  {disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath} could not be prepared",
                        null);
                    // The message carries an error code and the location that failed, split by the
                    // marker shown.
                    throw new Exception($"ALTERR_DRIVELOCATION_002|^|{disk.Value.Location?.ToString() ?? disk.Value.SelectedDestinationPath}");
                }
            }
        }

        private void CheckFreeSpace(List<BackupFile> disksList, string restorePath)
        {
            string logPath = ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "VSS log file to use = " + logPath, null);
            // A new VSS restore provider is created for this destination and passed to the
            // free-space check below.
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, restorePath, logPath, Logger);

            // The check is skipped when the parameters ask for an override or the override marker
            // file exists in the profile override folder.
            if (!DiskRestorePareameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                long restoreFileListSize = 0;
                // Sums OriginalSize of non-excluded files; for example 10 GB and 5 GB kept plus 3
                // GB excluded gives 15 GB required.
                foreach (var file in disksList.Where(file => !file.Excluded))
                {
                    restoreFileListSize += file.OriginalSize;
                }
                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, null, restorePath, restoreFileListSize);
            }
        }

        /// <summary>
        /// Forwards dedup progress into the controller's progress object.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress, false);
        }

        protected override void MainRestoreOperations()
        {
            string currentMethodName = MethodBase.GetCurrentMethod().Name;
            Log(currentMethodName, "Main restore operations...", null);

            // Lets an abort requested before the restore begins stop it before any file is
            // written.
            CheckControllerAbort();

            // Set only after the restore and its cleanup finish without throwing; the outer
            // finally uses it to choose between deleting and logging.
            bool success = false;

            try
            {
                Log(currentMethodName, "Starting to process file list...", null);

                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject);
                var restoreDescriptor = new RestoreDescriptor(
                    RestoreParameters.VersionTime,
                    CustomerId,
                    Job.ClusterId,
                    Job.VirtualMachineSystemId,
                    TemporaryFolderProvider.FolderPath,
                    EncKey,
                    Logger);


                // Total is unknown here, so a marquee is shown instead of a percentage.
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                List<ITargetDescriptor> targetDescriptors = new List<ITargetDescriptor>();

                foreach (var restoreFile in RestoreFileList)
                {
                    CheckControllerAbort();

                    // Keys were recorded during pre-restore; a miss leaves the destination null
                    // when passed on.
                    restoreDestinations.TryGetValue(restoreFile.PlatformFilePath, out var restoreDestinationPath);

                    // Resolves the actual destination disk path, honouring the
                    // overwrite-existing-disks choice.
                    var blGetAndCheckDestDiskRestore = sharedDiskRestoreOperations.GetAndCheckDestDiskRestore(restoreDestinationPath, diskPathSubstitutionList,
                        restoreFile.PlatformFilePath, DiskRestorePareameters.OverwriteExistingDisks);

                    // Windows2016 backups get a descriptor keyed by SourceFilePath with a factory
                    // that opens a 2016-format disk stream from the stored size, block size,
                    // sector size and identifier; other hosts use PlatformFilePath and no factory.
                    if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2016 &&
                        SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                    {
                        // The stored sector size is cast to the stream's sector size enum before
                        // the factory captures it.
                        var sectorSize = (VirtualDiskStream.VhdSectorSize)restoreFile.VHDSectorSize;
                        targetDescriptors.Add(new TargetDescriptor(restoreFile.SourceFilePath, blGetAndCheckDestDiskRestore,
                            restoreFile.FinalSize, (path) => sharedDiskRestoreOperations.Get2016Stream(
                                    path,
                                    restoreFile.FinalSize,
                                    restoreFile.VHDBlockSize,
                                    sectorSize,
                                    restoreFile.VHDIdentifier)));

                        // Skips the plain descriptor so each file gets exactly one target.
                        continue;
                    }

                    targetDescriptors.Add(new TargetDescriptor(restoreFile.PlatformFilePath, blGetAndCheckDestDiskRestore, restoreFile.FinalSize));
                }

                PrimaryRestore dataRestore = new PrimaryRestore()
                {
                    Progress = ProgressObject
                };
                dataRestore.ProgressEvent += OnProgressEvent;

                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject);

                // Corrupted blocks are allowed up to the configured maximum; a sandbox restore
                // passes no callback, so no corruption warning is added for it.
                var restreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? null : (System.Action)AddCorruptionWarning);

                // Declared outside the try so the finally can detach the handler and dispose even
                // if construction or the restore throws.
                ControlEvents controlEvents = null;
                try
                {
                    controlEvents = new ControlEvents(this, Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;

                    // The flag after the verification provider is false only for Windows2016
                    // backups, matching the descriptor choice above.
                    dataRestore.RestoreVm(RepoProvider, restoreDescriptor, targetDescriptors.ToArray(),
                        restoredFileList,
                        controlEvents, RestoreParameters.SandboxRestore, false, restreContext, ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, restoreDescriptor.SessionFolder, Logger),
                        BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.Windows2016, true);
                }
                finally
                {
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                // Abort is turned off once the data is written, before completion work begins.
                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);
                success = true;
            }
            finally
            {
                // Runs on any exception, including an abort, and removes every file the restore
                // recorded so far.
                if (!success)
                {
                    Log(currentMethodName, "Restore Failure, deleting Files", null);

                    foreach (string file in restoredFileList)
                    {
                        Log(currentMethodName, "Deleting: " + file, null);

                        // Delete errors are logged and swallowed so remaining files are still
                        // tried and the original exception keeps propagating.
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception e)
                        {
                            Log(currentMethodName, "Exception when deleting file", e);
                        }
                    }
                }
                else
                {
                    Log(currentMethodName, "RestoreDirectory Success", null);

                    foreach (string item in restoredFileList)
                    {
                        Log(currentMethodName, "Copied File: " + item, null);
                    }
                }
            }
        }

        protected override void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...", null);

            // Switches the progress display to completion and forbids abort during the merge work.
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject);

            MergingDisks();
        }

        /// <summary>
        /// Starts at each file whose SourceFilePath equals the selected disk and follows children
        /// by ParentPath; for example base A, B with parent A and C with parent B, selecting A,
        /// gives [A, B, C] in that order.
        /// </summary>
        private List<BackupFile> GetSelectedDiskToRestore(List<BackupFile> restoreFileList, string selectedDisk)
        {
            var ret = new List<BackupFile>();

            foreach (var restoreFile in restoreFileList)
            {
                if (restoreFile.SourceFilePath.Equals(selectedDisk))
                {
                    var backupFile = restoreFile;
                    while (backupFile != null)
                    {
                        ret.Add(backupFile);
                        backupFile = GetDiskChild(restoreFileList, backupFile.SourceFilePath);
                        if (backupFile == null)
                        {
                            break;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the single file whose ParentPath equals the given path, or null at the end of a
        /// chain; a branching chain with more than one child throws.
        /// </summary>
        private BackupFile GetDiskChild(List<BackupFile> restoreFileList, string parentPath)
        {
            if (restoreFileList.Count(x => x.ParentPath == parentPath) > 1)
            {
                throw new Exception("ALTERR_HYPERVDISKRESTORECONTROLLER_001");
            }

            foreach (var restoreFile in restoreFileList)
            {
                if (restoreFile.ParentPath == parentPath)
                {
                    return restoreFile;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns backup parent and child paths into restored disk ids through the substitution
        /// list; a null path or missing entry leaves that id null, so a base disk gets a null
        /// ParentId.
        /// </summary>
        private DiskTree GetRestoredDisksTree(string parentBackupDiskPath, string childBackupDiskPath)
        {
            string parentId = null;
            string childId = null;

            if (parentBackupDiskPath != null)
            {
                diskPathSubstitutionList.TryGetValue(parentBackupDiskPath, out parentId);
            }

            if (childBackupDiskPath != null)
            {
                diskPathSubstitutionList.TryGetValue(childBackupDiskPath, out childId);
            }

            DiskTree ret = new DiskTree { Id = childId, ParentId = parentId };
            return ret;
        }

        private void MergingDisks()
        {
            // Skipped for backups from Windows2016 or later hosts, decided by enum order, and when
            // there are fewer than two files, so nothing needs merging.
            if (BackupHistoryEntry.HostOperatingSystem >= HostOperatingSystemType.Windows2016 || RestoreFileList.Count <= 1)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Merging snapshots disks not needed. OS {BackupHistoryEntry.HostOperatingSystem} and number of restore files {RestoreFileList.Count}", null);
                return;
            }
            var diskTreeList = new List<DiskTree>();

            // One tree node per restored file, linking its id to its parent's id.
            foreach (var restoreFile in RestoreFileList)
            {
                var restoredDisksTree = GetRestoredDisksTree(restoreFile.ParentPath, restoreFile.SourceFilePath);
                diskTreeList.Add(restoredDisksTree);
            }

            // The built tree is flattened into the order in which child disks must be merged into
            // parents.
            IList<DiskTree> mergingDiskTreeList = DiskTrees.MergingOrderList(DiskTrees.BuildTree(diskTreeList));

            Exception exception = null;
            if (mergingDiskTreeList.Count > 0)
            {
                // Runs with the same GUID and substitution list used during restore, before any
                // merge.
                sharedDiskRestoreOperations.PostDiskRestoreMethods(newGuid, restoredFileList, diskPathSubstitutionList, out exception);
                if (exception != null)
                {
                    // A parent-lookup failure comes back as a warning; that disk is skipped and the merges still run.
                    ErrorMessage msg = ErrorMessageHandler.BuildFromException(DateTime.Now, exception, Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Fatal, false);
                    msg.Severity = ErrorMessageSeverity.Warning;
                    WarningIcon = true;
                    AddErrorMessage(msg);
                }
                foreach (var diskTree in mergingDiskTreeList)
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Merging disk with child id: {diskTree.Id} with it's parent id: {diskTree.ParentId}", null);
                    // Each child is merged into its parent in the order returned above.
                    VirtualMachineOperations.MergeVirtualHardDisk(diskTree.Id, diskTree.ParentId);
                }
            }
        }

        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            BaseOperationResult operationResult = base.BuildOperationResult(result, warningIcon);

            if (result == BaseResult.Success)
            {
                // Counts selected disks, not chain files; one disk with a three-file chain reports
                // 1, and any non-success result reports 0.
                operationResult.FilesProcessedCount = DiskRestorePareameters.DiskList.Count;
            }
            else
            {
                operationResult.FilesProcessedCount = 0;
            }

            return operationResult;
        }
    }
}
