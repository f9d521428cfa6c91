/*
 * Restores selected VMware virtual disks from a backup into a new VM on an ESXi host, filling in
 * the platform-specific stages of a base restore controller. The pre-restore stage matches each
 * selected disk to its backup file, records its size, destination datastore and device key in
 * backupDisksInfo, narrows RestoreFileList to those files and checks datastore free space. The
 * main stage hands backupDisksInfo to a VMware restore provider, builds one target stream per disk
 * and runs the repository restore while a timer keeps the ESXi session alive. Once the provider
 * exists, cleanup stops the timer and releases the restore whether or not the transfer succeeded.
 */
#region Using Directives

using Lannoto.Base.Common;
using Lannoto.Base.Errors;
using Lannoto.Base.Extensions;
using Lannoto.Base.Helpers;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.ProgressObject;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Providers.Osp.Web.v3.Commands.Clusters;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;

#endregion

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    /// <summary>
    /// Vmware disk restore controller
    /// </summary>
    public class VmwareDiskRestoreController : BaseRestoreController
    {
        #region Constants

        private const bool SkipCorruption = true;

        #endregion

        #region Fields

        /// <summary>
        /// Handed to RestoreVm in the main stage; it starts empty for each controller instance.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Created in MainRestoreOperations; the keep-alive handler and the release in the cleanup
        /// both call it, so they depend on that creation having happened first.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;
        /// <summary>
        /// Keyed by the disk's source file path; the tuple holds the backup file's final size, the
        /// destination datastore name and the backup file Key parsed as an int. It is filled in the
        /// pre-restore stage and passed whole to the restore provider.
        /// </summary>
        private readonly Dictionary<string, LannotoTuple<long, string, int>> backupDisksInfo;

        #endregion

        #region Constructors

        /// <summary />
        public VmwareDiskRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logger, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logger, remote, remoteInvokerAddress)
        {
            restoredFileList = new List<string>();
            backupDisksInfo = new Dictionary<string, LannotoTuple<long, string, int>>();
        }

        #endregion

        #region Overriden

        /// <summary>
        /// Runs before the main stage: rejects the three listed ESX host types, then builds the
        /// per-disk data and the trimmed file list that MainRestoreOperations relies on.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Rejecting these host types before any state is built means backupDisksInfo stays
            // empty and no free space check runs.
            if (Job.HostOperatingSystem == HostOperatingSystemType.VMwareESX50org ||
                Job.HostOperatingSystem == HostOperatingSystemType.VMwareESX51org ||
                Job.HostOperatingSystem == HostOperatingSystemType.VMwareESX55org)
            {
                Logger.Trace(null, MethodBase.GetCurrentMethod(), "Vmware versions 5.0, 5.1 and 5.5 are not support disk restore.");

                // ALTERR_VMWAREDISKRESTORE_001
                throw new Exception("ALTERR_VMWAREDISKRESTORE_001");
            }

            // use a tuple to store the source file path, datastore name and virtual device key
            // the source file path is going to be the dictionary key as the datastore name is needed for free space check

            List<BackupFile> backupList = new List<BackupFile>();
            // Groups the selected backup files by destination datastore so each datastore is
            // checked once against all files bound for it; for example, two disks going to
            // datastore A and one to B give two entries holding two files and one file.
            Dictionary<string, List<BackupFile>> datastoresFiles = new Dictionary<string, List<BackupFile>>();

            // only restore disks for the VMs based on the source VM selection
            foreach (var disk in DiskRestorePareameters.DiskList)
            {
                // Only the first disk can fill a missing default, because after that the value is
                // no longer null; when none was chosen, the VM-level datastore is the first
                // disk's.
                if (RestoreParameters.DataStoreName == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"RestoreParameters.DatastoreName value is null. Setting to the first datastore available to: {disk.Value}");
                    RestoreParameters.DataStoreName = disk.Value.DatastoreName;
                }
                Log(MethodBase.GetCurrentMethod().Name, $"Selected Disk Source Path: {disk.Key} Destination Path: {disk.Value}");

                // Matches on the exact source path; the matched file's Key must be an integer
                // string, because it is parsed as the device key on the next line.
                BackupFile restoreFile = RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.Key));
                // Dictionary.Add throws ArgumentException if the same source path is already
                // present.
                backupDisksInfo.Add(disk.Key, new LannotoTuple<long, string, int>(restoreFile.FinalSize, disk.Value.DatastoreName, int.Parse(restoreFile.Key)));

                backupList.Add(restoreFile);

                // also add the destination datastore for free space checks
                if (datastoresFiles.ContainsKey(disk.Value.DatastoreName))
                {
                    datastoresFiles[disk.Value.DatastoreName].Add(restoreFile);
                }
                else
                {
                    datastoresFiles.Add(disk.Value.DatastoreName, new List<BackupFile> { restoreFile });
                }
            }

            // perform a free space check if the override has not been configured
            CheckDiskRestoreFreeSpace(ProviderFactory, datastoresFiles);

            // From here on RestoreFileList holds only the selected disks' files, in DiskList
            // order, so the main stage restores nothing else.
            RestoreFileList = backupList;
        }

        /// <summary>
        /// Creates the restore provider, prepares the target VM, streams every selected disk from
        /// the repository and records the restored VM id; releaseSuccessful tells the cleanup
        /// whether that whole sequence finished.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Main restore operations...");
            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Total is rebuilt further down as the sum of the disks' original capacities.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);

            bool releaseSuccessful = false;

            // The selected disks' source paths, passed to the provider alongside the full per-disk
            // info.
            List<string> disks = backupDisksInfo.Select(x => x.Key).ToList();

            // A missing VM name gets a UTC timestamp, e.g.
            // "LannotoDiskRestore-2020-01-31-14-05-09", so repeated restores do not collide on
            // name.
            RestoreParameters.NewRestoreVmName = RestoreParameters.NewRestoreVmName ?? $"LannotoDiskRestore-{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}";

            // this call does the heavy lifting with Vmware datastore and datastore file operations
            vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, RestoreParameters.RestoreToHost, 
                RestoreParameters.NewRestoreVmName, null, RestoreParameters.DisableNicCard, RestoreParameters.DataStoreName, disks, backupDisksInfo);

            // An abort here throws before the try below, so neither the timer cleanup nor
            // ReleaseRestore runs for it.
            CheckControllerAbort();

            // everything has been prepared now initiate data transfer

            var timer = new Timer(600000) { Enabled = false };

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...");
                bool usedNic;
                // The provider sets usedNic; when it is true, a warning is queued on the job
                // instead of the restore failing.
                vmwareRestoreProvider.PrepareRestore(out usedNic);

                if (usedNic)
                {
                    var warningMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"),
                        Job.ID, ErrorMessageOperationType.ApplyLicense, ErrorMessageSeverity.Warning, hasBeenNoted: false);
                    AddErrorMessage(warningMessage);
                }

                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Current = 0;
                SetProgressObject(ProgressObject);

                var backupDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId,
                    TemporaryFolderProvider.FolderPath, EncKey, Logger);

                List<TargetDescriptor> targetList = new List<TargetDescriptor>();
                // Files whose Key equals the config path constant are skipped, so only disk images
                // become targets.
                foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    CheckControllerAbort();

                    // Each target supplies its stream through the lambda, wrapping the provider's
                    // restore stream for that backup file in a BlockSafeStream given 512 and the
                    // disk's original capacity.
                    targetList.Add(
                        new TargetDescriptor
                        (
                            restoreFile.SourceFilePath,
                            (backupFilename) => new BlockSafeStream(vmwareRestoreProvider.GetRestoreStream(backupFilename, Job.HostOperatingSystem), 512, restoreFile.OriginalDiskCapacity, false, true),
                            restoreFile.Key
                        ));
                    // Total is counted in original disk capacity; for example, disks of 40 GiB and
                    // 100 GiB give a Total of 140 GiB in bytes.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                var restore = new PrimaryRestore
                {
                    Progress = ProgressObject
                };
                // PrimaryRestore reports progress through this event, and the handler forwards
                // each update to SetProgressObject.
                restore.ProgressEvent += OnProgressEvent;

                // we don't want transfers to timeout and hence generate a new session
                timer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                // The timer was created disabled with a 600000 ms interval, so the first
                // keep-alive call fires 10 minutes after this start and then every 10 minutes
                // while the transfer runs.
                timer.Start();

                ControlEvents controlEvents = null;
                try
                {
                    // Created inside the try, so any failure after creation still unhooks and
                    // disposes it in the finally.
                    controlEvents = new ControlEvents(this, Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;

                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    SetProgressObject(ProgressObject);

                    // A sandbox restore passes null instead of the AddCorruptionWarning callback;
                    // otherwise that callback goes into the context together with the configured
                    // maximum number of corrupted blocks.
                    var restoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? null : new Action(AddCorruptionWarning));
                    restore.RestoreVm(RepoProvider, backupDescriptor, targetList.ToArray(), restoredFileList, controlEvents, RestoreParameters.SandboxRestore,
                        false, restoreContext, ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, backupDescriptor.SessionFolder, Logger), true, true);

                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject);
                }
                finally
                {
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmwareRestoreProvider.GetRestoredVirtualMachineId();

                // Set only after the restored VM id has been stored; any earlier exception leaves
                // it false, so the release below treats the restore as unfinished.
                releaseSuccessful = true;
            }
            finally
            {
                #region Clean Up

                // Timer errors are logged and swallowed so that the release below still runs.
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Closing keep alive timer");
                    timer.Stop();
                    timer.Dispose();
                }
                catch (Exception e)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", e);
                }

                // we need to cleanup and disassociate the disks from the restored VM on ESXi (including datastore registration)
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    // Called on both outcomes, passing whether the main sequence finished.
                    vmwareRestoreProvider.ReleaseRestore(releaseSuccessful);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception e)
                {
                    // After a finished restore a release failure is rethrown and fails the
                    // operation; after a failed one it is only logged, so the original exception
                    // keeps propagating.
                    if (releaseSuccessful)
                        throw;

                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", e);
                }

                #endregion
            }
        }

        /// <summary>
        /// Performs a free space check on the datastores involved in a disk restore
        /// </summary>
        private void CheckDiskRestoreFreeSpace(IProviderFactory providerFactory, Dictionary<string, List<BackupFile>> datastoresFiles)
        {
            // The check is skipped when either the parameter override is set or the override file
            // exists under the profile's override folder parent; one of them is enough.
            if (!RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                foreach (var datastore in datastoresFiles)
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Getting free space on datastore {datastore.Key}");
                    // Each datastore's free space is queried on the target host, and
                    // FreeSpaceHelper compares it with that datastore's files; what happens on a
                    // shortfall is up to the helper.
                    FreeSpaceHelper.CheckFreeSpace(providerFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(RestoreParameters.RestoreToHost, datastore.Key), datastore.Value, Logger);
                }
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Skipped free space check");
            }
        }

        /// <summary>
        /// Runs on a timer thread every 10 minutes between the timer's start and its stop in the
        /// cleanup.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // VMware SDK call. This has no other function.
            vmwareRestoreProvider.GetServerTime();
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        /// <summary>
        /// On success FilesProcessedCount becomes the number of selected disks, so three disks give
        /// 3; any other result sets it to 0.
        /// </summary>
        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            var operationResult = base.BuildOperationResult(result, warningIcon);
            // if operation is a success then use FilesProcessedCount for disk count
            if (result == BaseResult.Success)
            {
                operationResult.FilesProcessedCount = DiskRestorePareameters.DiskList.Count;
            }
            // else disable FilesProcessedCount to make the web portal display total backup size instead
            else
            {
                operationResult.FilesProcessedCount = 0;
            }
            return operationResult;
        }

        /// <summary>
        /// Only moves the progress display to the completing state with a zero file total; no
        /// VMware calls happen here.
        /// </summary>
        protected override void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...");
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        #endregion
    }
}
