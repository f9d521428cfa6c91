/*
 * Restores selected virtual disks from a VMware backup version onto datastores of a target host.
 * PlatformSpecificPreRestoreOperations rejects ESXi 5.x hosts and fills backupDisksInfo from the
 * chosen disk list. It also groups the matching backup files by destination datastore for a
 * free-space check and narrows RestoreFileList to those files. MainRestoreOperations relies on
 * that state: it builds the restore provider from backupDisksInfo and hands one lazily opened disk
 * stream per file to PrimaryRestore, while a timer calls GetServerTime every ten minutes. Its
 * finally blocks stop the timer and release the restore, passing whether it succeeded.
 */
namespace Lannoto.Providers.Controllers.CDPLocalControllers
{
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Streams;
    using Lannoto.Common.Constants;
    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.DriveSharing;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Contracts.Interfaces.Providers;
    using Lannoto.Providers.Controllers.Helpers;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Resources.Strings;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Timers;

    public class CdpVmwareDiskRestoreController : CdpBaseRestoreController
    {
        private const bool SkipCorruption = true;
        /// <summary>
        /// Handed to PrimaryRestore.RestoreVm as its restored-files list; this class only creates
        /// it and passes it on.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Assigned in MainRestoreOperations; the stream delegates and the keep-alive handler
        /// dereference it, so they only work once it is set.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;
        /// <summary>
        /// Keyed by source disk path; the value holds the backup file's FinalSize, the destination
        /// datastore name and the backup file Key parsed as an int.
        /// </summary>
        private readonly Dictionary<string, LannotoTuple<long, string, int>> backupDisksInfo;

        public CdpVmwareDiskRestoreController(
            Job job,
            IProviderFactory providerFactory,
            IDriveSharing driveSharing,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            this.restoredFileList = new List<string>();
            this.backupDisksInfo = new Dictionary<string, LannotoTuple<long, string, int>>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Hosts on these versions fail the job with an error code before any disk state is
            // built.
            if (this.Job.HostOperatingSystem == HostOperatingSystemType.Vmware50 || this.Job.HostOperatingSystem == HostOperatingSystemType.Vmware51 || this.Job.HostOperatingSystem == HostOperatingSystemType.Vmware55)
            {
                this.Logger.Trace(null, MethodInfo.GetCurrentMethod(), "Vmware versions 5.0, 5.1 and 5.5 are not support disk restore.");
                throw new Exception("ALTERR_VMWAREDISKRESTORE_001");
            }

            List<BackupFile> destinationDisksFilesToRestore = new List<BackupFile>();
            Dictionary<string, List<BackupFile>> datastoresFiles = new Dictionary<string, List<BackupFile>>();

            foreach (KeyValuePair<string, VirtualDiskRestoreDestination> disk in this.DiskRestorePareameters.DiskList)
            {
                // Only an unset DataStoreName is filled, so the first disk's datastore becomes the
                // default and later disks leave it unchanged.
                if (this.RestoreParameters.DataStoreName == null)
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "RestoreParameters.DatastoreName value is null. Setting to the first datastore available to: " + disk.Value.SelectedDestinationPath, null);
                    this.RestoreParameters.DataStoreName = disk.Value.DatastoreName;
                }

                this.Log(MethodInfo.GetCurrentMethod().Name, string.Format("Selected Disk Source Path: {0} Destination Path: {1}", disk.Key, disk.Value.SelectedDestinationPath), null);

