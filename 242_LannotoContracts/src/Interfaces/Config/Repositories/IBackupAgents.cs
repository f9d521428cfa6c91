/*
 * Repository contract for backup agents: lookups by id, host, address and host OS type; single and
 * bulk create, update and delete; and field setters for token, host and connection status.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IBackupAgents
	{
		List<BackupAgent> Get();

		BackupAgent GetByHost(string hostId);

		/// <summary>
		/// Returns a list, unlike GetByHost, so one address can yield several agents.
		/// </summary>
		List<BackupAgent> GetByAddress(string address);

		BackupAgent Get(string id);

		List<BackupAgent> GetByHostOperatingSystemType(HostOperatingSystemType hostOperatingSystemType);

		IEnumerable<BackupAgent> Create(IEnumerable<BackupAgent> backupAgents);

		BackupAgent Create(BackupAgent backupAgent);

		void Update(BackupAgent backupAgent);

		void Update(List<BackupAgent> backupAgents);

		void Delete(string id);

		void Delete(IEnumerable<string> ids);

		void SetAuthenticationToken(string backupAgentId, string token);

		void SetRunsOnHostId(string backupAgentId, string hostId);

		void SetConnectionStatus(string backupAgentId, BackupAgentConnectionStatus backupAgentConnectionStatus);
	}
}
