/*
 * Restores selected VMware virtual disks from a deduplicated store into a new VM, as a disk-level
 * form of the base restore controller. The pre-restore step rejects vSphere 5.x hosts, maps each
 * chosen disk to its backup file and datastore, checks datastore free space, and cuts the restore
 * list down to those disks. The main step relies on that map and list: it opens an entity session
 * and a store restore session, builds a VMware restore provider, wraps one writable stream per
 * disk, and runs the deduplicated restore while a timer keeps the host session alive. Once the
 * provider and timer exist, a finally block stops the timer and releases the provider.
 */
using System;
using Lannoto.Providers.Deduplication.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Common.Castle;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public class CdpVmwareDiskRestoreController : CdpBaseRestoreController
    {
        #region Constructors

        /// <summary>
        /// Creates the disk map and the restored-file list empty, so the later steps can add to
        /// them without null checks.
        /// </summary>
        public CdpVmwareDiskRestoreController(
            Job job,
            IProviderFactory providerFactory,
            Contracts.Interfaces.DriveSharing.IDriveSharing driveSharing,
            ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, logProvider)
        {
            restoredFileList = new List<string>();
            backupDisksInfo = new Dictionary<string, LannotoTuple<long, string, int>>();
        }

        #endregion

        #region Protected Methods

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Checked before any other work, so these host versions fail at once with the error
            // code and never touch the store or datastores.
            if (Job.HostOperatingSystem == HostOperatingSystemType.VSphere50
                || Job.HostOperatingSystem == HostOperatingSystemType.VSphere51
                || Job.HostOperatingSystem == HostOperatingSystemType.VSphere55)
            {
                Logger.Trace(null, MethodBase.GetCurrentMethod(), "Vmware versions 5.0, 5.1 and 5.5 are not support disk restore.");

                throw new Exception("ALTERR_VMWAREDISKRESTORE_001");
            }

            List<BackupFile> finalFiles = new List<BackupFile>();
            Dictionary<string, List<BackupFile>> datastoresFiles = new Dictionary<string, List<BackupFile>>();

            foreach (var disk in DiskRestoreParameters.DiskList)
            {
                // Only the first disk handled can fill an empty datastore name, because after that
                // the value is no longer null; later disks keep their own datastore in the map but
                // do not change this default.
                if (RestoreParameters.DataStoreName == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "RestoreParameters.DatastoreName value is null. Setting to the first datastore available to: " + disk.Value.SelectedDestinationPath, null);
                    RestoreParameters.DataStoreName = disk.Value.DatastoreName;
                }

                Log(MethodBase.GetCurrentMethod().Name, "Selected Disk Source Path: " + disk.Key + " Destination Path: " + disk.Value.SelectedDestinationPath, null);

                BackupFile file = RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.Key));
                // Records, for each source disk path, the backup file's final size, the target
                // datastore and the file key parsed as an int; int.Parse throws a FormatException
                // if the key is not numeric. The provider later gets this map together with the
                // list of its keys.
                backupDisksInfo.Add(disk.Key, new LannotoTuple<long, string, int>(file.FinalSize, disk.Value.DatastoreName, int.Parse(file.Key)));
                finalFiles.Add(file);

                // Groups files by target datastore so free space is checked once per datastore
                // against all disks going there, not disk by disk.
                if (datastoresFiles.ContainsKey(disk.Value.DatastoreName))
                {
                    datastoresFiles[disk.Value.DatastoreName].Add(file);
                }
                else
                {
                    datastoresFiles.Add(disk.Value.DatastoreName, new List<BackupFile>() { file });
                }
            }

            // The free-space check runs before RestoreFileList is replaced, so a failure here
            // stops the restore while the original list is still in place.
            CheckDiskRestoreFreeSpace(ProviderFactory, datastoresFiles);

            // From here on the restore list holds only the selected disks, in the order DiskList
            // gives them, so the main step never restores unselected files.
            RestoreFileList = finalFiles;
        }

        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Main restore operations...", null);

            // Total starts at zero and is built up later from the disk capacities.
            ProgressObject.CurrentSubOperationCode = ProgressComponentCodes.RESTORING_DATA;
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);

            bool success = false;

            EntitySessionOperationDescriptor entitySessionOperationDescriptor = new EntitySessionOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, SblBackupLocation, SblRealmId, Entity, "VMB9", SessionType.Restore, SblEncKey, false, true, RestorePreloadedConfig.StoreServiceDetails.Address);
            RestoreOperationDescriptor restoreOperationDescriptor = new RestoreOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, Entity, RestoreParameters.VersionTime, true, RestorePreloadedConfig.StoreServiceDetails.Address);

            // The disk list is the map's keys, so it matches the disks chosen in the pre-restore
            // step.
            List<string> diskList = backupDisksInfo.Select(x => x.Key).ToList();

            // A VM name is generated only when none was supplied, using UTC time, for example
            // VellarelDiskRestore-2024-03-05-14-07-09.
            RestoreParameters.NewRestoreVmName = RestoreParameters.NewRestoreVmName ?? "VellarelDiskRestore-" + DateTime.UtcNow.ToString(@"yyyy-MM-dd-HH-mm-ss");

            // The entity session is opened first and disposed last, so the store restore session
            // always runs inside it.
            using (inception.StartEntitySession(entitySessionOperationDescriptor, cancellationTokenSource.Token))
            using (IComponentWrapper<IStoreRestoreSession> wrapper = inception.CreateStoreRestoreSession(restoreOperationDescriptor))
            {
                IStoreRestoreSession storeRestoreSession = wrapper.Component;
                storeRestoreSession.StartRestoreSession();

                Timer sessionKeepAliveTimer;

                // Gets the config and creates the vmware restore provider.
                using (MemoryStream configurationStream = new MemoryStream())
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Retrieved config stream from file", null);
                    // Fills the memory stream from the store, using the backup encryption key.
                    storeRestoreSession.TransferVmConfigFile(configurationStream, "VMW", SblEncKey, false);
                    Log(MethodBase.GetCurrentMethod().Name, "Retrieved config stream", null);

                    Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...", null);
                    configurationStream.Position = 0; //ensure we can start reading from the beginning of the stream.
                    vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, RestoreParameters.RestoreToHost,
                        RestoreParameters.NewRestoreVmName, null,
                        RestoreParameters.DisableNicCard, VmwareControllerOptions, RestoreParameters.DataStoreName, diskList, backupDisksInfo, true);
                    Log(MethodBase.GetCurrentMethod().Name, "Got provider", null);
                }

                // Checked after the provider is built and before the timer and the prepare step,
                // so an abort here leaves nothing to release.
                CheckControllerAbort();

                // Fires every ten minutes but stays off until started, just before the data
                // transfer; the prepare step runs without it.
                sessionKeepAliveTimer = new Timer(TimeSpan.FromMinutes(10).TotalMilliseconds) { Enabled = false };

                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...", null);
                    // A NIC problem during preparation is not fatal; it only adds a warning to the
                    // job and the restore goes on.
                    vmwareRestoreProvider.PrepareRestore(out bool nicCardError);

                    if (nicCardError)
                    {
                        ErrorMessage warningErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning, false);
                        AddErrorMessage(warningErrorMessage);
                    }

                    Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...", null);

                    ProgressObject.CurrentSubOperationCode = ProgressComponentCodes.RESTORING_DATA;
                    ProgressObject.Current = 0;
                    SetProgressObject(ProgressObject);

                    RestoreDescriptor restoreDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId,
                        Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, SblEncKey.ToDedup(), Logger);

                    List<TargetDescriptor> restoreStreamList = new List<TargetDescriptor>();

                    // The VM configuration entry is skipped, since it is not a disk and has no
                    // restore stream.
                    foreach (BackupFile restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                    {
                        CheckControllerAbort();

                        // The stream factory is lazy: the provider's restore stream for a disk is
                        // opened only when the restore asks for it, wrapped with a 512 value and
                        // that disk's original capacity.
                        restoreStreamList.Add(new TargetDescriptor(restoreFile.SourceFilePath,
                            backupFilename =>
                                new BlockSafeStream(vmwareRestoreProvider.GetRestoreStream(backupFilename, Job.HostOperatingSystem),
                                    512, restoreFile.OriginalDiskCapacity, false, true),
                                    restoreFile.Key));

                        // Progress total is the sum of original disk capacities; for example,
                        // disks of 40 GB and 60 GB give a total of 100 GB, whatever their
                        // deduplicated sizes.
                        ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                    }

                    PrimaryRestore restore = new PrimaryRestore
                    {
                        Progress = ProgressObject
                    };

                    // Forwards each progress event from the restore to the controller's progress
                    // object.
                    restore.ProgressEvent += OnProgressEvent;

                    sessionKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                    sessionKeepAliveTimer.Start();

                    ControlEvents controlEvents = null;
                    try
                    {
                        // If this constructor throws, controlEvents stays null and the finally
                        // block below skips its cleanup.
                        controlEvents = new ControlEvents(this, Logger);
                        controlEvents.StateChange += DataTransferProgressEvent;

                        // Abort is allowed and the marquee hidden only during the data transfer,
                        // where real byte progress exists.
                        ProgressObject.AllowAbort = true;
                        ProgressObject.ShowMarquee = false;
                        SetProgressObject(ProgressObject);

                        // In sandbox restores no corruption callback is passed, so corrupted
                        // blocks add no warning to the job; the maximum-corrupted-blocks option is
                        // passed either way.
                        RestoreContext restoreContext = new RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? null : (Action)AddCorruptionWarning);

                        // Concurrency is resolved for a restore session at this backup location;
                        // the descriptors, streams and store session built above are all handed
                        // over here.
                        restore.RestoreVm(ConcurrencyOptionsResolver.Resolve(SessionType.Restore, SblBackupLocation),
                            TubeControllerOptions, restoreDescriptor, restoreStreamList.ToArray(), restoredFileList, controlEvents, storeRestoreSession, SblBackupLocation, RestoreParameters.SandboxRestore, false, restoreContext, true, true, true);

                        // Once the transfer ends, progress goes back to a marquee and abort is
                        // disabled again.
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        SetProgressObject(ProgressObject);
                    }
                    finally
                    {
                        // Unhooks the handler before disposing, so no state change reaches this
                        // controller after the transfer.
                        if (controlEvents != null)
                        {
                            controlEvents.StateChange -= DataTransferProgressEvent;
                            controlEvents.Dispose();
                        }

                        // Unhooked even when the restore throws, so later progress from the
                        // restore object is not forwarded.
                        restore.ProgressEvent -= OnProgressEvent;
                    }

                    ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmwareRestoreProvider.GetRestoredVirtualMachineId();

                    // Set only after the restored VM id is recorded, so the release step is told
                    // the restore succeeded only when every step above finished.
                    success = true;
                }
                finally
                {
                    // A failure to stop the timer is only logged, so it cannot stop the provider
                    // from being released.
                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Closing keep alive timer", null);
                        sessionKeepAliveTimer.Stop();
                        sessionKeepAliveTimer.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", e);
                    }

                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Releasing restore", null);
                        vmwareRestoreProvider.ReleaseRestore(success);
                        Log(MethodBase.GetCurrentMethod().Name, "Done", null);
                    }
                    catch (Exception e)
                    {
                        // On success a release failure is rethrown as the job's error; after an
                        // earlier failure it is only logged, so the first exception still
                        // propagates.
                        if (success)
                            throw;

                        Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", e);
                    }
                }
            }
        }

        /// <summary>
        /// Skipped when the job parameters ask for it or an override file exists in the profile's
        /// override folder; otherwise each datastore's free space on the target host is compared
        /// against the files bound for it.
        /// </summary>
        protected void CheckDiskRestoreFreeSpace(IProviderFactory providerFactory, Dictionary<string, List<BackupFile>> datastoresFiles)
        {
            if (!RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                foreach (var datastoreFiles in datastoresFiles)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Getting free space on datastore " + datastoreFiles.Key, null);
                    FreeSpaceHelper.CheckFreeSpace(providerFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(
                       RestoreParameters.RestoreToHost, datastoreFiles.Key), datastoreFiles.Value);
                }
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Skipped free space check", null);
            }
        }

        // Keeps the session alive with any call.
        protected void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // The result is ignored; the call only keeps the host session from timing out during
            // long transfers.
            vmwareRestoreProvider.GetServerTime();
        }

        /// <summary>
        /// Hands the progress carried by the event straight to the controller.
        /// </summary>
        protected void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // On success the processed count is the number of disks requested, left as the base
            // value if no disk parameters exist; on any other result it is forced to zero.
            BaseOperationResult operationResult = base.BuildOperationResult(result, warningIcon);
            if (result == BaseResult.Success)
            {
                if (DiskRestoreParameters != null)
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

        /// <summary>
        /// Switches progress to the completing phase with a marquee, no abort and a zero file
        /// total.
        /// </summary>
        protected override void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...", null);

            ProgressObject.CurrentSubOperationCode = ProgressComponentCodes.COMPLETING;
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }
        #endregion Protected Methods

        #region Private Members

        protected const bool SkipCorruption = true;

        protected readonly List<string> restoredFileList;

        /// <summary>
        /// Set in the main step and used afterwards by the timer handler and the release step.
        /// </summary>
        protected IVmwareRestoreProvider vmwareRestoreProvider;
        /// <summary>
        /// Keyed by source disk path; filled in the pre-restore step and read when the provider is
        /// built.
        /// </summary>
        protected readonly Dictionary<string, LannotoTuple<long, string, int>> backupDisksInfo;

        /// <summary>
        /// Read from the options manager on each access rather than cached.
        /// </summary>
        protected IVmwareControllerOptions VmwareControllerOptions
        {
            get { return optionsManager.GetOption<IVmwareControllerOptions>(); }
        }

        #endregion Private Members
    }
}