                // If no backup file has this source path, restoreDisk is null and the next line
                // throws.
                BackupFile restoreDisk = this.RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.Key));
                // int.Parse throws if the file Key is not numeric, and Add throws if the same disk
                // key appears twice; e.g. FinalSize 1073741824, datastore "ds1" and Key "2" store
                // (1073741824, "ds1", 2).
                this.backupDisksInfo.Add(disk.Key, new LannotoTuple<long, string, int>(restoreDisk.FinalSize, disk.Value.DatastoreName, int.Parse(restoreDisk.Key)));

                destinationDisksFilesToRestore.Add(restoreDisk);

                // Grouping by datastore lets the free-space check compare each datastore against
                // the sum of every disk sent to it, not disk by disk.
                if (datastoresFiles.ContainsKey(disk.Value.DatastoreName))
                {
                    datastoresFiles[disk.Value.DatastoreName].Add(restoreDisk);
                }
                else
                {
                    datastoresFiles.Add(disk.Value.DatastoreName, new List<BackupFile> { restoreDisk });
                }
            }

            // Check restore space

            this.CheckDiskRestoreFreeSpace(this.ProviderFactory, datastoresFiles);
            // Replacing the list makes the main phase restore only the selected disks, in DiskList
            // order.
            this.RestoreFileList = destinationDisksFilesToRestore;
        }

        protected override void MainRestoreOperations()
        {
            this.Log(MethodInfo.GetCurrentMethod().Name, "Main restore operations...");

            // Progress Object
            this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Reset here because Total is rebuilt below as the sum of the disk capacities.
            this.ProgressObject.Total = 0;
            this.SetProgressObject(this.ProgressObject);

            bool restoredSuccess = false;

            // The provider receives the selected source disk paths together with backupDisksInfo
            // for their sizes and datastores.
            List<string> sourceFileNames = this.backupDisksInfo.Select(x => x.Key).ToList();

            // When no name is given, a UTC timestamp to the second makes the new VM name differ
            // between runs.
            this.RestoreParameters.NewRestoreVmName = this.RestoreParameters.NewRestoreVmName ?? "LannotoDiskRestore-" + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss");
            // No VM config stream is passed here; the disk layout comes from sourceFileNames and
            // backupDisksInfo.
            this.vmwareRestoreProvider = this.ProviderFactory.GetVmwareRestoreProvider(this.Logger, this.RestoreParameters.RestoreToHost, this.RestoreParameters.NewRestoreVmName, null, this.RestoreParameters.DisableNicCard, this.ConfigurationProvider, this.RestoreParameters.DataStoreName, sourceFileNames, this.backupDisksInfo);

            this.Log(MethodInfo.GetCurrentMethod().Name, "Got provider");

            this.CheckControllerAbort();

            // 600000 ms is ten minutes. The timer is created disabled and declared outside the try
            // so the finally block can always stop and dispose it, even when it never started.
            Timer esxiSessionKeepAliveTimer = new Timer(600000) { Enabled = false };
            try
            {
                this.Log(MethodInfo.GetCurrentMethod().Name, "Preparing restore...");

                // A NIC removed during preparation is only recorded as a non-fatal warning
                // message; the restore goes on.
                this.vmwareRestoreProvider.PrepareRestore(out bool networkCardRemovedDuringRestore);

                if (networkCardRemovedDuringRestore)
                {
                    var message = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), this.Job.ID, ErrorMessageOperationType.RestoreGuestDisk);

                    this.AddErrorMessage(message, false);
                }

                this.Log(MethodInfo.GetCurrentMethod().Name, "Starting to process file list...");

                // Progress Object - Restoring Data
                this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                this.ProgressObject.Current = 0;
                this.SetProgressObject(this.ProgressObject);

                RestoreDescriptor restoreDescriptor = new RestoreDescriptor(this.RestoreParameters.VersionTime, this.CustomerId, this.Job.ClusterId, this.Job.VirtualMachineSystemId, this.TemporaryFolderProvider.FolderPath, this.EncKey, this.Logger);
                List<Deduplication.Contracts.TargetDescriptor> fileList = new List<Deduplication.Contracts.TargetDescriptor>();

                // The config entry is not a disk and has no restore target.
                foreach (BackupFile restoreFile in this.RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    this.CheckControllerAbort();
                    // The delegate runs only when the dedup layer opens the target. It wraps the
                    // provider stream in 512-byte blocks up to the disk's OriginalDiskCapacity,
                    // and each iteration captures its own restoreFile.
                    fileList.Add(new Deduplication.Contracts.TargetDescriptor(restoreFile.SourceFilePath, delegate (string backupFilename)
                    {
                        return new BlockSafeStream(this.vmwareRestoreProvider.GetRestoreStream(backupFilename, this.Job.HostOperatingSystem), BlockAlignedTransfer.DiskBlocksize512Bytes, restoreFile.OriginalDiskCapacity, false, true);
                    }, restoreFile.Key));

                    // Progress Total is the sum of capacities; e.g. disks of 100 and 300 give a
                    // Total of 400.
                    this.ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                PrimaryRestore controller = new PrimaryRestore()
                {
                    Progress = this.ProgressObject
                };
                // Progress raised by the dedup restore is forwarded to the job through
                // OnProgressEvent.
                controller.ProgressEvent += this.OnProgressEvent;

                esxiSessionKeepAliveTimer.Elapsed += this.EsxiSessionKeepAliveElapsedEvent;
                esxiSessionKeepAliveTimer.Start();

                // Declared before the try so the finally can unsubscribe and dispose it; it stays
                // null if its constructor throws.
                ControlEvents eventHandler = null;
                try
                {
                    eventHandler = new ControlEvents(this, this.Logger);
                    eventHandler.StateChange += this.DataTransferProgressEvent;
                    // Abort is allowed only while data transfer runs and is turned off again right
                    // after RestoreVm returns.
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.SetProgressObject(this.ProgressObject);

                    // Sandbox restores pass no callback, so corrupted blocks within the
                    // MaximumCorruptedBlocks limit add no warning to them.
                    var context = new RestoreContext(this.ConfigurationProvider.MaximumCorruptedBlocks, this.RestoreParameters.SandboxRestore ? null : new Action(this.AddCorruptionWarning));

                    controller.RestoreVm(
                        this.RepoProvider,
                        restoreDescriptor,
                        fileList.ToArray(),
                        this.restoredFileList,
                        eventHandler,
                        this.RestoreParameters.SandboxRestore,
                        supportSplitDeltaFile: false,
                        context: context,
                        dataVerificationProvider: this.ProviderFactory.GetDataVerificationProvider(null, this.ConfigurationProvider, restoreDescriptor.SessionFolder, this.Logger));

                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.AllowAbort = false;
                    this.SetProgressObject(this.ProgressObject);
                }
                finally
                {
                    if (eventHandler != null)
                    {
                        eventHandler.StateChange -= this.DataTransferProgressEvent;
                        eventHandler.Dispose();
                    }
                }

                ((RestoreRetrospective)this.Job.OperationRetrospective).RestoredVirtualMachineSystemId = this.vmwareRestoreProvider.GetRestoredVirtualMachineId();

                // Set only after the restored VM id has been recorded, so any earlier exception
                // leaves it false for the release call.
                restoredSuccess = true;
            }
            finally
            {
                // Timer cleanup has its own try so a failure there is logged and cannot skip
                // releasing the restore.
                try
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Closing keep alive timer");
                    esxiSessionKeepAliveTimer.Stop();
                    esxiSessionKeepAliveTimer.Dispose();
                }
                catch (Exception e) { this.Log(MethodInfo.GetCurrentMethod().Name, "Keep alive timer could not be closed", e); }

                try
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Releasing restore");
                    // The provider is told whether the transfer succeeded, so it can finish or
                    // undo the restore.
                    this.vmwareRestoreProvider.ReleaseRestore(restoredSuccess);
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Done");
                }
                catch (Exception ex)
                {
                    // When the restore already failed, a release error is only logged, so the
                    // original exception keeps propagating from the finally block instead of being
                    // replaced.
                    if (restoredSuccess)
                    {
                        // Throw the exception here since the success is contingent on the release working
                        throw;
                    }

                    this.Log(MethodInfo.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                }
            }
        }

        /// <summary>
        ///     Check for free space in all datastores
        /// </summary>
        private void CheckDiskRestoreFreeSpace(IProviderFactory providerFactory, Dictionary<string, List<BackupFile>> datastoresFiles)
        {
            // The check is skipped when the parameters request an override or the override file
            // exists in the profile override folder.
            if (!this.RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                foreach (KeyValuePair<string, List<BackupFile>> datastoreFiles in datastoresFiles)
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Getting free space on datastore " + datastoreFiles.Key);
                    // Each datastore's reported free space is checked against only the files
                    // routed to it.
                    FreeSpaceHelper.CheckFreeSpace(providerFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(this.RestoreParameters.RestoreToHost, datastoreFiles.Key), datastoreFiles.Value, this.Logger);
                }
            }
            else
            {
                this.Log(MethodInfo.GetCurrentMethod().Name, "Skipped free space check");
            }
        }

        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Elapsed is raised on a thread-pool thread, so this call runs concurrently with the
            // transfer.
            this.vmwareRestoreProvider.GetServerTime();
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Copies the dedup layer's progress object into the job's progress.
            this.SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Build up the message to send back to the program to display to the user.
        /// </summary>
        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            BaseOperationResult operationResult = base.BuildOperationResult(result, warningIcon);

            // Success reports the number of selected disks; any other result reports zero.
            if (result == BaseResult.Success)
            {
                //number of disk restored
                operationResult.FilesProcessedCount = this.DiskRestorePareameters.DiskList.Count;
            }
            else
            {
                operationResult.FilesProcessedCount = 0;
            }

            return operationResult;
        }

        protected override void PostRestoreOperations()
        {
            this.Log(MethodInfo.GetCurrentMethod().Name, "Post restore operations...");

            // Progress Object
            this.ProgressObject.CurrentSubOperationCode = "COMPLETING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            // Resetting FileTotal here clears the file total for the completing step.
            this.ProgressObject.FileTotal = 0;
            this.SetProgressObject(this.ProgressObject);
        }
    }
}
