/*
 * Read-only queries for backup locations: by id, all, by pool id, by shared path, and a per-pool
 * host-connection check.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IBackupLocationsRead
	{
		BackupLocation Get(string backupLocationId);

		IEnumerable<BackupLocation> Get();

		IEnumerable<BackupLocation> GetByPoolId(string poolId);

		bool IsConnectedToHost(string poolId);

		IEnumerable<LocalBackupLocation> GetBySharedPath(string sharedPath);
	}
}
