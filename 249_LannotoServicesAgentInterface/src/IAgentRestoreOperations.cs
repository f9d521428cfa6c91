/*
 * Declares WCF operations that find virtual machines restorable from backup locations, manage
 * mounted drives and check a Proxmox destination path. Lookups return VirtualMachineRestoreDetails
 * through out parameters, either as one list for a single location or as a dictionary keyed by
 * BackupLocation for several. Only the mounted-drive calls take a session token.
 */
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.Services;

using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;

namespace Lannoto.Services.Agent.Interface
{
	[ServiceContract]
	public interface IAgentRestoreOperations
	{
		#region Restore Point Ops

		/// <summary>
		/// Only the listed configured virtual machines are included.
		/// </summary>
		[OperationContract]
		ServiceReturn GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(BackupLocation backupLocation, List<ClusterVmIdentifier> configuredVmsToInclude, out List<VirtualMachineRestoreDetails> vmRestoreDetails);

        /// <summary>
        /// Unconfigured counterpart of the call above, taking no list of virtual machines to
        /// include.
        /// </summary>
        [OperationContract]
        ServiceReturn GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(BackupLocation backupLocation, out List<VirtualMachineRestoreDetails> vmRestoreDetails);

		/// <summary>
		/// Each input location carries a bool flag, and the results come back keyed by the same
		/// BackupLocation type.
		/// </summary>
		[OperationContract]
		ServiceReturn GetUnconfiguredVirtualMachinesForRestore(Dictionary<BackupLocation, bool> backupLocations, out Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>> vmRestoreDetails);

		/// <summary>
		/// Discovers the restorable virtual machines inside one location.
		/// </summary>
		[OperationContract]
		ServiceReturn GetRestorableVirtualMachinesFromPaths(BackupLocation backupLocation, out List<VirtualMachineRestoreDetails> vmRestoreDetails);

		[OperationContract]
		ServiceReturn<List<MountedDriveStatus>> GetMountedDriveStatus(string sessionToken);

		/// <summary>
		/// Takes the same MountedDriveStatus objects that GetMountedDriveStatus returns.
		/// </summary>
		[OperationContract]
		ServiceReturn UnmountDrives(string sessionToken, List<MountedDriveStatus> mountedDriveStatuses);

		/// <summary>
		/// Same result shape as GetUnconfiguredVirtualMachinesForRestore, but the input is a plain
		/// sequence of locations with no bool flags.
		/// </summary>
		[OperationContract]
		ServiceReturn GetUnconfiguredVirtualMachinesForFreeSpace(IEnumerable<BackupLocation> backupLocations, out Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>> vmRestoreDetails);

		/// <summary>
		/// Takes a HostBrief from the Dto namespace and reports the check through the pathExists
		/// out value.
		/// </summary>
		[OperationContract]
		ServiceReturn ValidateProxmoxDestinationPath(Lannoto.Contracts.Dto.HostBrief hostBrief, out bool pathExists);

		#endregion

	}
}
