using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.Services;

using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;

namespace Lannoto.Services.Agent.Interface
{
	/// <summary>
	/// WCF contract for finding restorable virtual machines and managing mounted drives.
	/// </summary>
	[ServiceContract]
	public interface IAgentRestoreOperations
	{
		#region Restore Point Ops

		/// <summary>
		/// isPrimary marks whether the location is primary; only the listed configured virtual
		/// machines are included.
		/// </summary>
		[OperationContract]
		ServiceReturn GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(
            string sessionToken,
            BackupLocation backupLocation,
            bool isPrimary,
            List<ClusterVmIdentifier> configuredVmsToInclude,
            out List<VirtualMachineRestoreDetails> vmRestoreDetails);

        /// <summary>
        /// Same as the configured-location lookup, but with no list of virtual machines to include.
        /// </summary>
        [OperationContract]
        ServiceReturn GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(
            string sessionToken,
            BackupLocation backupLocation,
            bool isPrimary,
            out List<VirtualMachineRestoreDetails> vmRestoreDetails);

		/// <summary>
		/// Each backup location maps to its isPrimary flag, and results come back keyed by the same
		/// locations.
		/// </summary>
		[OperationContract]
		ServiceReturn GetUnconfiguredVirtualMachinesForRestore(
			string sessionToken,
			Dictionary<BackupLocation, bool> backupLocations,
			out Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>> vmRestoreDetails);

		/// <summary>
		/// Restricts discovery to the given backup paths inside one location.
		/// </summary>
		[OperationContract]
		ServiceReturn GetRestorableVirtualMachinesFromPaths(
			string sessionToken,
			BackupLocation backupLocation,
			List<string> virtualMachineBackupPaths,
			out List<VirtualMachineRestoreDetails> vmRestoreDetails);

		[OperationContract]
		ServiceReturn<List<MountedDriveStatus>> GetMountedDriveStatus(string sessionToken);

		/// <summary>
		/// Takes the statuses GetMountedDriveStatus returned to pick which drives to unmount.
		/// </summary>
		[OperationContract]
		ServiceReturn UnmountDrives(string sessionToken, List<MountedDriveStatus> mountedDriveStatuses);

		#endregion

	}
}
