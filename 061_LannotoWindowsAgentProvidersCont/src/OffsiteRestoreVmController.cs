/*
 * Drives an offsite restore that ends by building a Hyper-V virtual machine from the restored
 * disks. PreOperations runs the base preparation first, logs the VM parameters, then asks the
 * target host for its operating system type and rejects hosts that cannot run the machine.
 * PostOperations creates the VM, patches a Generation 1 system disk, adds a network adapter and
 * attaches the disks, and only then hands back to the base class. The helpers, disk details and
 * parameters it uses are inherited from OffsiteRestoreController.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;

#nullable enable
namespace Lannoto.WindowsAgent.Providers.Controller
{
    public class OffsiteRestoreVmController : OffsiteRestoreController
    {
        /// <summary>
        /// Kept separately from the copy passed to the base constructor so this class can query the
        /// target host directly.
        /// </summary>
        private readonly IHyperOperations hyperOperations;

        public OffsiteRestoreVmController(Guid jobId, OffsiteRestoreParameters offsiteRestoreParams, IStore storeProvider, IHyperOperations hyperOperations, ITimeStamps timeStampsProvider, IFolderPaths folderPaths, ITraceSource? logger, CancellationToken cancellationToken)
          : base(jobId, offsiteRestoreParams, storeProvider, hyperOperations, timeStampsProvider, folderPaths, logger, cancellationToken)
        {
            this.hyperOperations = hyperOperations;
        }

        protected override void PreOperations()
        {
            // The base preparation runs first because the compatibility check below reads
            // restorableServerDetailsAos.MachineRequiresUefi.
            base.PreOperations();

            Logger.Info("Preparing virtual machine offsite restore...", this, nameof(PreOperations));

            // log start of VM restore parameters
            ErrorHelper.StartRegion(Logger, "VM OFFSITE RESTORE PARAMETERS", this);
            Logger.Info("Hyper-V host address: " + offsiteRestoreParams.RestoreToHost.HostAddress, this, nameof(PreOperations));
            Logger.Info("Virtual machine name: " + offsiteRestoreParams.RestoreVmName, this, nameof(PreOperations));
            Logger.Info(string.Format("Virtual machine memory: {0} MB", offsiteRestoreParams.RestoreVmMemory), this, nameof(PreOperations));
            ErrorHelper.EndRegion(Logger, "OFFSITE RESTORE PARAMETERS", this);

            // Check that our target host version is OK
            var targetHostOS = this.hyperOperations.GetRemoteHostOperatingSystemType(this.offsiteRestoreParams.RestoreToHost);
            Logger.Info(string.Format("Target OS type = {0}", targetHostOS), this, nameof(PreOperations));

            // Throws a LannotoError, which aborts the restore before any data is written, if the
            // host OS is unsupported or is Server 2008 R2 with a UEFI machine.
            this.restoreHelpers.CheckVersionCompatibility(targetHostOS, this.restorableServerDetailsAos.MachineRequiresUefi);

            Logger.Info("Virtual machine offsite restore prepared.", this, nameof(PreOperations));
        }

        protected override void PostOperations()
        {
            Logger.Info("Ending virtual machine offsite restore...", this, nameof(PostOperations));
            try
            {
                // A machine that needs UEFI becomes a Generation 2 VM; otherwise it becomes
                // Generation 1.
                var isGen2VM = restorableServerDetailsAos.MachineRequiresUefi;

                // Create VM
                var vmGuid = this.restoreHelpers.CreateVm(this.offsiteRestoreParams, isGen2VM);

                // We must doctor the hard drive for booting on Server 2008 R2 if it will be a Generation 1 VM.
                if (!isGen2VM && systemDiskDetails != null)
                {
                    // Skipped when no system disk details are known, so a Generation 1 VM without
                    // a system disk gets no registry patch.
                    this.restoreHelpers.DoWindowsServer2008R2BootFix(offsiteRestoreParams, systemDiskDetails!);
                }

                // Create Network
                this.restoreHelpers.CreateNetworkAdapter(vmGuid, this.offsiteRestoreParams.RestoreToHost);

                // Attach Disks
                this.restoreHelpers.AttachDisks(vmGuid, isGen2VM, this.offsiteRestoreParams.RestoreToHost, this.diskSpecificRestoreDetailsList);
            }
            catch (Exception ex)
            {
                // Any failure in creating the VM, its adapter or its disks surfaces as an
                // AttachException, and base.PostOperations is then not reached.
                throw new AttachException(ex);
            }

            Logger.Info("Virtual machine offsite restore ended.", this, nameof(PostOperations));

            base.PostOperations();
        }
    }
}
