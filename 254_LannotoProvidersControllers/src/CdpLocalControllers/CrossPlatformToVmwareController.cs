/*
 * Restores selected disks from a backup, with Hyper-V state and config files filtered out, as VMDK
 * disks on a VMware host. The pre-restore step picks the disks and gives each one a numeric key
 * starting at 2000. It renames each disk path to .vmdk and records size, datastore and key in the
 * shared backupDisksInfo map, then narrows RestoreFileList to those disks. The main step opens a
 * store entity session and a restore session and builds a VMware restore provider from that map.
 * It streams each disk's data into provider streams through PrimaryRestore, keeping the ESXi
 * session alive with a timer, then releases the provider. The main step reads backupDisksInfo and
 * RestoreFileList as the pre-restore step left them, so it depends on that step having run first.
 */
#region Using Directives

using System;
using Lannoto.Providers.Deduplication.Utils;
using System.Collections.Generic;
using System.IO;
using Lannoto.Constants;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using System.Linq;
using Lannoto.Store.Services.Contracts;
using ControlEvents = Lannoto.Providers.Controllers.Helpers.ControlEvents;
using System.Threading;
using Lannoto.Common.Castle;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;


#endregion

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public class CrossPlatformToVmwareController : CdpVmwareDiskRestoreController
    {
        /// <summary>
        /// True when no disk-level parameters were given, meaning the disks come from the backup
        /// history entry; the provider receives the negation of this flag.
        /// </summary>
        private bool AttachToVm => DiskRestoreParameters == null;

        public CrossPlatformToVmwareController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, ILogProvider logProvider) : base(job, providerFactory, driveSharing, logProvider)
        {
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Hosts on vSphere 5.0, 5.1 or 5.5 are rejected with an alert code before any disk
            // list is built.
            if (Job.HostOperatingSystem == HostOperatingSystemType.VSphere50 || Job.HostOperatingSystem == HostOperatingSystemType.VSphere51 || Job.HostOperatingSystem == HostOperatingSystemType.VSphere55)
            {
                Tracer.Info("Vmware versions 5.0, 5.1 and 5.5 are not supported Cross platform restore.", this);
                throw new Exception("ALTERR_VMWAREDISKRESTORE_001");
            }

            List<BackupFile> restoreFileList = new List<BackupFile>();
            var datastoreFiles = new Dictionary<string, List<BackupFile>>();
            // Keys go up by one per disk in iteration order, so the first disk gets "2000", the
            // second "2001", and so on; the same number is used in backupDisksInfo and as the
            // BackupFile key.
            var diskKey = 2000;

            if (DiskRestoreParameters != null)
            {
                foreach (var disk in DiskRestoreParameters.DiskList)
                {
                    var key = diskKey++;
                    // Check if datastore was selected by the user
                    if (RestoreParameters.DataStoreName == null)
                    {
                        Tracer.Info("RestoreParameters.DatastoreName value is null. Setting to the first datastore available to: " + disk.Value.SelectedDestinationPath, this);
                        RestoreParameters.DataStoreName = disk.Value.DatastoreName;
                    }

                    Tracer.Info("Selected Disk Source Path: " + disk.Key + " Destination Path: " + disk.Value.SelectedDestinationPath, this);

                    // The backup file is matched by exact source path. Its platform path becomes
                    // the same path with a .vmdk extension, so a source "disks\a.vhdx" maps to
                    // "disks\a.vmdk".
                    var backupFile = RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.Key));
                    backupFile.Key = key.ToString();
                    backupFile.PlatformFilePath = Path.ChangeExtension(backupFile.SourceFilePath, ".vmdk");
                    var backupDiskKey = Path.ChangeExtension(disk.Key, ".vmdk");
                    // The map is keyed by the .vmdk form of the selected path and holds the file's
                    // final size, the disk's datastore and the numeric key; the provider later
                    // receives this map.
                    backupDisksInfo.Add(backupDiskKey, new LannotoTuple<long, string, int>(backupFile.FinalSize, disk.Value.DatastoreName, key));

                    restoreFileList.Add(backupFile);

                    // Files are grouped by destination datastore so free space can be checked per
                    // datastore rather than in total.
                    if (datastoreFiles.ContainsKey(disk.Value.DatastoreName))
                    {
                        datastoreFiles[disk.Value.DatastoreName].Add(backupFile);
                    }
                    else
                    {
                        datastoreFiles.Add(disk.Value.DatastoreName, new List<BackupFile> { backupFile });
                    }
                }

                // Free space is checked only in this branch, before the file list is replaced.
                CheckDiskRestoreFreeSpace(ProviderFactory, datastoreFiles);
                RestoreFileList = restoreFileList;
            }
            else
            {
                // Whole-VM case: every non-excluded history file except the config path and .vmgs,
                // .vmrs, .vmcx and .xml files is taken. ToList runs the projection once, so keys
                // are assigned in file order before the loop. Every disk uses the single
                // RestoreParameters datastore.
                foreach (var disk in (from f in BackupHistoryEntry.Files where (!f.Excluded && f.Key != FileAndFolderNames.ConfigPath && !f.BackupFileName.EndsWith(".vmgs", StringComparison.OrdinalIgnoreCase) && !f.BackupFileName.EndsWith(".vmrs", StringComparison.OrdinalIgnoreCase) && !f.BackupFileName.EndsWith(".vmcx", StringComparison.OrdinalIgnoreCase) && !f.BackupFileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) select new { SourceFilePath = f.SourceFilePath, key = diskKey++, FinalSize = f.FinalSize, DataStoreName = RestoreParameters.DataStoreName}).ToList())
                {
                    var backupFile = RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.SourceFilePath));
                    backupFile.Key = disk.key.ToString();
                    backupFile.PlatformFilePath = Path.ChangeExtension(backupFile.SourceFilePath, ".vmdk");
                    var backupDiskKey = Path.ChangeExtension(disk.SourceFilePath, ".vmdk");
                    backupDisksInfo.Add(backupDiskKey, new LannotoTuple<long, string, int>(disk.FinalSize, disk.DataStoreName, disk.key));

                    restoreFileList.Add(backupFile);
                }
            }

            // From here on RestoreFileList holds only the chosen disks, each with its key and
            // .vmdk platform path set.
            RestoreFileList = restoreFileList;
        }

        protected override void MainRestoreOperations()
        {
            Tracer.Info("Main restore operations...", this);

            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Total starts at zero and later grows by each disk's original capacity.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject, false);

            var success = false;

            // Opens the store session
            var startEntitySessionDescriptor = new EntitySessionOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, SblBackupLocation, SblRealmId, Entity, "VMB9", Lannoto.Store.Contracts.SessionType.Restore, SblEncKey, false, true, RestorePreloadedConfig.StoreServiceDetails.Address);
            var storeRestoreDescriptor = new RestoreOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, Entity, RestoreParameters.VersionTime, true, RestorePreloadedConfig.StoreServiceDetails.Address);

            var filesToRestore = backupDisksInfo.Select(x => x.Key).ToList();
            // Without a requested name, the new VM is named with a fixed prefix plus a UTC
            // timestamp in yyyy-MM-dd-HH-mm-ss form.
            RestoreParameters.NewRestoreVmName = RestoreParameters.NewRestoreVmName ?? "VellarelDiskRestore-" + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss");

            // The entity session has to stay open for as long as the store restore session runs;
            // the using blocks dispose them in reverse order.
            using (inception.StartEntitySession(startEntitySessionDescriptor, cancellationTokenSource.Token))
            using (var storeRestoreSession = inception.CreateStoreRestoreSession(storeRestoreDescriptor))
            {
                IStoreRestoreSession store = storeRestoreSession.Component;

                store.StartRestoreSession();

                if (SblEncKey != null)
                {
                    Lannoto.Common.Encryption.EncryptionKey.Create(SblEncKey.AlgorithmId, SblEncKey.Key, SblEncKey.IV);
                }

                // The provider gets the .vmdk keys, the per-disk size, datastore and key map, and
                // whether disks are restored without attaching to a VM.
                vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, RestoreParameters.RestoreToHost, RestoreParameters.NewRestoreVmName, null, RestoreParameters.DisableNicCard, VmwareControllerOptions, RestoreParameters.DataStoreName, filesToRestore, backupDisksInfo, !AttachToVm);
                Tracer.Info("Got provider VmwareRestoreProvider", this);

                CheckControllerAbort();

                // The interval is 600 × 1000 ms, which is 10 minutes. The timer stays disabled
                // until the data transfer is about to begin.
                var updateVmwareKeepAliveTimer = new System.Timers.Timer(600 * 1000)
                {
                    Enabled = false,
                };

                try
                {
                    Tracer.Info("Preparing restore...", this);

                    bool requiresNicCardReset;
                    // A needed NIC card reset does not fail the restore; it is recorded as a
                    // warning message on the job.
                    vmwareRestoreProvider.PrepareRestore(out requiresNicCardReset);

                    if (requiresNicCardReset)
                    {
                        var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning, false);
                        AddErrorMessage(errorMessage);
                    }

                    Tracer.Info("Starting to process file list...", this);

                    ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                    ProgressObject.Current = 0;
                    SetProgressObject(ProgressObject, false);

                    var restoreDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, SblEncKey.ToDedup(), Logger);
                    var targetStores = new List<TargetDescriptor>();

                    // Each non-config disk gets a target whose stream factory runs only when the
                    // restore asks for it. The factory wraps the provider stream in a
                    // BlockSafeStream with 512 and the original disk capacity. Two disks of 40 GiB
                    // and 60 GiB make Total 100 GiB.
                    foreach (BackupFile restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                    {
                        CheckControllerAbort();

                        targetStores.Add(new TargetDescriptor(restoreFile.SourceFilePath, (backupFilename) =>
                        {
                            return new BlockSafeStream(vmwareRestoreProvider.GetRestoreStream(restoreFile.Key, Job.HostOperatingSystem), 512, restoreFile.OriginalDiskCapacity, false, true);
                        }, restoreFile.Key));

                        ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                    }


                    var primaryRestore = new PrimaryRestore
                    {
                        Progress = ProgressObject
                    };

                    primaryRestore.ProgressEvent += OnProgressEvent;
                    // Keep-alive ticks start only now, after the provider is prepared and the
                    // targets are built.
                    updateVmwareKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                    updateVmwareKeepAliveTimer.Start();

                    ControlEvents controlEvents = null;
                    try
                    {
                        // Aborting is allowed only while data moves; the finally block detaches
                        // the handler and disposes ControlEvents even when the restore throws.
                        controlEvents = new ControlEvents(this, Logger);
                        controlEvents.StateChange += DataTransferProgressEvent;
                        ProgressObject.AllowAbort = true;
                        ProgressObject.ShowMarquee = false;
                        SetProgressObject(ProgressObject, false);

                        // Sandbox restores pass no corruption callback, so corrupted blocks within
                        // the maximum add no warning there.
                        var restoreContext = new RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? null : (Action)AddCorruptionWarning);

                        primaryRestore.RestoreVm(ConcurrencyOptionsResolver.Resolve(Lannoto.Store.Contracts.SessionType.Restore, SblBackupLocation), TubeControllerOptions, restoreDescriptor, targetStores.ToArray(), restoredFileList, controlEvents, store, SblBackupLocation, RestoreParameters.SandboxRestore, false, restoreContext, true, true, true);

                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        SetProgressObject(ProgressObject, false);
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

                    success = true;
                }
                finally
                {
                    // The timer is stopped before releasing the provider; a failure to stop it is
                    // only logged.
                    try
                    {
                        Tracer.Info("Closing keep alive timer", this);
                        updateVmwareKeepAliveTimer.Stop();
                        updateVmwareKeepAliveTimer.Dispose();
                    }
                    catch (Exception e)
                    {
                        Tracer.Error("Keep alive timer could not be closed", e);
                    }

                    try
                    {
                        Tracer.Info("Releasing restore", this);
                        // The provider is told whether the restore succeeded. A release error
                        // after success is rethrown, while after a failure it is only logged so
                        // the original exception keeps propagating.
                        vmwareRestoreProvider.ReleaseRestore(success);
                        Tracer.Info("Done", this);
                    }
                    catch (Exception e2)
                    {
                        if (success) throw;
                        else Tracer.Error("ADDITIONAL ERROR WHEN RELEASING RESTORE", e2);
                    }
                }
            }
        }
    }
}
