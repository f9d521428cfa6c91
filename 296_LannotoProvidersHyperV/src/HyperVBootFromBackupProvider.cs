/*
 * Boots a Hyper-V VM directly from backed-up virtual disks, then places restored disk chains
 * underneath it. The constructor extracts the VM configuration files from the backup session into
 * a temporary folder. Start opens each backed-up disk through the file-level restore provider,
 * wraps it in a differencing stream and serves it over iSCSI. It then imports and starts a renamed
 * copy of the VM whose drives are swapped for those iSCSI disks. AttachRestoredStream opens a
 * local a/vhd or a/vhdx chain as each connection's restore stream, StartMerge begins merging it,
 * and Dispose tears everything down, with the shared connections list tying these stages together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using static Lannoto.Base.IO.FileOp;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Disk;
using Lannoto.Base.Utilities.SourceFileTypes;
using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ISCSI;
using Lannoto.Providers.Powershell;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.OnePass;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using DiscUtils;
using DiscUtils.Streams;
using DiscUtils.Vhd;
using DiscUtils.Vhdx;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Providers.HyperV
{
    /// <summary>
    /// Expected call order is constructor, Start, then AttachRestoredStream per restored disk and
    /// StartMerge. CleanupRestoreStreamsForRetry is allowed only before any merge. Start calls
    /// Dispose itself when it fails, and Dispose returns early once it has completed.
    /// </summary>
    public class HyperVBootFromBackupProvider : IHyperVBootFromBackupProvider, IDisposable
    {
        private readonly IProviderFactory factory;                                                                  //FLR Provider and VSSMetadata provider
        private readonly ILogProvider logger;                                                                       //Passes service's logger provider in to factory
        private readonly IDisposableTemporaryFolderProvider tempFolder;                                             //Instant boot temporary folder
        private readonly InstantBootParameters parameters;                                                          //Restoration parameters
        private string restoreSourcePath;                                                                         //passed at start
        private string bootVmName;                                                                                  //Name of boot vm
        /// <summary>
        /// Shared by every stage: filled in Start, searched by file name in AttachRestoredStream
        /// and StartMerge, cleared of restore streams for retries and disposed in Dispose. Each
        /// fileName is stored lower-cased, so lookups compare lower-case names.
        /// </summary>
        private readonly List<ISCSIDiskConnection> connections = new List<ISCSIDiskConnection>();                   //List of active disk connections
        private ISCSIManager iSCSIManager;                                                                          //Manager class for vDisks and iSCSI client/server
        /// <summary>
        /// Holds the VM object from the first Compare-VM report until Import-VM succeeds, and the
        /// imported VM after that. Start-VM, Stop-VM and Remove-VM act on whichever object is
        /// current.
        /// </summary>
        private PSObject powerShellVM;                                                                              //Power shell vm object
        /// <summary>
        /// Set only after Import-VM returns exactly one result. Dispose turns off and removes the
        /// VM only when this is true.
        /// </summary>
        private bool vmCreated;                                                                                     //Has the vm been created
        /// <summary>
        /// Set just before the first Merge call and never cleared. From then on IsRetryable returns
        /// false and CleanupRestoreStreamsForRetry throws.
        /// </summary>
        private bool mergeStarted;                                                                                  //Records whether restore was started
        /// <summary>
        /// Stays null when the parameters carry no decryption key.
        /// </summary>
        private readonly EncryptionKey encryptionKey;                                                               //Encryption key used to decrypt virtual disks
        private readonly string tempConfigPath;                                                                     //File path for VM config file
        /// <summary>
        /// Decoded text of the history entry's guest OS extra info, or null when that info is null.
        /// It is consulted only when is2016 is false.
        /// </summary>
        private readonly string vssMetadata;                                                                        //VSSMetadata file (if applicable)
        /// <summary>
        /// Chooses path resolution in every method. When true, backup paths serve directly as
        /// original paths; otherwise original paths are looked up in the VSS metadata.
        /// </summary>
        private readonly bool is2016;                                                                               //If host OS version is 2016 or 2019
        private readonly string ManufacturerID;                                                                     //Microsoft virt disk manufacturer id
        private readonly string ProductID;                                                                          //Microsoft virt disk product id
        private bool disposed;                                                                                      //Is this provider already disposed

        private const int FirstHostOs2016Value = 15;                                                                //Lowest host OS value treated as 2016 or later
        private const int HostOs2016UpperBound = 50;                                                                //Host OS values from here on are not treated as 2016

        //Removes a disk from boot vm config
        private void RemoveDiskFromConfig(object disk)
        {
            Tracer.Trace("Removing disk from boot vm config", this, "RemoveDiskFromConfig");
            try
            {
                // Removal is confirmed by the drive count changing, not by the command's result,
                // so the count is taken before and after the removal. A change in either direction
                // ends the wait.
                int countBefore = GetVmHardDiskDrive(powerShellVM).Count;
                RemoveVmHardDiskDrive(disk);
                int countAfter = GetVmHardDiskDrive(powerShellVM).Count;
                // Polls about once a second. Once the Deadline's SleepAtMost reports false, a
                // TimeoutException is raised, and the catch below wraps it like any other failure.
                Deadline waitBound = new Deadline(30000);
                while (countAfter == countBefore)
                {
                    Tracer.Trace("Waiting for Remove-VMHardDiskDrive to complete", this, "RemoveDiskFromConfig");
                    if (!waitBound.SleepAtMost(TimeSpan.FromSeconds(1)))
                    {
                        throw new System.TimeoutException("Remove-VMHardDiskDrive took long to process.");
                    }
                    countAfter = GetVmHardDiskDrive(powerShellVM).Count;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to remove disk", ex, this, "RemoveDiskFromConfig");
                // Every failure, the timeout included, reaches the caller as code 030 with the
                // cause as the inner exception. Start then disposes everything through its own
                // catch.
                throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_030, ex);
            }
        }

        //starts the item level instant boot of an HyperV using all the required components
        public string[] Start(IBackupHistoryManager manager, string storeServiceAddress, ServiceAuthDetails serviceAuthDetails)
        {
            restoreSourcePath = parameters.RestoreFromLocation.ToString();
            IFileLevelRestoreProvider flrProvider = factory.ItemLevelRestoreProvider;

            try
            {
                Tracer.Debug("Starting", new Dictionary<string, object>
                {
                    {"Restore source path", restoreSourcePath},
                    {"Temp folder", tempFolder.FolderPath},
                    {"Version time", parameters.VersionTime},
                    {"Decryption key present", !string.IsNullOrEmpty(parameters.DecryptionKey)}
                }, this, "Start");

                // Lists the disk paths in the chosen backup version. Every returned path is opened
                // below, and this same array is returned once the VM has started.
                string[] vDisks = flrProvider.ListVirtualDisks(parameters.RestoreFromLocation, parameters.RestoreAdditionalInformation.RealmId,
                                                        storeServiceAddress, parameters.CustomerId, parameters.ClusterId, parameters.OldVmSystemGuid,
                                                        parameters.VersionTime, this.encryptionKey,
                                                        HostType.HyperV, serviceAuthDetails, manager);

                Tracer.Debug($"Found {vDisks.Length} virtual disks", vDisks, this, "Start");
                // Can't have duplicate filenames in COW
                var dupeDisks = from disk in vDisks.ToLookup(disk => Path.GetFileName(disk), StringComparer.OrdinalIgnoreCase)
                                where disk.Count() > 1
                                from dupeDisk in disk
                                select dupeDisk;

                // The lookup groups paths by file name ignoring case, so a\disk.vhdx and
                // b\DISK.vhdx both count as duplicates, and only the first of them is named in the
                // exception. Duplicates are refused because connections are matched to VM drives
                // by file name alone.
                if (dupeDisks.Any())
                {
                    Tracer.Error("Duplicate disks", dupeDisks, this, "Start");
                    throw new Exception($"{ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_003}|^|{dupeDisks.First()}");
                }

                for (int diskIndex = 0; diskIndex < vDisks.Length; diskIndex++)
                {
                    Tracer.Debug($"Opening virtual disk {diskIndex} from backup drive ({vDisks[diskIndex]})", this, "Start");
                    //On Server 2016, we don't store the file path in vss metadata file.
                    //FLR provider expects the full path to be provided
                    //because of the above, we need to provide the full path 
                    //of the snapshots (essentially duplicate).
                    Exception ex = null;
                    // On 2016 hosts the backup path itself is the original path. Otherwise the VSS
                    // metadata maps it and reports failure through the out exception, which is
                    // checked next.
                    string originalPath = this.is2016 ? vDisks[diskIndex] : this.factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata,
                        parameters.OldVmSystemGuid, vDisks[diskIndex], out ex);
                    if (ex != null)
                    {
                        throw new Exception($"Could not find original path for file {vDisks[diskIndex]}",
                            ex);
                    }

                    // The lower-cased original file name becomes the connection's key. VM drive
                    // paths, AttachRestoredStream and StartMerge are all matched against it.
                    string virtDiskName = Path.GetFileName(originalPath).ToLowerInvariant();
                    Tracer.Trace($"Original filename: {virtDiskName}", this, "Start");
                    string FLRDiskID = flrProvider.OpenVirtualDisk(parameters.RestoreFromLocation, parameters.RestoreAdditionalInformation.RealmId,
                                                               parameters.CustomerId, parameters.ClusterId, parameters.OldVmSystemGuid,
                                                               parameters.VersionTime, vDisks[diskIndex], encryptionKey, HostType.HyperV,
                                                               serviceAuthDetails, false, manager);
                    // A null ID means the provider could not open the disk. The file name is
                    // appended to the error code after the |^| separator.
                    if (FLRDiskID == null)
                    {
                        throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_005 + "|^|" + virtDiskName);
                    }
                    Tracer.Trace($"Disk successfully opened, FLR ID: {FLRDiskID}", this, "Start");
                    Stream vStream = flrProvider.GetVirtualDiskStream(FLRDiskID);

                    var dc = new ISCSIDiskConnection
                    {
                        provider = flrProvider,
                        FLRDiskID = FLRDiskID,
                        virtualDiskStream = vStream,
                        fileName = virtDiskName,
                    };

                    // Added before the differencing stream exists, so if the next step throws,
                    // Dispose still releases the opened FLR disk and its stream.
                    connections.Add(dc);

                    
                    // A GUID file name keeps the differencing files of different disks apart
                    // inside the provider's temp folder, which is disposed with the provider.
                    string difPath = Path.Combine(tempFolder.FolderPath, Guid.NewGuid().ToString());
                    Tracer.Trace("Creating differencing stream: " + difPath, this, "Start");
                    try
                    {
                        dc.differencingStream = new DifferencingStream(dc.virtualDiskStream, difPath, false, Utils.MB * 2);
                    }
                    catch (Exception ee)
                    {
                        throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_004, ee);
                    }

                    Tracer.Trace("Creating OnePassImage using differencing disk", this, "Start");
                    // Connections that end up without an image are filtered out below, before the
                    // iSCSI manager is built over the list.
                    dc.onePassImage = new OnePassImage(dc.fileName, dc.differencingStream);
                }

                

                Tracer.Trace("Checking for invalid connections", this, "Start");
                //Remove any disk connections where the image is null
                for (int c = connections.Count - 1; c >= 0; --c)
                {
                    // Walks backwards so RemoveAt does not shift entries that are still to be
                    // visited. Each removed connection is disposed first so its FLR disk is
                    // released.
                    if (connections[c].onePassImage == null)
                    {
                        Tracer.Debug("Removing invalid connection in list: " + connections[c].fileName, this, "Start");
                        connections[c].Dispose();
                        connections.RemoveAt(c);
                    }
                }

                //Starts iSCSI server and client ready to attach disk to boot VM
                Tracer.Trace("Starting iSCSI server", this, "Start");
                // Built over the same list object, so the manager works on exactly the connections
                // kept above.
                iSCSIManager = new ISCSIManager(connections, parameters.ISCSIiqn, parameters.ISCSIPort);
                try
                {
                    // Only a SocketException is mapped to code 006. Other failures propagate
                    // unchanged to the outer catch.
                    iSCSIManager.StartServer();
                }
                catch (SocketException se)
                {
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_006, se);
                }

                // The client starts after the server. VerifyDisks must then succeed before any
                // Hyper-V command runs.
                iSCSIManager.StartClient();
                if (!iSCSIManager.VerifyDisks())
                {
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_057);
                }
                iSCSIManager.SwitchDisks(false);

                //Create folder for snapshot checkpoints (Error if folder does not exist
                string snapDir = Path.Combine(tempFolder.FolderPath, "Snapshots");
                Tracer.Trace("Creating snapshot directory: " + snapDir, this, "Start");
                // CreateDirectory does nothing if the folder already exists. The folder is needed
                // before Compare-VM, which is pointed at it for smart paging and snapshot files.
                Directory.CreateDirectory(snapDir);

                //Compare VM to set up config for vm that will connect to vDisks
                Tracer.Trace("Comparing VM", this, "Start");
                // Builds a compatibility report for importing a copy of the extracted config with
                // a new ID, so it cannot clash with the production VM's ID. Exactly one report is
                // expected.
                Collection<PSObject> vmConfigResults = PowershellCommandBuilder.CreateCommand("Compare-VM")
                    .AddParameter("Path", tempConfigPath)
                    .AddParameter("Copy")
                    .AddParameter("GenerateNewId")
                    .AddParameter("SmartPagingFilePath", snapDir)
                    .AddParameter("SnapshotFilePath", snapDir)
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_022)
                    .Execute();

                if (vmConfigResults.Count != 1)
                {
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_023);
                }
                var vmConfigReport = vmConfigResults[0];

                // Read from this first report because Remove-VMSnapshot runs later. If a missing
                // checkpoint is reported here, that removal runs with PowerShell errors
                // suppressed.
                object[] incompatibilities = vmConfigReport.Members["Incompatibilities"].Value as object[];
                bool containsMissingCheckpoint = incompatibilities != null && ContainsMissingCheckpoint(incompatibilities);

                //A VM in saved state cannot be used for instant boot
                powerShellVM = new PSObject(vmConfigReport.Members["VM"].Value);
                // State is compared as a lower-cased string, so Saved in any casing is rejected.
                if (powerShellVM.Members["State"].Value.ToString().ToLowerInvariant() == "saved")
                {
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_052);
                }

                //Rename VM before importing to ensure no conflicts with production VM
                bootVmName = parameters.NewRestoreVmName + " (Instant Boot)";
                Tracer.Trace("Renaming VM to " + bootVmName, this, "Start");
                PowershellCommandBuilder.CreateCommand("Rename-VM")
                    .AddParameter("NewName", bootVmName)
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_024)
                    .ExecuteWithInput(powerShellVM);

                //Get the VM's hard drives
                Tracer.Trace("Retrieving list of virtual disks in boot VM config", this, "Start");
                List<PSObject> vmHardDrives = GetVmHardDiskDrive(powerShellVM);

                // Hyper-V may list the drives late, so the count is polled about once a second
                // until it reaches the number of kept connections. If the Deadline runs out first,
                // code 026 is raised. Extra drives are allowed here and are handled by the loop
                // below.
                var waitBound = new Deadline(TimeSpan.FromSeconds(30));
                while (vmHardDrives.Count < connections.Count)
                {
                    Tracer.Verbose($"Waiting since vm has {vmHardDrives.Count} disks instead of {connections.Count}", this, "Start");
                    if (!waitBound.SleepAtMost(TimeSpan.FromSeconds(1)))
                    {
                        Tracer.Error($"Instant boot vm config {vmHardDrives.Count} disks instead of {connections.Count} disks found in the backup", this, "Start");
                        throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_026);
                    }
                    vmHardDrives = GetVmHardDiskDrive(powerShellVM);
                }

                //List of disk connections that have been attached to the boot VM - ensures no disk gets attached maltime
                List<ISCSIDiskConnection> attach = new List<ISCSIDiskConnection>();

                // Each drive is handled in one of three ways. It is removed when it has no path,
                // skipped when no connection has its file name, or replaced by a passthrough disk
                // on the same controller type, number and location.
                foreach (PSObject disk in vmHardDrives)
                {
                    Tracer.Trace("Modifying disk " + disk, this, "Start");
                    //One or more disks can be ram drives or other physical media.
                    //These disks are not connected via iSCSI and will not have a file path
                    //for associated virtual disk files. These disks will need to be removed
                    //and replaced by iSCSI connected virtual disks for the backup.
                    string path = (string) disk.Members["Path"].Value;

                    // A drive with no path is removed without replacement and does not count
                    // toward attach.
                    if (string.IsNullOrEmpty(path))
                    {
                        Tracer.Trace("No disk path, assuming that is a physical disk", this, "Start");
                        RemoveDiskFromConfig(disk);
                        continue;
                    }

                    string filename = Path.GetFileName(path).ToLowerInvariant();

                    //Storing controller details for reattaching the disk
                    var controllerType = new PSObject(disk.Members["ControllerType"].Value);
                    var controllerNumber = disk.Members["ControllerNumber"].Value;
                    var controllerLocation = disk.Members["ControllerLocation"].Value;

                    Tracer.Trace("VM disk", new Dictionary<string, object>
                    {
                        { "Filename", filename },
                        { "ControllerType", controllerType },
                        { "ControllerNumber", controllerNumber },
                        { "ControllerLocation", controllerLocation }
                    }, this, "Start");

                    // Both sides are lower-cased, so this ordinal comparison acts as a
                    // case-insensitive file name match.
                    ISCSIDiskConnection matching = connections.FirstOrDefault(conn => conn.fileName == filename);
                    if (matching == null)
                    {
                        //This should never happen since the boot VM was registered the backup VM.
                        Tracer.Trace("No matching connection, assuming that the disk is excluded", this, "Start");
                        continue;
                    }

                    //Diff to ensure that the same disk does not get attached twice.
                    if (attach.Any(t => filename == t.fileName))
                    {
                        throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_028);
                    }
                    // attach records each connection already used. A second drive with the same
                    // file name fails above instead of sharing one iSCSI disk between two drives.
                    attach.Add(matching);

                    //If a disk connection made it as far as this point, there may be an issue with the iSCSI server/client set up.
                    if (matching.deviceNumber == -1)
                    {
                        // deviceNumber is passed to Add-VmHardDiskDrive as DiskNumber below, so -1
                        // is refused before the original drive is removed from the config.
                        throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_029);
                    }

                    //Removes SCSI or IDE disk drive from boot VM (will be replaced)
                    RemoveDiskFromConfig(disk);

                    //Adds new ISCSI disk to boot VM config
                    Tracer.Trace("Attaching disk to boot vm config", this, "Start");
                    // Passthru makes the command return the new drive, so exactly one result
                    // confirms the attach. The controller values are passed back exactly as they
                    // were read from the removed drive.
                    Collection<PSObject> vmHardDiskDriveResult = PowershellCommandBuilder.CreateCommand("Add-VmHardDiskDrive")
                        .AddParameter("Passthru")
                        .AddParameter("ControllerNumber", controllerNumber)
                        .AddParameter("ControllerLocation", controllerLocation)
                        .AddParameter("ControllerType", controllerType)
                        .AddParameter("VM", powerShellVM)
                        .AddParameter("DiskNumber", matching.deviceNumber)
                        .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_032)
                        .Execute();
                    if (vmHardDiskDriveResult.Count != 1)
                        {
                            throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_053);
                        }
                    Tracer.Debug("Disk attached", this, "Start");
                }

                Tracer.Trace($"Attached {attach.Count} disks", this, "Start");
                //If attach count not the same as iSCSI disk count from backup, 
                //something has gone wrong during the process.
                if (attach.Count != connections.Count)
                {
                    // Every kept connection must be attached exactly once. A lower count means
                    // some backup disk had no matching drive in the config.
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_033);
                }

                Tracer.Trace("Removing all snapshots from VM", this, "Start");
                // All snapshots returned for the VM are piped to Remove-VMSnapshot in a single
                // call. When there are none, the removal is skipped.
                Collection<PSObject> snapshotsResult = PowershellCommandBuilder.CreateCommand("Get-VMSnapshot")
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_034)
                    .ExecuteWithInput(vmConfigReport.Members["VM"].Value);
                if (snapshotsResult != null && snapshotsResult.Count > 0)
                {
                    PowershellCommandBuilder psCommand = PowershellCommandBuilder.CreateCommand("Remove-VMSnapshot").WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_035);
                    if (containsMissingCheckpoint)
                    {
                        psCommand.SuppressPowershellErrors();
                    }
                    psCommand.ExecuteWithInput(snapshotsResult);
                }

                if (parameters.DisableNicCard)
                {
                    Tracer.Trace("Removing vm nic", this, "Start");
                    // Disconnects every network adapter of the VM before import, so the booted
                    // copy starts without network connections.
                    DisconnectAllNics(vmConfigReport.Members["VM"].Value);
                }

                //Since the VM can sometimes start saved before the snapshots are removed, we need to discard the saved state again
                Tracer.Trace("Removing vm saved state", this, "Start");
                // Uses the same error code as Get-VMSnapshot, so a failure in either step reports
                // 034.
                snapshotsResult = PowershellCommandBuilder.CreateCommand("Remove-VMSavedState")
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_034).ExecuteWithInput(vmConfigReport.Members["VM"].Value);

                //Fixes the compatibility report to remove spare nic restrictions and virtual disk restrictions
                //This should resolve some errors for different virtual drive modification.
                Tracer.Trace("Scanning boot vm config for any remaining incompatibilities", this, "Start");
                // The second Compare-VM re-evaluates the edited report. Each incompatibility it
                // returns must be resolved, or the start fails.
                vmConfigResults = PowershellCommandBuilder.CreateCommand("Compare-VM")
                    .AddParameter("CompatibilityReport", vmConfigReport)
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_036)
                    .Execute();
                if (vmConfigResults.Count != 1)
                {
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_037);
                }
                vmConfigReport = vmConfigResults[0];

                // When the second report has no incompatibilities at all, it goes straight to
                // Import-VM.
                if (vmConfigReport.Members["Incompatibilities"].Value != null)
                {
                    List<PSObject> incompatibilityList = (vmConfigReport.Members["Incompatibilities"].Value as object[]).Select(x => new PSObject(x)).ToList<PSObject>();
                    Tracer.Trace($"Boot vm config contained {incompatibilityList.Count} incompatibilities", this, "Start");
                    //Loop through compatibility issues, ensuring that we can safely bypass the compatibility issues that we are solving
                    foreach (var incompat in incompatibilityList)
                    {
                        long messageId = (long)incompat.Members["MessageID"].Value;
                        // Tracing is best effort: an error while reading Message or Source for the
                        // trace is swallowed, so it cannot stop the resolution below.
                        try
                        {
                            Tracer.Trace("Incompatibility", new Dictionary<string, object> {
                                { "ID", messageId },
                                { "Message", incompat.Members["Message"].Value},
                                { "Source", incompat.Members["Source"].Value}
                            }, this, "Start");
                        }
                        catch (Exception)
                        { }

                        // Only two message IDs are handled. 33012 disconnects the network adapter
                        // given as the source, and 40010 removes the hard disk drive given as the
                        // source. Any other ID aborts with code 038 before Import-VM is tried.
                        switch (messageId)
                        {
                            case 33012:
                                Tracer.Trace("Resolving", this, "Start");
                                DisconnectNic(
                                    new object[] {
                                        incompat.Members["Source"].Value
                                    }
                                );
                                break;
                            case 40010:
                                Tracer.Trace("Resolving", this, "Start");
                                RemoveVmHardDiskDrive(incompat.Members["Source"].Value);
                                break;
                            default:
                                throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_038);
                        }
                    }
                }
                else
                {
                    Tracer.Trace("Boot vm config did not contain incompatibilities", this, "Start");
                }

                //Use modified compatibility report to import boot VM with a new id
                Tracer.Trace("Importing boot VM", this, "Start");
                // Import-VM consumes the edited report. Its single result replaces powerShellVM,
                // so later Start-VM, Stop-VM and Remove-VM target the imported VM.
                vmConfigResults = PowershellCommandBuilder.CreateCommand("Import-VM")
                    .AddParameter("CompatibilityReport", vmConfigReport)
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_039)
                    .Execute();
                if (vmConfigResults.Count != 1)
                {
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_040);
                }
                powerShellVM = vmConfigResults[0];
                // Set right after the import, so a failure in any later step makes Dispose turn
                // off and remove this VM.
                vmCreated = true;
                if (parameters.ExcludeIso)
                {
                    Tracer.Trace("Removing iso", this, "Start");
                    // Clears the DVD drive path. The VM is selected by name here, so this step
                    // depends on bootVmName matching the imported VM.
                    PowershellCommandBuilder.CreateCommand("Set-VMDvdDrive")
                        .AddParameter("Path", null)
                        .AddParameter("VMName", bootVmName)
                        .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_055)
                        .Execute();
                }

                //Start VM as boot VM in instant boot
                Tracer.Trace("Starting VM", this, "Start");
                PowershellCommandBuilder.CreateCommand("Start-VM")
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_041)
                    .ExecuteWithInput(powerShellVM);

                Tracer.Debug("Instant boot complete", this, "Start");
                return vDisks;
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to start instant boot", ex, this, "Start");
                // A failure at any step tears down whatever exists so far: the VM if imported, the
                // iSCSI manager, the connections and the temp folder. The original exception is
                // then rethrown unchanged, and a later Dispose call returns early.
                Dispose();
                throw;
            }
        }
        //Always returns a boxed list of PSObjects regardless of response structure. 
        private List<PSObject> GetVmHardDiskDrive(PSObject psVM)
        {
            // Converts the PowerShell result collection into a list, so callers can compare Count
            // directly, including when the result is empty.
            return PowershellCommandBuilder.CreateCommand("Get-VMHardDiskDrive")
                .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_025)
                .ExecuteWithInput(psVM).ToList<PSObject>();
        }
        private void RemoveVmHardDiskDrive( object disk)
        {
            // Pipes whatever object it is given. Start passes both drive PSObjects and raw source
            // objects taken from incompatibility entries.
            PowershellCommandBuilder.CreateCommand("Remove-VMHardDiskDrive")
                .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_054)
                .ExecuteWithInput(disk);
        }
        private void DisconnectNic(params object[] nic)
        {
            PowershellCommandBuilder.CreateCommand("Disconnect-VMNetworkAdapter")
                .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_035)
                .ExecuteWithInput(nic);
        }
        private void DisconnectAllNics(object VM)
        {
            var nics = PowershellCommandBuilder.CreateCommand("Get-VMNetworkAdapter")
                .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_034)
                .ExecuteWithInput(VM);
            // A VM with no network adapters skips the disconnect call.
            if (nics != null && nics.Count > 0)
            {
                DisconnectNic(new object[]{ nics });
            }
        }

        /// <summary>
        /// Clean up connection state so we can attempt restore later
        /// This code should only be called in the 'on retry' action
        /// of a restore workflow. (MP06 I6)
        /// </summary>
        public void CleanupRestoreStreamsForRetry()
        {
            // Once StartMerge has set mergeStarted, cleanup refuses with a bare Exception,
            // matching IsRetryable returning false.
            if (this.mergeStarted)
                throw new Exception();
            if (this.connections == null)
                throw new NullReferenceException(nameof(connections));

            foreach (var conn in connections)
            {
                // Connections whose differencing stream was never created are skipped by the
                // null-conditional call.
                conn.differencingStream?.ClearRestoreStream();
            }
        }
        /// <summary>
        /// Finds the paths to parent files using chain
        /// Uses the path passed as a virtual disk for connection to the backup
        /// </summary>
        /// <param name="path">Path commandeered by RestoreState</param>
        /// <param name="mappings">Incoming filepath to local file path</param>
        /// <param name="substitutions">Name to path of store location (vss metadata)</param>
        /// <exception cref="Exception"></exception>
        public void AttachRestoredStream(string path, List<BackupFile> restoreFileList, Dictionary<string, string> mappings, SortedList<string, string> substitutions)
        {
            //Turn Sorted List into normal Dictionary??
            var subs = substitutions.ToDictionary(s => s.Key.ToLowerInvariant(), s => s.Value);

            // Substitution keys are lower-cased above so that OpenStream can look them up with a
            // lower-cased original path.
            Tracer.Debug($"Attaching restore stream: {path}", this, "AttachRestoredStream");
            // Reverse mapping: the local path is looked up among the mapping values ignoring case,
            // and the first matching key is the backup-side path. Example: mappings {vm\disk.vhdx
            // -> d:\r\disk.vhdx} with path D:\R\DISK.VHDX gives vm\disk.vhdx.
            string preMapPath = mappings.Where(x => string.Equals(path, x.Value, StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).FirstOrDefault();
            if (preMapPath == null)
            {
                Tracer.Error("initial mapping failed", this, "AttachRestoredStream");
                throw new Exception("initial mapping failed");
            }

            Exception ex = null;
            // Resolved the same way as in Start, so the resulting file name matches the connection
            // keys created there.
            string originalPath = this.is2016 ? preMapPath : this.factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata,
                parameters.OldVmSystemGuid, preMapPath, out ex);

            if (ex != null)
            {
                throw new Exception($"Could not find original path for file {preMapPath}");
            }


            //handle array/CSV paths... We need to do this modification to accomodate arrays such as scvmm stores, that hide underlying storage paths
            string filename = Path.GetFileName(originalPath).ToLowerInvariant();
            
            Tracer.Trace($"Finding disk connection with filename: {filename}", this, "AttachRestoredStream");
            // fileName is already a bare lower-cased name, so GetFileName and ToLowerInvariant
            // leave it unchanged. A restored disk with no connection from Start fails with code
            // 043.
            ISCSIDiskConnection connection = connections.FirstOrDefault(x => Path.GetFileName(x.fileName).ToLowerInvariant() == filename);
            if (connection == null)
            {
                throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_043);
            }
            Tracer.Trace("Opening stream", this, "AttachRestoredStream");

            Stream restoreStream;

            //open virtual disk
            try
            {
                // OpenStream repeats the reverse mapping itself. The lower-cased path still
                // matches because that lookup ignores case.
                restoreStream = OpenStream(path.ToLowerInvariant(), connection, restoreFileList, mappings, subs);
            }
            catch (Exception ex1)
            {
                throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_044, ex1);
            }
            
            Tracer.Trace("Attaching opened disk to disk connection", this, "AttachRestoredStream");
            
            // The content of the opened chain becomes the connection's restore stream. The chain
            // object itself stays on the connection as restoreVirtualDisk.
            connection.differencingStream.SetRestoreStream(restoreStream, true, true);
        }

        private static FileStream OpenFile(string path)
        {
            FileStream fs = null;
            bool transferred = false;

            try
            {
                // The \\?\ prefix lifts the classic Win32 path length limit. Full access with no
                // sharing holds the file exclusively while the chain is open, and write-through
                // sends writes straight to disk.
                SafeFileHandle h32 = LongPathSupport.CreateFile(
                    @"\\?\" + path, //Convert E:\path to \\?\E:\path (to allow long filepaths)
                    LongPathSupport.EFileAccess.GenericAll,
                    LongPathSupport.EFileShare.None, 
                    IntPtr.Zero,
                    LongPathSupport.ECreationDisposition.OpenExisting,
                    LongPathSupport.EFileAttributes.Write_Through, 
                    IntPtr.Zero);

                // Read straight after CreateFile, before any other call can overwrite the thread's
                // last error.
                int lastError = Marshal.GetLastWin32Error();
                if (h32.IsInvalid)
                {
                    // A missing or locked file surfaces here as a Win32Exception carrying the
                    // native error code.
                    throw new Win32Exception(lastError);
                }

                // The FileStream takes over the handle for reading and writing, so from here the
                // handle's lifetime follows the stream.
                fs = new FileStream(h32, FileAccess.ReadWrite);
                transferred = true;
            }
            finally
            {
                if (!transferred && fs != null)
                {
                    fs.Dispose();
                }
            }

            return fs;
        }

        /// <summary>
        /// Opens the virtual disk chain for the given path and
        /// attaches it to the disk connection
        /// </summary>
        /// <returns>The content stream of the opened disk chain</returns>
        /// <exception cref="InvalidDataException"></exception>
        private Stream OpenStream(string path, ISCSIDiskConnection connection, List<BackupFile> RestoreFileList, Dictionary<string, string> mappings, Dictionary<string, string> substitutions)
        {
            // Every stream opened is collected here, so a failure partway through the chain can
            // dispose all of them.
            List<Stream> streams = new List<Stream>();
            string preMapPath = mappings.Where(x => string.Equals(path, x.Value, StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).FirstOrDefault();
            if (preMapPath == null)
            {
                Tracer.Error("initial mapping failed", this, "OpenStream");
                throw new Exception("initial mapping failed");
            }
            Tracer.Trace($"Mapped path to {preMapPath}", this, "OpenStream");
            
            Exception ex = null;
            // Only the VSS-resolved path is lower-cased. That branch is also the only one that
            // uses originalPath as a substitution key, which matches the lower-cased keys built by
            // AttachRestoredStream.
            string originalPath = this.is2016 ? preMapPath : this.factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata,
                parameters.OldVmSystemGuid, preMapPath, out ex).ToLowerInvariant();

            if (ex != null)
            {
                throw new Exception($"Could not find original path for file {preMapPath}");
            }

            
            string filename = Path.GetFileName(preMapPath);
            var backupFile = RestoreFileList.FirstOrDefault(y => string.Equals(filename, y.BackupFileName, StringComparison.OrdinalIgnoreCase));

            // The extension of the local path picks the format. a/vhdx files go through VhdxUtils
            // and DiscUtils.Vhdx, a/vhd files go straight to DiscUtils.Vhd, and anything else is
            // refused at the end.
            if (path.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
            {

                Tracer.Trace("Disk type is a/vhdx", this, "OpenStream");
                List<DiscUtils.Vhdx.DiskImageFile> list = new List<DiscUtils.Vhdx.DiskImageFile>();

                try
                {
                    Tracer.Trace("Opening file", this, "OpenStream");
                    
                    string prevPath = path;

                    //on 2016 the originalpath is already mapped to a SOFS path
                    //for that reason we don't check the substitutions map
                    if (!is2016)
                    {
                        // On non-2016 hosts the first file is the substitution for the original
                        // path when one exists. Otherwise the original file name is placed in the
                        // folder of the local path. Example: path d:\r\vm\disk.avhdx with original
                        // c:\vms\disk_1.avhdx and no substitution opens d:\r\vm\disk_1.avhdx.
                        if (substitutions.TryGetValue(originalPath, out prevPath))
                        {
                            Tracer.Trace($"substituting \"{originalPath}\" with \"{prevPath}\"", this, "OpenStream");
                        }
                        else
                        {
                            prevPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(originalPath)).ToLowerInvariant();
                            Tracer.Trace($"no substitution found. mapping \"{path}\" to \"{prevPath}\"", this, "OpenStream");
                        }
                    }

                    FileStream currFile = OpenFile(prevPath);

                    try
                    {
                        // If cleaning fails, the raw file is disposed here, because it is not yet
                        // in streams and the outer catch would miss it.
                        streams.Add(factory.VhdxUtils.GetCleanVHDXStream(currFile, logger));
                    }
                    catch
                    {
                        currFile.Dispose();
                        throw;
                    }                    

                    // The image takes ownership of the cleaned stream. The list holds the chain
                    // with the child first and each parent after it.
                    list.Add(new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.Dispose));

                    // Follows parent links until a layer needs no parent or no usable locator is
                    // found. In the second case the disk is built from whatever layers were
                    // opened.
                    while (list[list.Count - 1].NeedsParent)
                    {
                        bool found = false;

                        Tracer.Trace("Searching for parent", this, "OpenStream");
                        // Candidate parents come from the relative_path and absolute_win32_path
                        // locators. Descending key order puts relative_path first, resolved
                        // against the current child's folder, while absolute paths are taken as
                        // given. Only the first candidate ending in .vhdx or .avhdx is opened, and
                        // a failure to open it propagates to the catch below.
                        foreach (string item in list[list.Count - 1].Information.ParentLocatorEntries.Where(x => x.Key == "relative_path" || x.Key == "absolute_win32_path")
                            .OrderByDescending(x => x.Key).Select(x => x.Key == "relative_path" ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(prevPath), x.Value)).ToLowerInvariant() : Path.GetFullPath(x.Value).ToLowerInvariant())
                            .Where(x => x.EndsWith(".vhdx") || x.EndsWith(".avhdx")))
                        {
                            Tracer.Trace($"Processing parent locator entry: {item}", this, "OpenStream");

                            FileStream nextFile = OpenFile(item);

                            Stream cleanParentStream;
                            try
                            {
                                cleanParentStream = factory.VhdxUtils.GetCleanVHDXStream(nextFile, logger); 
                            }
                            catch
                            {
                                nextFile.Dispose();
                                throw;
                            }
                            
                            found = true;
                            // prevPath moves to the parent so that the parent's own relative
                            // locators resolve against its folder.
                            prevPath = item;
                            Tracer.Trace("Adding file stream to list of streams", this, "OpenStream");
                            streams.Add(cleanParentStream);

                            Tracer.Trace("Opening virtual disk file as vhdx", this, "OpenStream");
                            DiscUtils.Vhdx.DiskImageFile diskImageObject = new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.Dispose);

                            Tracer.Trace("Adding opened disk to list", this, "OpenStream");
                            list.Add(diskImageObject);
                            Tracer.Trace("Adding virtual disk to chain", this, "OpenStream");
                            break;
                        }
                        if (!found)
                        {
                            Tracer.Trace("Parent not found. Chain should be complete", this, "OpenStream");
                            break;
                        }
                    }
                    Tracer.Trace("opening chain as vhdx and attaching to disk connection", this, "OpenStream");
                    // The Disk takes ownership of the image list, and through it the streams. Its
                    // Content is the content of the whole chain, and restoreVirtualDisk is
                    // assigned only when opening succeeds.
                    connection.restoreVirtualDisk = new DiscUtils.Vhdx.Disk(list, Ownership.Dispose);
                    return connection.restoreVirtualDisk.Content;
                }
                catch (Exception e)
                {
                    //If anythink went wrong, log, attempt to dispose all the virtual disks and file streams that were opened to clean up before throwing ex
                    Tracer.Error("Failed while opening disk", e, this, "OpenStream");
                    // All images and streams opened during this attempt are disposed before the
                    // exception is rethrown.
                    foreach (var item in list)
                    {
                        item.Dispose();
                    }

                    foreach (var item in streams)
                    {
                        item.Dispose();
                    }
                    Tracer.Trace("finished disposing streams and virtual disks", this, "OpenStream");
                    throw;
                }
            }
            else if (path.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))
            {
                //......the same as above but for .vhd and .avhd
                Tracer.Trace("Disk type is a/vhd", this, "OpenStream");
                List<DiscUtils.Vhd.DiskImageFile> list = new List<DiscUtils.Vhd.DiskImageFile>();
                
                try
                {
                    Tracer.Trace("Opening file", this, "OpenStream");
                    
                    string prevPath = path;

                    //on 2016 the originalpath is already mapped to a SOFS path
                    //for that reason we don't check the substitutions map
                    if (!is2016)
                    {
                        if (substitutions.TryGetValue(originalPath, out prevPath))
                        {
                            Tracer.Trace($"substituting \"{originalPath}\" with \"{prevPath}\"", this, "OpenStream");
                        }
                        else
                        {
                            prevPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(originalPath)).ToLowerInvariant();
                            Tracer.Trace($"no substitution found. mapping \"{path}\" to \"{prevPath}\"", this, "OpenStream");
                        }
                    }

                    // Raw a/vhd files get no cleaning step and go straight into the chain.
                    streams.Add(OpenFile(prevPath));

                    list.Add(new DiscUtils.Vhd.DiskImageFile(streams.Last(), Ownership.Dispose));

                    while (list[list.Count - 1].NeedsParent)
                    {
                        Tracer.Trace("Searching for parent", this, "OpenStream");
                        bool found = false;
                        // Parent locators starting with .\ or ..\ are resolved against the folder of the
                        // current child. All others are taken as full paths. Only .avhd and .vhd
                        // targets are kept.
                        foreach (string item in list[list.Count - 1].Information.DynamicParentLocators.Select(x => x.StartsWith(".\\") || x.StartsWith("..\\")
                            ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(prevPath), x)).ToLowerInvariant() : Path.GetFullPath(x).ToLowerInvariant())
                            .Where(x => x.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)))
                        {
                            Tracer.Trace($"processing parent locator path: {item}", this, "OpenStream");

                            // A failure to open this parent propagates to the catch below and
                            // fails the whole chain.
                            FileStream nextFile = OpenFile(item);
                            
                            found = true;
                            prevPath = item;
                            Tracer.Trace("Adding file stream to list of streams", this, "OpenStream");
                            streams.Add(nextFile);
                            Tracer.Trace("Opening virtual disk file as vhd", this, "OpenStream");
                            DiscUtils.Vhd.DiskImageFile diskImageObject = new DiscUtils.Vhd.DiskImageFile(streams.Last(), Ownership.Dispose);
                            Tracer.Trace("Adding opened disk to list", this, "OpenStream");
                            list.Add(diskImageObject);
                            Tracer.Trace("Adding virtual disk to chain", this, "OpenStream");
                            break;
                        }
                        if (!found)
                        {
                            Tracer.Trace("Parent not found. Chain should be complete", this, "OpenStream");
                            break;
                        }
                    }
                    Tracer.Trace("Opening virtual disk chain as vhd and attaching it to disk connection", this, "OpenStream");
                    connection.restoreVirtualDisk = new DiscUtils.Vhd.Disk(list, Ownership.Dispose);
                    return connection.restoreVirtualDisk.Content;
                }
                catch (Exception e)
                {
                    Tracer.Error("Failed while opening disk", e, this, "OpenStream");
                    foreach (var item in list)
                    {
                        item.Dispose();
                    }
                    foreach (var item in streams)
                    {
                        item.Dispose();
                    }
                    Tracer.Trace("finished disposing streams and virtual disks", this, "OpenStream");
                    throw;
                }
            }
            else throw new Exception("Virtual disk is of an unknown type");
        }

        public Stream StartMerge(string path, string originalPath)
        {
            Tracer.Debug("Starting merge for filepath: " + path, this, "StartMerge");
            
            Exception ex = null;
            // Resolved the same way as in Start, so the file name lines up with the connection
            // keys created there.
            string filePath = this.is2016 ? originalPath : this.factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata,
                parameters.OldVmSystemGuid, originalPath, out ex);

            if (ex != null)
            {
                throw new Exception($"Could not find original path for file {originalPath}", ex);
            }

            //handle array/CSV paths

            string filename = Path.GetFileName(filePath).ToLowerInvariant();
            Tracer.Trace("Locating disk connection: " + filename, this, "StartMerge");
            ISCSIDiskConnection connection = connections.FirstOrDefault(x => Path.GetFileName(x.fileName).ToLowerInvariant() == filename);
            if (connection == null)
            {
                throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_045);
            }

            Tracer.Trace("Initiating merge", this, "StartMerge");
            // Set before Merge is called, so the provider stops being retryable even if Merge
            // throws.
            mergeStarted = true;
            connection.differencingStream.Merge();
            Tracer.Trace("Merge started", this, "StartMerge");
            return connection.differencingStream;
        }

        public void WaitUntilPoweredOff()
        {
            Tracer.Debug("Waiting for boot vm to be powered off", this, "WaitUntilPoweredOff");
            // The command is built once and re-run on every pass of the loop.
            var comb = PowershellCommandBuilder.CreateCommand("Get-VM")
                .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_046);
            string bootState;
            do
            {
                // Sleeps before each check, so the first check happens about a second after the
                // call.
                Thread.Sleep(1000);
                Collection<PSObject> results = comb.Execute();
                PSObject[] vm = results.Where(x => bootVmName.Equals((string)x.Members["VMName"].Value)).ToArray<PSObject>();
                // Returns when the boot VM is gone or its name matches more than one VM, as well
                // as when its state becomes Off. There is no timeout.
                if (vm.Length != 1)
                {
                    return;
                }
                // The State value is turned into text through its own ToString and compared
                // case-sensitively with Off.
                bootState = (string)new PSObject(vm[0].Members["State"].Value).Methods["ToString"].Invoke();
            } while (bootState != "Off");
        }
        public bool ShutdownVm()
        {
            try
            {
                PowershellCommandBuilder.CreateCommand("Stop-VM")
                    .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_047)
                    .ExecuteWithInput(powerShellVM);
                // Reads State from the PSObject held since Import-VM. The result is true only when
                // that text is off, in any casing.
                string state = powerShellVM.Members["State"].Value.ToString().ToLowerInvariant();
                return "off".Equals(state);
            }
            catch (Exception e)
            {
                Tracer.Error("VM could not be shut down", e, this, "ShutdownVm");
                // Any failure, including one from Stop-VM, is logged and reported as false instead
                // of being thrown.
                return false;
            }
        }

        #region Initialisation

        /// <summary>
        /// Initialises the Hyper-V Instant Boot provider with the necessary parameters
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Int32.ToString(System.String)", Justification = "Pre-existing behavior.")]
        public HyperVBootFromBackupProvider(IProviderFactory factory, InstantBootParameters parameters, 
            IStoreRestoreSession restoreSession, IBackupHistoryManager backupHistoryManager, ILogProvider logger)
        {
            Tracer.Info("Instantiating provider - PATCH 1 FOR BUG-9626", this);

            this.factory = factory;
            this.parameters = parameters;
            this.logger = logger;

            string diskIdentity = "Msft Virtual Disk";
            ManufacturerID = diskIdentity.Substring(0, 8).Trim();
            ProductID = diskIdentity.Substring(8).Trim();

            // The temp folder is obtained before any extraction. Config, runtime and state files
            // are written into its path under their own names.
            tempFolder = factory.GetIDisposableTempFolderProvider();

            // Fails at construction when the MSiSCSI service is not running, because Start needs
            // the local iSCSI client.
            using (ServiceController iSCSIService = new ServiceController("MSiSCSI"))
            {
                if (iSCSIService.Status != ServiceControllerStatus.Running)
                {
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_050);
                }
            }

            //generate encryption key if required (ported with dedup settings)
            if (!string.IsNullOrEmpty(parameters.DecryptionKey))
            {
                // Derived before any ExtractSourceFile call, because extraction decrypts with this
                // key. The key is AES-256, built from the password with the dedup pepper and the
                // count 100000.
                this.encryptionKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, parameters.DecryptionKey,
                    Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
            }

            Tracer.Info("Getting backup history entry: " + parameters.VersionTime.ToString(CultureInfo.InvariantCulture), this);
            BackupHistory historyEntry = backupHistoryManager.GetHistoryEntry(parameters.VersionTime, TimestampType.VersionTimestamp, true);
            int hostOs = (int)historyEntry.HostOperatingSystem;
            // Example: a host OS value of 15 or 49 sets is2016, while 14 and 50 leave it false.
            if (hostOs >= FirstHostOs2016Value && hostOs < HostOs2016UpperBound)
            {
                is2016 = true;
            }

            string guestOsExtraInfo = historyEntry.GuestOsRestoreExtraInfo;
            Tracer.Info("History Entry Retrieved", this);
            if (guestOsExtraInfo != null)
            {
                //Metadata is normally stored base64 encoded, older entries hold plain text
                byte[] metadataBytes;
                // A value that parses as base64 is decoded to bytes and then read as UTF-8. Text
                // that is not valid base64 throws FormatException and is used as it is.
                try
                {
                    metadataBytes = Convert.FromBase64String(guestOsExtraInfo);
                }
                catch (FormatException)
                {
                    metadataBytes = Encoding.UTF8.GetBytes(guestOsExtraInfo);
                }
                vssMetadata = Encoding.UTF8.GetString(metadataBytes);
            }

            Tracer.Info("Getting backup file list", this);
            // The mapping file's source files are read once, then searched by file type below.
            SourceFile[] sourceFiles = restoreSession.GetBackupVersionMappingFile().GetSourceFiles().ToArray();

            if (is2016)
            {
                Tracer.Info("Finding vm config", this);
                // 2016 hosts require a config file and a runtime file, and a VM state file is
                // extracted only if present. All land side by side in the temp folder under their
                // own names.
                SourceFile configFile = sourceFiles.FirstOrDefault(x => SourceFileTypes.IsConfigFile(x.Filename));
                if (configFile == null)
                {
                    Tracer.Info("Could not find vm config", this);
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_051);
                }

                Tracer.Info("Extracting vm config", this);
                tempConfigPath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(configFile.Filename));
                ExtractSourceFile(restoreSession, configFile, tempConfigPath);

                Tracer.Info("Finding vm config - runtime file", this);
                SourceFile runtimeFile = sourceFiles.FirstOrDefault(x => SourceFileTypes.IsRuntimeFile(x.Filename));
                if (runtimeFile == null)
                {
                    Tracer.Info($"Could not find runtime file from {sourceFiles.Length} source files", this);
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_051);
                }

                Tracer.Info("Extracting runtime file", this);
                string runtimePath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(runtimeFile.Filename));
                ExtractSourceFile(restoreSession, runtimeFile, runtimePath);

                Tracer.Info("Finding vm config - state file (vmgs)", this);
                SourceFile stateFile = sourceFiles.FirstOrDefault(x => SourceFileTypes.IsVmStateFile(x.Filename));
                if (stateFile == null)
                {
                    Tracer.Info("Vm state file does not exist", this);
                }
                else
                {
                    Tracer.Info("Extracting vm config -state file (vmgs)", this);
                    string statePath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(stateFile.Filename));
                    ExtractSourceFile(restoreSession, stateFile, statePath);
                }
            }
            else
            {
                Tracer.Info("Finding vm config", this);
                // Other hosts use the first .xml file as the config, and nothing else is
                // extracted.
                SourceFile configFile = sourceFiles.FirstOrDefault(x => x.Filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                if (configFile == null)
                {
                    Tracer.Info($"Could not find vm config from {sourceFiles.Length} files", this);
                    throw new Exception(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_051);
                }

                Tracer.Info("Extracting vm config", this);
                tempConfigPath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(configFile.Filename));
                ExtractSourceFile(restoreSession, configFile, tempConfigPath);
            }

            // A trivial echo checks that PowerShell commands can run, so a broken PowerShell host
            // fails construction with code 049 instead of failing midway through Start.
            PowershellCommandBuilder.CreateCommand("echo")
                .AddParameter("InputObject", "test")
                .WithError(ExceptionCodes.ALTERR_INSTANTBOOT_HYPERV_049).ExecuteWithoutOutput();

            Tracer.Trace("Instantiated successfully", this);
        }

        //Copies a file from the backup to the given local path
        private void ExtractSourceFile(IStoreRestoreSession restoreSession, SourceFile sourceFile, string destinationPath)
        {
            // FileMode.Create overwrites any file of the same name, and both streams are disposed
            // even if the copy fails.
            using (OnePassStream source = new OnePassStream(restoreSession, sourceFile, encryptionKey))
            using (CompatibleFileStream destination = new CompatibleFileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, FileAttrib.Normal, (ILogProvider)null))
            {
                source.CopyTo(destination);
            }
        }

        #endregion

        #region IDispose

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Dispose()
        {
            if (this.disposed)
            {
                Tracer.Verbose("Already disposed", this);
                return;
            }
            try
            {
                // Stop-VM with TurnOff and Remove-VM are each tried on their own, and any error is
                // swallowed. A VM that fails to stop is still offered for removal, and teardown
                // continues.
                if (vmCreated)
                {
                    Tracer.Trace("Powering off boot VM", this);
                    PowershellCommandBuilder.CreateCommand("Stop-VM")
                        .AddParameter("confirm", false)
                        .AddParameter("TurnOff")
                        .ExecuteWithInput(powerShellVM);
                }
            }
            catch (Exception)
            { }
            try
            {
                if (vmCreated)
                {
                    Tracer.Trace("Removing boot VM", this);
                    PowershellCommandBuilder.CreateCommand("Remove-VM")
                        .AddParameter("confirm", false)
                        .AddParameter("force")
                        .ExecuteWithInput(powerShellVM);
                }
            }
            catch (Exception)
            { }
            // The iSCSI manager is disposed before the connections it was built over.
            iSCSIManager?.Dispose();

            foreach (var connection in connections)
            {
                Tracer.Trace("Disposing connection with filename: " + connection.fileName, this);
                connection.Dispose();
            }
            // The temp folder goes last because it holds the extracted config and the differencing
            // files used by the connections.
            tempFolder.Dispose();

            Tracer.Trace("Disposed", this);

            // Set only after every step has run. If disposing the manager, a connection or the
            // temp folder throws, the flag stays false and a later call runs the whole sequence
            // again.
            this.disposed = true;
        }

        #endregion

        #region IHyperVInstantBootProvider

        public bool IsRetryable()
        {
            // Retrying stays possible only until StartMerge has run.
            return !this.mergeStarted;
        }

        #endregion

        #region helper methods

        private static bool ContainsMissingCheckpoint(object[] incompatibilities)
        {
            // True when any incompatibility has MessageID 40002 or a message containing "missing
            // checkpoint", ignoring case. Start uses this to suppress Remove-VMSnapshot errors.
            return incompatibilities.Select(x => new PSObject(x))
                .Any(item => (long)item.Members["MessageID"].Value == 40002L
                             || item.Members["Message"].Value.ToString().IndexOf("missing checkpoint", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        #endregion
    }
}
