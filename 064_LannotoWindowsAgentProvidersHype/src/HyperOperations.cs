/*
 * Sets up virtual machines for a restore: it creates the VM, adds a network adapter, reads a
 * remote host's logical drives and OS type, attaches restored disks and creates new VHDX files.
 * Most methods pass their arguments straight to WmiOperations along with the target Host.
 * ManageVirtualDisks works out a controller number and lun for each disk, in list order.
 * OpenVirtualDisk creates a new VHDX file on disk and then reopens it as a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.VirtualDisks;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Resources.Strings;

namespace Lannoto.WindowsAgent.Providers.Hyper
{
    public class HyperOperations : IHyperOperations
    {
        private readonly ITraceSource logger;

        private readonly TimeSpan vhdMountUnMountLockTimeout = TimeSpan.FromMinutes(10); // Since operation can take long

        private readonly TimeSpan mountVhdDelay = TimeSpan.FromSeconds(2);
        private readonly TimeSpan unMountVhdDelay = TimeSpan.FromSeconds(2);

        public HyperOperations(ITraceSource logger)
        {
            // A null logger is replaced by a new TraceSource, so later logging calls never hit a
            // null reference.
            this.logger = logger ?? new TraceSource("", true);
        }

        public string CreateVirtualMachine(
            string vmName,
            string vmPath,
            int memorySize,
            bool gen2Vm,
            Host hostDetails)
        {
            return WmiOperations.CreateVirtualMachine(vmName, vmPath, memorySize, gen2Vm, hostDetails);
        }

        public List<LogicalDrive> GetRemoteHostLogicalDrives(Host hostDetails)
        {
            return WmiOperations.GetRemoteHostLogicalDrives(hostDetails);
        }

        public HostOperatingSystemTypes GetRemoteHostOperatingSystemType(Host hostDetails)
        {
            return WmiOperations.GetRemoteHostOperatingSystemType(hostDetails);
        }

        public void CreateNetworkAdapter(string vmId, Host host)
        {
            WmiOperations.AddNetworkAdapter(vmId, host);
        }

        /// <summary>
        /// The list order matters, because each disk's position (drivecount) decides where it is
        /// attached.
        /// </summary>
        public void ManageVirtualDisks(string vmId, bool gen2Vm, Host host,
            List<DiskSpecificRestoreDetails> diskSpecificRestoreDetailsList)
        {
            var controllerNumber = 0;
            var lun = 0;
            var totalControllerCount = 4;
            var drivecount = 0;
            var addedBuses = new List<int>();
            foreach (var diskSpecificRestoreDetails in diskSpecificRestoreDetailsList)
            {
                // The first four disks of a non-gen2 VM skip this branch. Every disk of a gen2 VM,
                // and every disk after the fourth, is attached through a SCSI controller for its
                // ScsiBus.
                if (gen2Vm || drivecount >= totalControllerCount)
                {
                    // addedBuses makes sure each distinct ScsiBus gets only one AddScsiController
                    // call, even when several disks share that bus.
                    if (!addedBuses.Contains(diskSpecificRestoreDetails.ScsiBus))
                    {
                        WmiOperations.AddScsiController(vmId, host, diskSpecificRestoreDetails.ScsiBus);
                        addedBuses.Add(diskSpecificRestoreDetails.ScsiBus);
                    }

                    controllerNumber = drivecount;
                    lun = diskSpecificRestoreDetails.ScsiBus;
                    if (!gen2Vm)
                    {
                        // For gen1 VMs, the four disks placed earlier are subtracted, so the sixth
                        // disk (drivecount 5) gets controller 1 and lun equal to its ScsiBus.
                        controllerNumber -= totalControllerCount;
                    }
                }
                else
                {
                    // The first four gen1 disks map to (controller, lun) as (0,0), (1,0), (0,1),
                    // (1,1) for drivecount 0 to 3.
                    controllerNumber = drivecount % 2;
                    lun = drivecount < 2 ? 0 : 1;
                }

                var vhdPath = diskSpecificRestoreDetails.LocalVhdPath;
                // This repeats the branch condition above and tells AddVhdToVm which kind of
                // attachment the disk gets.
                var addMountType = gen2Vm || drivecount >= totalControllerCount;
                WmiOperations.AddVhdToVm(vmId, addMountType, vhdPath, host, controllerNumber, lun,
                    diskSpecificRestoreDetails.ScsiLun);
                drivecount++;
            }
        }

        public Stream OpenVirtualDisk(string filePath, long streamLength, int blockSize, int sectorSize,
            bool fixedDisk = false)
        {
            try
            {
                // The method refuses to overwrite an existing file. This error is caught below and
                // rewrapped as CannotCreateVirtualDisk.
                if (FileOp.Exists(filePath))
                {
                    throw new LannotoError("VirtualDiskAlreadyExists", typeof(WindowsAgentStrings));
                }

                Directory.CreateDirectory(Paths.GetDirectoryName(filePath));
                logger.Info("Creating VirtualDiskStream", this);
                // The disk is created as a VHDX with a random identifier and a 32 MiB block size.
                // It is dynamic unless fixedDisk is set.
                var stream = VhdStream.CreateDisk(filePath, null, VhdStream.DiskType.Vhdx,
                    fixedDisk ? VhdStream.DiskSubType.Fixed : VhdStream.DiskSubType.Dynamic, Guid.NewGuid(),
                    streamLength, 32 * 1024 * 1024, sectorSize, default(CancellationToken), null);
                // The stream used to create the disk is closed first, and the file is then opened
                // again as a new VhdStream, which is what the caller receives.
                stream.Dispose();
                return new VhdStream(true, filePath, false);
            }
            catch (Exception exception)
            {
                logger.Info("Error while getting VirtualDiskStream", exception, this);
                // Every failure, including an already-existing file, is reported as
                // CannotCreateVirtualDisk, with the original exception and its message attached.
                throw new LannotoError("CannotCreateVirtualDisk", typeof(WindowsAgentStrings), exception,
                    exception.Message);
            }
            finally
            {
                logger.Info("VirtualDiskStream Opened", this);
            }
        }
    }
}
