using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.VirtualDiskRestore;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    public class DiskMountRestoreController : BaseRestoreController
    {
        /// <summary>
        /// Static and set only once, by whichever instance is built first, so all controllers share
        /// one provider and one log path.
        /// </summary>
        public static IFileLevelRestoreProvider FLRProvider;

        private IDriveSharing driveSharing;

        // Ports allowed by the Hyper-V FC firewall group rules are 3552 and 35200-35220.
        //   Granting such ports should poke a hole in the firewall, allowing traffic.
        //   However, this doesn't appear to be true, as connections established with iSCSI mount
        //   will be blocked (Timed out) as long as the firewall is there and the Hyper-V FC rule group is disabled.
        // Ports in the range 3260-3261 are blocked by the 'FC kernel mode copy-on-write-provider' but other than
        //   breaking the software, blocking the firewall rule does not interfere with iSCSI traffic through those
        //   ports.
        private const int IscsiMinimumPort = 35200;
        /// <summary>
        /// The range runs from 35200 to 35220 with both ends included, which gives 21 ports and so
        /// at most 21 disks mounted in one run.
        /// </summary>
        private const int IscsiMaximumPort = 35220;

        #region Public Methods
        /// <summary>Initializes a new instance of the <see cref="DiskMountRestoreController"/> class.</summary>
        /// <param name="job"></param>
        /// <param name="providerFactory"></param>
        /// <param name="driveSharing"></param>
        public DiskMountRestoreController(
            Job job,
            IProviderFactory providerFactory,
            IDriveSharing driveSharing,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider) : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            // EnsureInitialized keeps the first instance ever made. Later constructors with a
            // different factory do not replace it.
            LazyInitializer.EnsureInitialized(ref FLRProvider, () => new Providers.FileLevelRestore.LocalFileLevelRestoreProvider(providerFactory, new Providers.Logging.LogProvider(providerFactory.ProfileFolderProvider.BackupAgentDiskMountRestoreLogPath)));

            DiskRestoreParams = (DiskRestoreParameters)job.OperationParameters;

            this.driveSharing = driveSharing;

            // Runs from the constructor, so an iSCSI service that cannot be started makes building
            // the controller fail.
            SanitizeOperation();
        }
        #endregion

        #region Internal Functions
        /// <summary>
        /// Goes through every single disk to restore in order to make sure 
        /// that the user can perform this operation on this machine
        /// </summary>
        /// 
        private void SanitizeOperation()
        {
            HostOperatingSystemType operatingSystemType;

            try
            {
                // To override the SeSanAdminRequired privilege, Windows will look out for the service MSiSCSI so
                // we need to start it.  This service is managed by the Lannoto service and should be running as long
                // as v5.7 is installed on the machine.
                if (!ProviderFactory.WindowsServiceProvider.IsServiceRunning("MSiSCSI"))
                {
                    // Waits up to 300000 ms, which is 5 minutes, for the service to start.
                    ProviderFactory.WindowsServiceProvider.StartService("MSiSCSI", 300000);
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "iSCSI initiator could not be started", ex);
                // Only the log keeps the inner exception; the exception thrown has just the code.
                throw new Exception("ALTERR_DISKMOUNTRESTORE_014");
            }

            operatingSystemType = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();

            if (DiskRestoreParams.RestoreFromLocation is LocalBackupLocation)
            {
                var backupLocation = (LocalBackupLocation)DiskRestoreParams.RestoreFromLocation;

                // A local backup location may be replaced with a network location the restore host
                // can reach, so later steps must read RestoreFromLocation again and not keep the
                // old one.
                DiskRestoreParams.RestoreFromLocation = driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(
                    backupLocation,
                    DiskRestoreParams.RestoreToHost.HostType,
                    operatingSystemType,
                    DiskRestoreParams.RestoreToHost.ID,
                    DiskRestoreParams.RestoreToHost.HostAddress, true, true, true);

                if (DiskRestoreParams.RestoreFromLocation is NetworkBackupLocation)
                {
                    var networkBackupLocation = (NetworkBackupLocation)DiskRestoreParams.RestoreFromLocation;
                    Log(MethodBase.GetCurrentMethod().Name, "UncPath: " + networkBackupLocation.UncPath, null);
                }
            }
        }

        /// <summary>
        /// After initializing the BaseRestoreController, we need the operating system type that is the main restore destination.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            // We don't support  SBSv4, Win8 and Server2012
            if (DiskRestoreParams.RestoreToHost.HostOperatingSystemType <= HostOperatingSystemType.Windows2012R2)
            {
                // Any host OS whose value is at or below Windows2012R2 is refused. This depends on
                // the order of the enum values.
                throw new Exception("ALTERR_DISKMOUNTRESTORE_008");
            }
        }

        /// <summary>
        /// Gets a MountedDriveStatus object for a given disk in the operation.
        /// </summary>
        /// <param name="disk"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        private MountedDriveStatus GetStatusForDisk(VirtualDiskRestoreDestination disk, Exception exception)
        {
            // The exception message becomes the failure message, so the disk status is set to
            // Failed.
            return GetStatusForDisk(disk, null, exception.Message);
        }

        /// <summary>
        /// Gets a MountedDriveStatus object for a given disk in the operation.
        /// </summary>
        /// <param name="disk"></param>
        /// <param name="flrIdent"></param>
        /// <param name="failMessage"></param>
        /// <returns></returns>
        private MountedDriveStatus GetStatusForDisk(VirtualDiskRestoreDestination disk, string flrIdent = null, string failMessage = null)
        {
            var retval = new MountedDriveStatus()
            {
                VirtualMachineId = Job.VirtualMachineDbId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId,
                VirtualMachineClusterId = Job.ClusterId,

                VirtualMachineHostId = Job.HostId,
                VirtualMachineCustomerId = RestoreParameters.CustomerId,
                VirtualDiskIdentifier = flrIdent,
                Status = MountStatus.Success,
                VirtualMachineName = Job.VmName,
                HostLabel = Job.HostLabel,
                PlatformFilename = disk.PlatformFilename,
                MountedDiskId = disk.MountedDiskId
            };

            // With no failure message the status stays Success.
            if (!string.IsNullOrEmpty(failMessage))
            {
                retval.Status = MountStatus.Failed;
                retval.ErrorMessage = failMessage;
            }

            return retval;
        }

        /// <summary>
        /// Executes the main logic of the operation
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Starting", null);

            // Count is max - min + 1, so 35220 - 35200 + 1 gives 21 ports.
            var requestedPorts = Enumerable.Range(IscsiMinimumPort, (IscsiMaximumPort - IscsiMinimumPort) + 1).ToArray();
            List<int> liAvailablePorts = null;

            // Gets a list of ports that are already being used in the machine for iSCSI traffic out of the range we want 
            //   to use for our mounts later

            try
            {
                var instantBootIScsiCheck = ProviderFactory.HyperVBootFromBackupIscsiCheck();
                try
                {
                    liAvailablePorts = instantBootIScsiCheck.ISCSIPortalExists(null, requestedPorts).ToList();
                }
                catch (Exception ex2)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Couldn't retrieve iSCSI Port range.", null);
                    throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_001", ex2);
                }

                // Stops before any disk is touched if none of the port range can be used.
                if (liAvailablePorts.Count() == 0)
                {
                    // There are no more available ports to mount fc disks!
                    Log(MethodBase.GetCurrentMethod().Name, "No ports available.", null);
                    throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_002");
                }
            }
            catch (Exception ex)
            {
                // Both inner codes reach the caller wrapped in DISKMOUNTRESTORE_010.
                throw new Exception("ALTERR_DISKMOUNTRESTORE_010", ex);
            }

            // Let's start mounting every drive!
            try
            {
                // Before starting to mount each individual disks, we fetch a list of available drives from that version.  This is more efficient
                // than passing the BackupLocation to each call to OpenVirtualDisk because each call would need to index the 
                // complete backup location every time.
                BackupLocationDisks = FLRProvider.GetBackupLocationDriveList(
                    RestoreParameters.RestoreFromLocation,
                    RestoreParameters.CustomerId,
                    Job.ClusterId,
                    Job.VirtualMachineSystemId,
                    RestoreParameters.VersionTime,
                    this.EncKey,
                    Job.HostType == HostType.Esxi,
                    null,
                    null);

                // One port is used per disk that mounts, so once the ports run out, each disk left
                // gets its own error report and the loop goes on.
                foreach (var disk in DiskRestoreParams.DiskList)
                {
                    try
                    {
                        // Let's check  we still have available ports to complete the mount
                        if (liAvailablePorts.Count() == 0)
                        {
                            //There are no more available ports to mount fc disks!
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_002");
                        }

                        //
                        // Find its physical file path
                        //
                        string PhysicalFilePath = null;

                        // A disk whose key is a parent path resolves to its child file; the first
                        // match in list order wins.
                        foreach (var bf in BackupLocationDisks)
                        {
                            // This is the case of a Child Disk, such as a snapshot in VMWare
                            if (bf.ParentPath?.Equals(disk.Key, StringComparison.OrdinalIgnoreCase) == true)
                            {
                                PhysicalFilePath = bf.SourceFilePath;
                                break;
                            }

                            // This is the case of a Parent Disk, such as a standard vmdk in VMWare
                            if (bf.SourceFilePath?.Equals(disk.Key, StringComparison.OrdinalIgnoreCase) == true)
                            {
                                PhysicalFilePath = bf.SourceFilePath;
                                break;
                            }
                        }

                        if (string.IsNullOrEmpty(PhysicalFilePath))
                        {
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_003");
                        }

                        // Report an error for this disk if it is already mounted
                        if (FLRProvider.DiskAlreadyMounted(RestoreParameters.CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, disk.Value.PlatformFilename))
                        {
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_004");
                        }

                        //
                        // Open Virtual Disk
                        //
                        var FLRIdent = FLRProvider.OpenVirtualDiskV7(
                                        RestoreParameters.RestoreFromLocation,
                                        RestoreParameters.CustomerId,
                                        Job.ClusterId,
                                        Job.VirtualMachineSystemId,
                                        RestoreParameters.VersionTime,
                                        PhysicalFilePath,
                                        this.EncKey,
                                        Job.HostType == HostType.Esxi,
                                        true,
                                        null,
                                        null);

                        if (string.IsNullOrEmpty(FLRIdent))
                        {
                            //Failed to open virtual disk
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_005");
                        }

                        //
                        // Mount driver
                        //
                        var mountedDriveStatus = GetStatusForDisk(disk.Value, FLRIdent);

                        // Always uses the first free port. A port is only used up when the mount
                        // succeeds, so a failed mount leaves it free for the next disk.
                        if (FLRProvider.MountVirtualDisk(FLRIdent, liAvailablePorts[0], mountedDriveStatus) == Contracts.Data.FileLevelRestore.FileLevelRestoreMountResult.Success)
                        {
                            // The id is cleared only after a successful mount.
                            disk.Value.MountedDiskId = null;

                            // Consider this port used
                            liAvailablePorts.RemoveAt(0);
                        }
                    }
                    catch (DiskMountRestoreException mountException)
                    {
                        // Mount problems for one disk are recorded and the loop goes on to the
                        // next disk. Any other exception stops the whole operation.
                        FLRProvider.AddErrorReport(GetStatusForDisk(disk.Value, mountException));

                        // There was a problem mounting this disk. Don't consider this port as used but do continue to the
                        // next drive.
                    }
                    catch (Exception inException)
                    {
                        // This is a serious error because an exception here will imply that
                        // there is something really wrong in the system.
                        throw new Exception("ALTERR_DISMOUNTRESTORE_012", inException);
                    }
                }
            }
            catch (Exception ex) // catch outer
            {
                throw new Exception("ALTERR_DISKMOUNTRESTORE_013", ex);
            }
        }

        /// <summary>
        /// Creates a <see cref="BaseOperationResult"/> based on the given <paramref name="result"/>.
        /// </summary>
        /// <param name="result">The result base for the <see cref="BaseOperationResult"/>.</param>
        /// <param name="warningIcon">if set to <c>true</c> [warning icon].</param>
        /// <returns>A <see cref="BaseOperationResult"/> representing the given <paramref name="result"/>.</returns>
        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // If we fail, make sure the sever knows which drives we actually mounted, do not leave drives in a Mounting state
            if (result == BaseResult.Failure)
            {
                foreach (var disk in DiskRestoreParams.DiskList)
                {
                    // On failure, every disk that still has a MountedDiskId gets an error report,
                    // so the server does not leave it in the Mounting state.
                    if (!string.IsNullOrEmpty(disk.Value.MountedDiskId))
                        FLRProvider.AddErrorReport(GetStatusForDisk(disk.Value, null, "ALTERR_DISKMOUNTRESTORE_009"));
                }
            }

            return base.BuildOperationResult(result, warningIcon);
        }
        #endregion

        /// <summary>
        /// Private type, used to tell a failure for one disk apart from errors that should stop the
        /// whole operation.
        /// </summary>
        private class DiskMountRestoreException : Exception
        {
            public DiskMountRestoreException(string message) : base(message)
            {
            }

            public DiskMountRestoreException(string message, Exception inner) : base(message, inner)
            {
            }
        }

        #region Properties
        private List<BackupFile> BackupLocationDisks { get; set; }

        private DiskRestoreParameters DiskRestoreParams { get; set; }
        #endregion
    }
}
