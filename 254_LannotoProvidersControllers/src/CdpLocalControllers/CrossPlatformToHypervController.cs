/*
 * Restores disks from a deduplicated store backup of a VMware or Proxmox machine onto Hyper-V as
 * .vhdx files. PlatformSpecificPreRestoreOperations narrows the file list to the disks chosen in
 * DiskRestoreParameters, fixes one destination folder in _selectedDestinationPath, and checks free
 * space. MainRestoreOperations opens an entity session and a restore session, builds one target
 * descriptor per non-config file, and runs PrimaryRestore with the controller's progress and abort
 * events. When there are no disk-level parameters, it then reads the source VM's configuration
 * from the restore session to choose UEFI or BIOS boot. It creates a Hyper-V VM and attaches the
 * restored disks. Pre-restore must run before the main restore, because the main restore writes
 * every disk under _selectedDestinationPath.
 */
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System;
using System.Collections.Generic;
using System.IO;
using Vim25Api;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Linq;
using System.ServiceModel;
using Lannoto.Common.Castle;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Hyper-V disk restore controller whose source backups come from another hypervisor. Disks are
    /// written as .vhdx files through a 2016-format stream.
    /// </summary>
    public class CrossPlatformToHypervController : CdpHyperVDiskRestoreController
    {
        /// <summary>
        /// A single folder shared by every restored disk. It is set once, from the first listed
        /// disk or from MainRestorePath plus the new VM name, and is never overwritten while it has
        /// a value.
        /// </summary>
        private string _selectedDestinationPath;

        /// <summary>
        /// True for a whole-VM restore, meaning no disk-level parameters. Only in that case is a
        /// new Hyper-V VM created after the data transfer.
        /// </summary>
        private bool AttachToVm => DiskRestoreParameters == null;
        
        public CrossPlatformToHypervController(
            Job job,
            IProviderFactory providerFactory,
            IDriveSharing driveSharing,
            ILogProvider logProvider
            ) : base(job, providerFactory, driveSharing, logProvider)
        {
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Rebuilds RestoreFileList in DiskList order. Files whose source path is not a
            // DiskList key are dropped from this restore.
            if (DiskRestoreParameters != null)
            {
                List<BackupFile> updatedRestoreFileList = new List<BackupFile>();
                foreach (KeyValuePair<string, VirtualDiskRestoreDestination> disk in DiskRestoreParameters.DiskList)
                {
                    Tracer.Info(
                        "Selected Disk Source Path: " + disk.Key + " Destination Path: " +
                        disk.Value.SelectedDestinationPath, this
                    );

                    // Only the first disk's destination is kept. Later disks are written to that
                    // same folder even if their own SelectedDestinationPath is different.
                    if (string.IsNullOrEmpty(_selectedDestinationPath))
                    {
                        _selectedDestinationPath = disk.Value.SelectedDestinationPath;
                    }

                    var relatedBackupFile = RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.Key));
                    updatedRestoreFileList.Add(relatedBackupFile);
                }

                RestoreFileList = updatedRestoreFileList;
            }
            else if (RestoreParameters != null && string.IsNullOrEmpty(_selectedDestinationPath))
            {
                // If no disks are listed then we're either doing a configuration-only restore or a configuration + all disks 
                // restore.  Either way, we'll just need to restore the config + whatever disks are there, so just set the
                // destination path is just fine.
                _selectedDestinationPath = Path.Combine(
                    RestoreParameters.MainRestorePath,
                    RestoreParameters.NewRestoreVmName
                );
            }

            // Free space is checked against the one chosen folder, using the list that has already
            // been narrowed.
            CheckFreeSpace(RestoreFileList, _selectedDestinationPath);
        }

        protected override void MainRestoreOperations()
        {
            Tracer.Info("Main restore operations...", this);

            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            ProgressObject.Total = 0; // We need to know how much data we have after we've created the destinations for restore.
            SetProgressObject(ProgressObject);

            // The entity session descriptor carries the store location, realm, encryption key and
            // store address, and is opened before the restore session.
            var sessionDescriptor = new EntitySessionOperationDescriptor
                (
                    JobId,
                    Job.StoreAuthToken,
                    Job.OperationTimeUtc,
                    SblBackupLocation,
                    SblRealmId,
                    Entity,
                    "VMB9",
                    SessionType.Restore,
                    SblEncKey,
                    false,
                    true,
                    RestorePreloadedConfig.StoreServiceDetails.Address
                );
            
            var restoreDescriptor = new RestoreOperationDescriptor
            (
                JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                Entity,
                RestoreParameters.VersionTime,
                true,
                RestorePreloadedConfig.StoreServiceDetails.Address
            );
            
            // The entity session stays open for the whole restore session. Both are disposed in
            // reverse order when the block exits, including on abort or exception.
            using (inception.StartEntitySession(sessionDescriptor, cancellationTokenSource.Token))
            using (var wrapper = inception.CreateStoreRestoreSession(restoreDescriptor))
            {
                IStoreRestoreSession restoreSession = wrapper.Component;

                restoreSession.StartRestoreSession();

                CheckControllerAbort();

                Tracer.Info("Starting to process file list...", this);
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Current = 0;             // Set to zero now, because the store runs a CRC that changes the value for the very last blocks.
                SetProgressObject(ProgressObject);

                // The data-transfer descriptor uses the temporary folder and the dedup form of the
                // encryption key.
                var restoreDescriptorDataTransfer = new Contracts.Data.DataTransfer.Dedup.Operations.RestoreDescriptor(
                    RestoreParameters.VersionTime,
                    CustomerId,
                    Job.ClusterId,
                    Job.VirtualMachineSystemId,
                    TemporaryFolderProvider.FolderPath,
                    SblEncKey.ToDedup(),
                    Logger
                );
                
                // targetDescriptors and restoredDiskPaths are filled in the same loop, so the
                // attached disks follow the restore order.
                var targetDescriptors = new List<ITargetDescriptor>();
                
                List<string> restoredDiskPaths = new List<string>();
                // The configuration entry is skipped because it is not written as a disk.
                foreach (BackupFile restoreFile in RestoreFileList.Where((file) => file.Key != FileAndFolderNames.ConfigPath))
                {
                    CheckControllerAbort();

                    // Only the file name is kept and its extension is replaced. For example,
                    // "disk-1.vmdk" becomes "disk-1.vhdx", and "efidisk0" gains the extension to
                    // become "efidisk0.vhdx".
                    string imageFileName = Path.ChangeExtension(Path.GetFileName(restoreFile.SourceFilePath), ".vhdx");
                    string destinationPath = Path.Combine(_selectedDestinationPath, imageFileName);
                    var diskSize = restoreFile.FinalSize;

                    // The override only changes the size given to the stream factory, 4,194,304
                    // bytes. The descriptor itself still receives FinalSize.
                    if (restoreFile.SourceFilePath == "efidisk0")
                    {
                        // This blows up in the dedup target if we don't do this
                        // It doesn't tell us why but it blows up.
                        diskSize = 4 * 1024 * 1024;
                    }

                    restoredDiskPaths.Add(destinationPath);

                    // The lambda captures this iteration's diskSize and restoreFile, so each
                    // target opens its own stream with its own size, block size and identifier.
                    targetDescriptors.Add(new TargetDescriptor
                    (
                        restoreFile.SourceFilePath,
                        destinationPath,
                        restoreFile.FinalSize,
                        (path) => SharedRestoreOperations2016.Get2016Stream(
                            path,
                            diskSize,
                            restoreFile.VHDBlockSize,
                            512,
                            Logger,
                            restoreFile.VHDIdentifier)
                    ));

                    // Total adds up the original capacities. For example, disks of 40 GiB and 100
                    // GiB give a total of 140 GiB, measured against the counter reset before the
                    // loop.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                var primaryRestore = new PrimaryRestore { Progress = ProgressObject };
                primaryRestore.ProgressEvent += OnProgressEvent;       // There's a reference in the task scheduler...

                ControlEvents controlEvents = null;
                try
                {
                    controlEvents = new ControlEvents(this, Logger);
                    controlEvents.StateChange += DataTransferProgressEvent; // There's a reference to the controller...

                    // Abort is enabled only while data moves. It is switched off again right after
                    // RestoreVm returns.
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = false;
                    SetProgressObject(ProgressObject);

                    // Specify the context
                    var context = new RestoreContext
                    (
                        RestoreControllerOptions.MaximumCorruptedBlocks,
                        RestoreParameters.SandboxRestore ? (Action)null : AddCorruptionWarning
                    );

                    // Sandbox restores pass a null corruption callback to the context, so
                    // corrupted blocks add no warning for them. Concurrency is chosen from the
                    // session type and the backup location.
                    primaryRestore.RestoreVm(
                        ConcurrencyOptionsResolver.Resolve(SessionType.Restore, SblBackupLocation),
                        TubeControllerOptions,
                        restoreDescriptorDataTransfer,
                        targetDescriptors.ToArray(),
                        restoredFileList,
                        controlEvents,
                        restoreSession,
                        SblBackupLocation,
                        RestoreParameters.SandboxRestore,
                        false, // cancelIfNetworkLimitReached
                        context,
                        restoreSessionStarted: false);

                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject); // Ensure that there is a final update

                    // VM creation happens only after every disk has been transferred, because
                    // AddDisksToVirtualMachine needs the finished .vhdx paths.
                    if (AttachToVm)
                    {
                        bool bootableFromUefi = IsVmGen2(restoreSession);
                        string vmName = RestoreParameters.NewRestoreVmName;

                        // The second argument is a fixed 2048 × 1024 × 1024 = 2,147,483,648.
                        HypervVmHelper.CreateVirtualMachine(vmName, 2048L * 1024L * 1024L, bootableFromUefi);
                        HypervVmHelper.AddDisksToVirtualMachine(vmName, restoredDiskPaths);
                    }
                }
                finally
                {
                    // The handler is removed before disposal, so the events object stops referring
                    // to the controller even if the restore threw.
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// VMware sources go through the firmware and guest checks below. Proxmox sources count as
        /// Gen2 only when a setting named "bios" has the value "ovmf". Any other host type throws
        /// NotSupportedException, whose message is the text "HostType".
        /// </summary>
        private bool IsVmGen2(IStoreRestoreSession storeRestoreSession)
        {
            switch (Job.HostType)
            {
                case HostType.VmWare:
                    var vmwareConfig = GetVmwareVmConfiguration(storeRestoreSession);
                    return IsGen2Compatible(vmwareConfig);
                
                case HostType.Proxmox:
                    Lannoto.Providers.Proxmox.Opera.VmConfiguration pveConfig = OperaHelper.GetVmConfiguration(
                        storeRestoreSession,
                        SblEncKey
                    );
                    
                    foreach (VmConfigSetting setting in pveConfig.Settings) 
                    {
                        if (setting.Name == "bios" && setting.File == "ovmf")
                            return true;
                    }
                    
                    return false;
                
                default:
                    throw new NotSupportedException(nameof(Job.HostType));
            }
        }

        /// <summary>
        /// The whole VM configuration file is read into memory. The stream is rewound to 0 because
        /// writing leaves the position at the end, and deserializing from there would read nothing.
        /// </summary>
        private VirtualMachineConfigInfo GetVmwareVmConfiguration(IStoreRestoreSession storeRestoreSession)
        {
            using (var stream = new MemoryStream())
            {
                Tracer.Info("Retrieved config stream from file", this);
                storeRestoreSession.TransferVmConfigFile(stream, "VMW", SblEncKey);
                Tracer.Info("Retrieved config stream", this);

                stream.Position = 0;
                
                return VirtualMachineHelper.DeserializeVirtualMachineConfig(
                    stream
                );
            }
        }

        private int GetMemorySizeFromConfig(VirtualMachineConfigInfo vmwareConfig)
        {
            return vmwareConfig.hardware.memoryMB;
        }

        /// <summary>
        /// Both checks use case-sensitive Contains. For example, firmware "efi" with a non-vmkernel
        /// guest returns true, while firmware "bios" returns false.
        /// </summary>
        private bool IsGen2Compatible(VirtualMachineConfigInfo vmwareConfig)
        {
            var firmware = vmwareConfig.firmware;
            Tracer.Info("Firmware: " + firmware, this);
            return !firmware.Contains("bios")
                   && !IsVmwareKernel(vmwareConfig);
        }

        /// <summary>
        /// Returns true for any guestId that contains "vmkernel". Such machines are then treated as
        /// not Gen2 compatible.
        /// </summary>
        private bool IsVmwareKernel(VirtualMachineConfigInfo vmwareConfig)
        {
            var guestOsType = vmwareConfig.guestId;
            Tracer.Info("Guest: " + guestOsType, this);
            return guestOsType.Contains("vmkernel");
        }
    }
}
