/*
 * Write contract for backup location pools on top of the read contract. It covers single and bulk
 * create, update and delete, default and CMC-managed toggles, unassigning locations, and changing
 * a pool id.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IBackupLocationPools : IBackupLocationPoolsRead
	{
		HashSet<string> GetPoolIds();

		string Create(BackupLocationPool backupLocationPool);

		IEnumerable<string> Create(IEnumerable<BackupLocationPool> backupLocationPools);

		void Update(BackupLocationPool backupLocationPool);

		void Update(IEnumerable<BackupLocationPool> backupLocationPools);

		void Delete(string backupLocationPoolId);

		void Delete(IEnumerable<string> backupLocationPoolIds);

		/// <summary>
		/// fromAutoConfiguration defaults to false, so ordinary callers pass only the pool id and
		/// the two flags.
		/// </summary>
		void ToggleDefault(string backupLocationPoolId, bool isPrimary, bool isDefault, bool fromAutoConfiguration = false);

		void UnassignAllBackupLocations(string backupLocationPoolId);

		void UnassignAllBackupLocations(IEnumerable<string> backupLocationPoolIds);

		bool ToggleIsCMCManaged(string backupLocationPoolId, bool isCMCManaged = false, string offsiteServerId = null);

		bool ChangePoolIdAndSetDefaultFalse(string currentPoolId, string newPoolId, string offsiteServerId);
	}
}
