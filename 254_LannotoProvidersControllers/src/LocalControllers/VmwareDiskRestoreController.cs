/*
 * Restores selected virtual disks from a VMware backup onto a chosen host and datastores, built on
 * the base restore controller's pre-restore, main and post-restore steps. The pre-restore step
 * rejects ESXi 5.x hosts, pairs each requested disk with its backup file, records per-disk size,
 * datastore and key in backupDisksInfo, checks free space per datastore and narrows
 * RestoreFileList to those files. The main step builds the VMware restore provider from that
 * shared disk info, prepares the restore and streams each disk through a deduplicated primary
 * restore while a timer keeps the host session alive. It always calls ReleaseRestore afterwards.
 * The remaining overrides set the processed-file count and the final progress state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    public class VmwareDiskRestoreController : BaseRestoreController
    {
        private const bool SkipCorruption = true;

        private readonly List<string> restoredFileList;
        /// <summary>
        /// Keyed by disk source path. Each tuple holds the backup file's final size, the
        /// destination datastore name and the backup file key parsed as an integer. It is filled in
        /// the pre-restore step and handed to the restore provider in the main step, so that step
        /// depends on it being populated first.
        /// </summary>
        private readonly Dictionary<string, LannotoTuple<long,string,int>> backupDisksInfo;

        /// <summary>
        /// Assigned in MainRestoreOperations before the keep-alive timer starts, because the timer
        /// handler calls into it.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        public VmwareDiskRestoreController(
            Job job,
            IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(
                job,
                providerFactory,
                controllerLoggerPathBuilder,
                logProviderFactory,
                logProvider)
        {
            restoredFileList = new List<string>();
            backupDisksInfo = new Dictionary<string, LannotoTuple<long,string, int>>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // These host versions are rejected by error code before any disk, free-space or
            // provider work is done.
            if (Job.HostOperatingSystem == HostOperatingSystemType.VMware50 ||
                Job.HostOperatingSystem == HostOperatingSystemType.VMware51 ||
                Job.HostOperatingSystem == HostOperatingSystemType.VMware55)
            {
                Logger.Trace(null, MethodBase.GetCurrentMethod(), "Vmware versions 5.0, 5.1 and 5.5 are not support disk restore.");
                throw new Exception("ALTERR_VMWAREDISKRESTORE_001");
            }

            // we have to build per datastore created this time, free space we need
            var restoreFiles = new List<BackupFile>();
            // Backup files are grouped by destination datastore name, so each datastore's free
            // space is checked once against every file placed on it.
            var datastoresFiles = new Dictionary<string, List<BackupFile>>();

            // all the virtual disks has to be copied
            // to the specified destination, but it is possible that their source path is different
            foreach (var disk in DiskRestorePareameters.DiskList)
            {
                // if there is no datastorename 
                if (RestoreParameters.DataStoreName == null)
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "RestoreParameters.DatastoreName value is null. Setting to the first datastore available to: " + disk.Value.SelectedDestinationPath);

                   // Only the first disk's datastore becomes the default, because the value is no
                   // longer null for later disks.
                   RestoreParameters.DataStoreName = disk.Value.DatastoreName;
                }

                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Selected Disk Source Path: " + disk.Key +
                    " Destination Path: " + disk.Value.SelectedDestinationPath);

                // Each disk key must equal a backup file's source path exactly. String.Equals is
                // ordinal and case-sensitive.
                var restoreFile = RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.Key));

                // int.Parse requires the backup file key to be numeric. Dictionary.Add throws if
                // the same source path is added twice.
                backupDisksInfo.Add(disk.Key, new LannotoTuple<long, string, int>(restoreFile.FinalSize, disk.Value.DatastoreName,int.Parse(restoreFile.Key)));
                restoreFiles.Add(restoreFile);

                if (datastoresFiles.ContainsKey(disk.Value.DatastoreName) == false)
                    datastoresFiles.Add(disk.Value.DatastoreName, new List<BackupFile> { restoreFile });
                else
                    datastoresFiles[disk.Value.DatastoreName].Add(restoreFile);
            }

            // Space is checked before RestoreFileList is narrowed, using only the files grouped
            // above.
            CheckDiskRestoreFreeSpace(ProviderFactory, datastoresFiles);
            
            // this is a small hack to make the platform independent source providers still can
            // create their source files, because for example the helper routes are checking that specialized members are not null
            RestoreFileList = restoreFiles;
        }

        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Main restore operations...");

            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Total is reset here so it can later accumulate the capacities of the disks being
            // restored.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);


            var restoreSucceeded = false;

            var restoredFiles = backupDisksInfo.Select(x=>x.Key).ToList();

            // A missing VM name defaults to a UTC timestamp with one-second resolution, for
            // example LannotoDiskRestore-2000-01-31-13-05-09.
            RestoreParameters.NewRestoreVmName = RestoreParameters.NewRestoreVmName ?? ("LannotoDiskRestore-"+DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss"));

            vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, RestoreParameters.RestoreToHost,
                RestoreParameters.NewRestoreVmName, null, RestoreParameters.DisableNicCard, ConfigurationProvider, 
                RestoreParameters.DataStoreName, restoredFiles, backupDisksInfo);


            CheckControllerAbort();

            // The interval is 600000 ms, which is ten minutes. The timer is created disabled and
            // only started once targets are built, but it is stopped and disposed in the outer
            // finally either way.
            var keepAliveTimer = new Timer(600000) {Enabled = false}; //every 10 minutes
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...");

                bool nicAttachmentFailed;
                vmwareRestoreProvider.PrepareRestore(out nicAttachmentFailed);

                // A NIC attachment failure does not stop the restore. It is recorded as an
                // Info-severity error message and processing continues.
                if (nicAttachmentFailed)
                {
                    var errorMessage =
                        Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID,
                            ErrorMessageOperationType.RESTORE, ErrorMessageSeverity.Info);

                    AddErrorMessage(errorMessage);
                }

                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Current = 0;
                SetProgressObject(ProgressObject);

                var restoreDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, this.CustomerId, Job.ClusterId, Job.VirtualMachineSystemId,
                    TemporaryFolderProvider.FolderPath, EncKey, Logger);
                var targets = new List<TargetDescriptor>();

                // Config-path entries are skipped. Each remaining disk gets a stream factory that
                // opens the provider's restore stream for a backup file name and wraps it in a
                // BlockSafeStream using 512 and the disk's original capacity. The factory only
                // runs when RestoreVm asks for it.
                foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    CheckControllerAbort();
                    targets.Add(new TargetDescriptor(restoreFile.SourceFilePath,
                        (string backupFilename) => new BlockSafeStream(vmwareRestoreProvider.GetRestoreStream(backupFilename,
                            Job.HostOperatingSystem), 512,
                            restoreFile.OriginalDiskCapacity, false, true), restoreFile.Key));
                    // Total is the sum of disk capacities. For example, disks of 40 GiB and 60 GiB
                    // give a Total of 100 GiB.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                var primaryRestore = new PrimaryRestore {Progress = ProgressObject};
                // Dedup progress updates are passed straight to SetProgressObject.
                primaryRestore.ProgressEvent += OnProgressEvent;

                //Start Keep alive timer
                keepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                // Each tick calls the provider so the host session stays active during a long data
                // transfer.
                keepAliveTimer.Start();


                ControlEvents controlEvents = null;
                try
                {
                    controlEvents = new ControlEvents(this, Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    SetProgressObject(ProgressObject);

                    // Sandbox restores pass no corruption callback, so corrupted blocks there add
                    // no warning. Other restores call AddCorruptionWarning, bounded by the
                    // configured maximum of corrupted blocks.
                    var restoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks,
                        RestoreParameters.SandboxRestore ? null : new Action(AddCorruptionWarning));

                    primaryRestore.RestoreVm(RepoProvider, restoreDescriptor, targets.ToArray(), restoredFileList,
                        controlEvents, RestoreParameters.SandboxRestore, false,
                        restoreContext,
                        ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider,
                            restoreDescriptor.SessionFolder, Logger), true, true);

                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject);
                }
                finally
                {
                    // The inner finally unsubscribes the handler and disposes controlEvents
                    // whether or not RestoreVm throws.
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                ((RestoreRetrospective) (Job.OperationRetrospective)).RestoredVirtualMachineSystemId =
                    vmwareRestoreProvider.GetRestoredVirtualMachineId();
                // This is set only after the restored VM id has been recorded. ReleaseRestore
                // receives it to learn whether the restore completed.
                restoreSucceeded = true;
            }
            finally
            {
                // The timer is stopped before release so no keep-alive call reaches the provider
                // during or after ReleaseRestore. A failure here is only logged and does not
                // prevent the release.
                try
                {
                    // Closing keep alive timer
                    Log(MethodBase.GetCurrentMethod().Name, "Closing keep alive timer");
                    keepAliveTimer.Stop();
                    keepAliveTimer.Dispose();
                }
                catch (Exception keepAliveTimerCloseException)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", keepAliveTimerCloseException);
                }

                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    vmwareRestoreProvider.ReleaseRestore(restoreSucceeded);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception releaseException)
                {
                    // If the restore had succeeded, a release failure is rethrown. If it had
                    // already failed, the release error is only logged, so the original exception
                    // keeps propagating out of the finally block.
                    if (restoreSucceeded)
                        throw;

                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", releaseException);
                }
            }
        }

        private void CheckDiskRestoreFreeSpace(
            IProviderFactory providerFactory,
            Dictionary<string, List<BackupFile>> datastoresFiles)
        {
            var freeSpaceOverridePath = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent,
                FileAndFolderNames.OverrideFreeSpaceFile);

            // Either the restore parameter or the existence of the override file in the profile
            // override folder skips the check.
            var freeSpaceOverride = RestoreParameters.FreeSpaceOverride || FileOp.Exists(freeSpaceOverridePath);

            if (freeSpaceOverride == false)
            {
                foreach (KeyValuePair<string, List<BackupFile>> keyValuePair in datastoresFiles)
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Getting free space on datastore " + keyValuePair.Key);

                    // Each datastore's free space is read from the target host and compared with
                    // that datastore's file list. FreeSpaceHelper decides the outcome.
                    FreeSpaceHelper.CheckFreeSpace(
                        providerFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(
                            RestoreParameters.RestoreToHost, keyValuePair.Key),
                        keyValuePair.Value,
                        Logger);
                }
            }
            else
            {
                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Skipped free space check");
            }
        }

        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // The server-time request acts as the keep-alive. It runs on the timer's thread pool
            // callback, not on the restore thread.
            vmwareRestoreProvider.GetServerTime();
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            var operationResult = base.BuildOperationResult(result, warningIcon);

            if (result == BaseResult.Success)
            {

                // On success, the count is the number of requested disks, not the number of files
                // the restore wrote. Every other result reports zero.
                operationResult.FilesProcessedCount = DiskRestorePareameters.DiskList.Count;
            }
            else
            {
                operationResult.FilesProcessedCount = 0;
            }

            return operationResult;
        }


        protected override void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...");
            
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            // The closing stage disables abort, shows a marquee and clears the file total.
            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject);
        }

    }
}
