/*
 * Extends the disk restore so that the restored disks end up attached to a newly created virtual
 * machine on the target host. Before the restore, it checks that the target host's OS type is
 * compatible with whether the backed-up machine needs UEFI. After the restore, it creates the VM,
 * applies a boot fix when needed, adds a network adapter and attaches the disks. It then runs the
 * base post-restore steps. Both phases cast the backup entry to PhysicalMachineFileEntry and read
 * its UEFI flag.
 */
using System;
using Lannoto.WindowsAgent.Providers.Common;
using System.Management.Automation;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.Common.Backup;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using System.Management.Automation.Runspaces;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    public class RestoreVmController : RestoreDiskController
    {
        private readonly RestoreHelpers restoreHelpers = null;

        public RestoreVmController(Guid jobId, RestoreParameters restoreParameters, IDataTransfer dataTransferProvider, IStore storeProvider, IHyperOperations hyperOperations, IDiskContents diskContentsProvider, ITimeStamps timeStampsProvider, IFolderPaths folderPaths, ITraceSource logger) : base(jobId, restoreParameters, dataTransferProvider, storeProvider, hyperOperations, diskContentsProvider, timeStampsProvider, folderPaths, logger)
        {
            // Shares the base class's logger, so helper output goes to the same trace source.
            this.restoreHelpers = new RestoreHelpers(hyperOperations, timeStampsProvider, folderPaths, this.Logger);
        }

        protected override void PreOperations()
        {
            // Base pre-operations run first, so the backup entry is in place before it is cast.
            base.PreOperations();

            HostOperatingSystemTypes targetOsType = this.hyperOperations.GetRemoteHostOperatingSystemType(this.restoreParameters.RestoreToHost);

            this.Logger.Info($"Target OS type = {targetOsType}", this, nameof(this.PreOperations));

            this.restoreHelpers.CheckVersionCompatibility(targetOsType, ((PhysicalMachineFileEntry)this.backupResultToRestore).MachineRequiresUefi);
        }

        protected override void PostOperations()
        {
            this.Logger.Info("Post restore operations...", this, nameof(this.PostOperations));

            try
            {
                bool machineRequiresUefi = ((PhysicalMachineFileEntry)this.backupResultToRestore).MachineRequiresUefi;

                string newVmName = this.restoreHelpers.CreateVm(this.restoreParameters, machineRequiresUefi);

                // The boot fix applies only to non-UEFI images where a system disk was restored. A
                // UEFI image, or a restore with no system disk details, skips it.
                bool isLegacyImageWithSystemDisk = (!machineRequiresUefi) && (this.systemDiskDetails != null);

                if (isLegacyImageWithSystemDisk)
                {
                    this.restoreHelpers.DoWindowsServer2008R2BootFix(this.restoreParameters, this.systemDiskDetails);
                }

                this.restoreHelpers.CreateNetworkAdapter(newVmName, this.restoreParameters.RestoreToHost);

                this.restoreHelpers.AttachDisks(newVmName, machineRequiresUefi, this.restoreParameters.RestoreToHost, this.diskSpecificRestoreDetailsList);
            }
            catch (Exception e)
            {
                // Any failure in these steps, including a failed cast, is rethrown as
                // AttachException. The base post-operations are then skipped.
                throw new AttachException(e);
            }

            base.PostOperations();
        }
    }
}
