/*
 * Write-side unit of work over the config database. One disposable object exposes a repository for
 * each kind of config entity, plus a SaveChanges call. Several of these repositories extend
 * read-only counterparts, such as IHosts over IHostsRead and IBackupLocations over
 * IBackupLocationsRead. The same unit of work therefore serves reads as well as writes.
 */
using Lannoto.Contracts.Interfaces.Config.Repositories;
using System;

namespace Lannoto.Contracts.Interfaces.Config
{
	/// <summary>
	/// UoW = Repository pattern representation of actual configuration database
	/// A Unit Of Work (UoW) wrapper for write access to config database via Repositories.
	/// </summary>
	public interface IConfigUow: IDisposable
	{
		/// <summary>
		/// Persists changes made through the repository properties below, on the unit of work as a
		/// whole.
		/// </summary>
		void SaveChanges();
		IHosts Hosts { get; }
		IClusters Clusters { get; }
		IVirtualMachines VirtualMachines { get; }
		IBackupLocationPools BackupLocationPools { get; }
		IBackupLocations BackupLocations { get; }
		IMasterEncryptionKeys MasterEncryptionKeys { get; }
		ILannotoUsers LannotoUsers { get; }
		IBackupSchedules BackupSchedules { get; }
		ISandboxRestoreSettings SandboxRestoreSettings { get; }
		ISuccessfulSandboxRestores SuccessfulSandboxRestores { get; }
		INotificationSettings NotificationSettings { get; }
		IProtectedDatas ProtectedDatas { get; }
		IProtectedDataExports ProtectedDataExports { get; }
		IResetFlags ResetFlags { get; }
		ICredentials Credentials { get; }
		IGlobals Globals { get; }
		ILicenses Licenses { get; }
		IVmwareGuestCredential VmwareGuestCredentials { get; }
		IOffsiteCopySettings OffsiteCopySettings { get; }
		IVirtualMachineOffsiteLocationPools VirtualMachineOffsiteLocationPools { get; }
		IBackupAgents BackupAgents { get; }
		IRetentionPolicies RetentionPolicies { get; }
		IMaintenanceRoutine MaintenanceRoutine { get; }
	}
}
