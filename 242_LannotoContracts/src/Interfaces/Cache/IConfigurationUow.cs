using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using System;

namespace Lannoto.Contracts.Interfaces.Cache
{
	/// <summary>
	/// IConfigUow = Repository pattern representation of actual configuration database
	/// A Unit Of Work (UoW) wrapper for read-only access to config database via Repositories.
	/// </summary>
	public interface IConfigurationUow: IDisposable
	{
		/// <summary>
		/// Read-only counterpart of IConfigUow: every repository here is a Read interface, so
		/// nothing taken from this unit of work can write to the configuration database.
		/// </summary>
		IHostsRead Hosts { get; }
		/// <summary>
		/// The cache loader sits beside the read repositories so the in-memory database can be
		/// replaced or merged without opening a second unit of work.
		/// </summary>
		IDatabaseLoader<IConfigCacheDatabase> Loader { get; }
		IClustersRead Clusters { get; }
		IVirtualMachinesRead VirtualMachines { get; }
		IBackupLocationPoolsRead BackupLocationPools { get; }
		IBackupLocationsRead BackupLocations { get; }
		IMasterEncryptionKeysRead MasterEncryptionKeys { get; }
		IBackupSchedulesRead BackupSchedules { get; }
		ISandboxRestoreSettingsRead SandboxRestoreSettings { get; }
		ILicensesRead Licenses { get; }
		IGlobalsRead Globals { get; }
		IResetFlagsReads ResetFlags { get; }
		IStoreServiceConfigRead StoreConfig { get; }
		/// <summary>
		/// Exposes guest credentials only; the broader credential store is reachable only through
		/// the writable unit of work.
		/// </summary>
		IVmwareGuestCredentialRead VmwareGuestCredential { get; }
	}
}
