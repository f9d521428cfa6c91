using System;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Vmware.BackupRestore
{
    public partial class VmwareBackupProvider
    {
        /// <summary>
        /// Logs in to the host (its vCenter when reached through the management server, through SSO
        /// when the host names an SSO address) and finds the machine by its uuid. The backup
        /// snapshot is named after this agent's machine, so each agent finds and removes its own
        /// and sees those of other agents. This class owns the session until ReleaseBackup disposes
        /// it.
        /// </summary>
        public VmwareBackupProvider(ILogProvider logProvider, HostBase host, VirtualMachineBase virtualMachine, IVmwareControllerOptions vmwareControllerOptions = null)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.vmwareControllerOptions = vmwareControllerOptions;

            if (host == null) throw new ArgumentNullException(nameof(host));
            if (virtualMachine == null) throw new ArgumentNullException(nameof(virtualMachine));

            if (string.IsNullOrEmpty(virtualMachine.VirtualMachineSystemId)) throw new ArgumentNullException("VirtualMachineSystemId");

            virtualMachineId = virtualMachine.VirtualMachineSystemId;
            lannotoBackupSnapshotName = VellarelSnapshotPrefix + Environment.MachineName;
            lannotoBackupSnapshotDescription = "Vellarel Temporary Backup Snapshot. This is required for Vellarel to perform the backup operation. Do not delete manually as this snapshot will be automatically deleted when Vellarel backup has been completed.";

            session = HostSessionHelper.CreateSession(host, this.logProvider);

            VirtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, virtualMachineId, this.logProvider);
            if (VirtualMachineMor == null)
            {
                session.Dispose();
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_011|^|" + virtualMachineId);
            }
        }
    }
}
