/*
 * Mounts backed-up virtual disks over iSCSI so they can be browsed at file level rather than
 * restored. The constructor lazily creates one file-level-restore provider shared by every
 * instance, reads the disk parameters and makes sure the MSiSCSI service runs. The main step finds
 * usable iSCSI ports in 36200–36220 and fetches the backup's drive list once. For each requested
 * disk it then resolves the backup path, opens the disk and mounts it on the first remaining port,
 * which a successful mount consumes. Expected per-disk failures become error reports while other
 * errors stop the operation, and the final result reports disks still marked with a MountedDiskId.
 */
#region Using Directives

using System;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Providers.FileLevelRestore;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using System.Linq;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using Lannoto.Store.Services.Contracts;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.TracingLogProvider;
using System.Threading;

#endregion

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public class DiskMountRestoreController : CdpBaseRestoreController
    {
        #region INTERNAL TYPES
        /// <summary>
        /// Marks expected per-disk failures: the mount loop catches these and files an error report
        /// for the disk instead of aborting the remaining disks.
        /// </summary>
        private class DiskMountRestoreException : Exception
        {
            public DiskMountRestoreException(string message) : base(message)
            {
            }

            // Wraps the innerException with an userfriendly message.
            public DiskMountRestoreException(string message, Exception inner) : base(message, inner)
            {
            }
        }
        #endregion
        #region MEMBERS

        /// <summary>
        /// Static, so one provider is shared by all controllers in the process; the constructor
        /// creates it only when it is still null.
        /// </summary>
        public static IFileLevelRestoreProvider FLRProvider;
        
        private List<BackupFile> BackupLocationDisks
        {
            get;
            set;
        }

        /// <summary>
        /// The inclusive range 36200–36220 gives 21 candidate ports.
        /// </summary>
        private const int IscsiMinimumPort = 36200;
        private const int IscsiMaximumPort = 36220;

        private DiskRestoreParameters DiskRestoreParams { get; set; }
        #endregion

        #region CONSTRUCTOR

        public DiskMountRestoreController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, 
            BackupAgentTraceManager backupAgentTraceManager, ILogProvider logProvider) : base(job, providerFactory, driveSharing, logProvider)
        {
            // Only the first controller's factory and item-level-restore log provider are used to
            // build the shared provider; later instances reuse it.
            LazyInitializer.EnsureInitialized(ref FLRProvider, () => new LocalFileLevelRestoreProvider(providerFactory, backupAgentTraceManager.GetLogProvider(BackupAgentTraceManager.Variety.ItemLevelRestore)));
            DiskRestoreParams = (DiskRestoreParameters)job.OperationParameters;
            SanitizeOperation();
        }

        /// <summary>
        /// If the MSiSCSI service is stopped, it is started with a 300000 ms (5 minute) timeout;
        /// any failure surfaces as alert code 014.
        /// </summary>
        private void SanitizeOperation()
        {
            try
            {
                if (!ProviderFactory.WindowsServiceProvider.IsServiceRunning("MSiSCSI"))
                {
                    ProviderFactory.WindowsServiceProvider.StartService("MSiSCSI", 300000);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("iSCSI initiator could not be started", ex, this);
                var msg = "ALTERR_DISKMOUNTRESTORE_014";
                throw new Exception(msg);
            }
        }

        #endregion

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Relies on the enum's ordering: any host type at or below Hyper_V is rejected.
            if (DiskRestoreParams.RestoreToHost.HostOperatingSystemType <= Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Hyper_V)
            {
                throw new Exception("ALTERR_DISKMOUNTRESTORE_008");
            }
        }

        /// <summary>
        /// The exception's message becomes the failure text, and no disk identifier is set because
        /// the disk was never opened.
        /// </summary>
        private MountedDriveStatus GetStatusForDisk(VirtualDiskRestoreDestination disk, Exception exception)
        {
            return GetStatusForDisk(disk, null, exception.Message);
        }

        /// <summary>
        /// The status defaults to Mounted and switches to Failed with the message only when a
        /// non-empty failure text is given.
        /// </summary>
        private MountedDriveStatus GetStatusForDisk(VirtualDiskRestoreDestination disk, string flrIdent = null, string failMessage = null)
        {
            var report = new MountedDriveStatus
            {
                VirtualMachineId = Job.VirtualMachineDbId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId,
                VirtualMachineClusterId = Job.ClusterId,
                VirtualMachineHostId = Job.HostId,
                VirtualMachineCustomerId = Job.CustomerId,
                VirtualDiskIdentifier = flrIdent,
                Status = MountStatus.Mounted,
                VirtualMachineName = Job.VmName,
                HostLabel = Job.HostLabel,
                PlatformFilename = disk.PlatformFilename,
                MountedDiskId = disk.MountedDiskId
            };

            if (!string.IsNullOrEmpty(failMessage))
            {
                report.Status = MountStatus.Failed;
                report.ErrorMessage = failMessage;
            }
            return report;
        }

        protected override void MainRestoreOperations()
        {
            Tracer.Info("Starting", this);
            // Get Hyper-V Iscsi ports
            var ports = Enumerable.Range(IscsiMinimumPort, (IscsiMaximumPort - IscsiMinimumPort) + 1).ToArray();
            List<int> availableIscsiPorts;
            try
            {
                var hypervIscsiCheck = ProviderFactory.HyperVBootFromBackupIscsiCheck();

                try
                {
                    // The ports returned here are the pool that mounts take from below, in list
                    // order.
                    availableIscsiPorts = hypervIscsiCheck.ISCSIPortalExists(null, ports).ToList();
                }
                catch (Exception ex)
                {
                    Tracer.Error("Couldn't retrieve iSCSI Port range.", ex, this);
                    throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_001", ex);
                }

                // The outer catch wraps this 002 error as well, so callers see alert 010 with the
                // specific code as its inner exception.
                if (availableIscsiPorts.Count() == 0)
                {
                    Tracer.Error("No ports available.", this);
                    throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_002");
                }
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_DISKMOUNTRESTORE_010", e);
            }

            var serviceAuthDetails = new ServiceAuthDetails(JobId, Job.StoreAuthToken);

            try
            {
                // The drive list is fetched once and searched for every requested disk.
                BackupLocationDisks = FLRProvider.GetBackupLocationDriveList(RestoreParameters.RestoreFromLocation, RestoreParameters.RestoreAdditionalInformation.RealmId, Job.CustomerId, Job.ClusterId,
                                                                                     Job.VirtualMachineSystemId, RestoreParameters.VersionTime, SblEncKey, Job.HostType, serviceAuthDetails, null);

                foreach (var disk in DiskRestoreParams.DiskList)
                {
                    try
                    {
                        // Each successful mount uses up one port; once the pool is empty, every
                        // remaining disk gets its own 002 report.
                        if (availableIscsiPorts.Count() == 0)
                        {
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_002");
                        }

                        // Get drive path from drive list using the platform path as index
                        string hypervDrivePath = null;

                        // A disk key matches a backup file's ParentPath or SourceFilePath,
                        // case-insensitively. Either way, SourceFilePath is the path that gets
                        // opened.
                        foreach (var restoreFile in BackupLocationDisks)
                        {
                            // Check if info inside restore file was overrrided by the keys on Platform Specific data
                            // When restoring to hypervIsUpperOrEqualThanWS_2012 the 'diskPath' will be within the ParentPath property
                            // When restoring to any version lower than hypervIsUpperOrEqualThanWS_2012 the 'diskPath' will be within the SourceFilePath property
                            if ((restoreFile.ParentPath?.Equals(disk.Key, StringComparison.OrdinalIgnoreCase) == true) ||
                                (restoreFile.SourceFilePath?.Equals(disk.Key, StringComparison.OrdinalIgnoreCase) == true))
                            {
                                hypervDrivePath = restoreFile.SourceFilePath;
                                break;
                            }
                        }

                        if (string.IsNullOrEmpty(hypervDrivePath))
                        {
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_003");
                        }

                        // A disk that is already mounted for this VM is skipped with error report
                        // 004.
                        if (FLRProvider.DiskAlreadyMounted(Job.CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, disk.Value.PlatformFilename))
                        {
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_004");
                        }

                        var flrIdentifier = FLRProvider.OpenVirtualDisk(RestoreParameters.RestoreFromLocation, RestoreParameters.RestoreAdditionalInformation.RealmId, Job.CustomerId, Job.ClusterId,
                                                                        Job.VirtualMachineSystemId, RestoreParameters.VersionTime, hypervDrivePath, SblEncKey, Job.HostType, serviceAuthDetails, true, null);

                        if (string.IsNullOrEmpty(flrIdentifier))
                        {
                            throw new DiskMountRestoreException("ALTERR_DISKMOUNTRESTORE_005");
                        }

                        var drivestatus = GetStatusForDisk(disk.Value, flrIdentifier);
                        // Only on Success is the port removed and MountedDiskId cleared. Any other
                        // result leaves both, so the same port is tried for the next disk and the
                        // disk stays flagged for BuildOperationResult.
                        if (FLRProvider.MountVirtualDisk(flrIdentifier, availableIscsiPorts[0], drivestatus) == FileLevelRestoreMountResult.Success)
                        {
                            disk.Value.MountedDiskId = null;
                            availableIscsiPorts.RemoveAt(0);
                        }
                    }
                    catch (DiskMountRestoreException ex)
                    {
                        // The report is filed and the loop continues with the next disk.
                        FLRProvider.AddErrorReport(GetStatusForDisk(disk.Value, ex));
                    }
                    catch (Exception ex) // Unhandled exception
                    {
                        //When this happens a VmFlrReport will not be saved for the disk we are trying to mount. 
                        throw new Exception("ALTERR_DISMOUNTRESTORE_012", ex);
                    }
                }
            }
            catch (Exception ioEx)
            {
                // Anything that escapes, including the 012 wrapper, is wrapped again as alert 013.
                throw new Exception("ALTERR_DISKMOUNTRESTORE_013", ioEx);
            }
        }

        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // Only when the run ended with exception warnings is each disk whose MountedDiskId is
            // still set reported with alert 009.
            if (result == BaseResult.RanWithExceptionWarnings)
            {
                foreach (var disk in DiskRestoreParams.DiskList)
                {
                    // If we reached here and the MountedDiskId is still assigned it means we encountered an error while doing the restore. If this is not the case, then something wrong.
                    if (!string.IsNullOrEmpty(disk.Value.MountedDiskId))
                    {
                        FLRProvider.AddErrorReport(GetStatusForDisk(disk.Value, null, "ALTERR_DISKMOUNTRESTORE_009"));
                    }
                }
            }

            return base.BuildOperationResult(result, warningIcon);
        }
    }
}
