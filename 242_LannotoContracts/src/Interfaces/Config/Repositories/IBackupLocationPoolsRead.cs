/*
 * Read-only queries for backup location pools by id, id list, primary flag, virtual machine and
 * host, plus default and CMC-managed lookups. The primary and replication lookups by virtual
 * machine return one pool, while the offsite lookup returns a sequence.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IBackupLocationPoolsRead
	{
		BackupLocationPool Get(string backupLocationPoolId);

		IEnumerable<BackupLocationPool> Get(IEnumerable<string> backupLocationPoolIds);

		IEnumerable<BackupLocationPool> Get(bool? isPrimary = null);

		BackupLocationPool GetDefault(bool isPrimary);

		BackupLocationPool GetPrimaryByVirtualMachineDbId(string virtualMachineDbId);

		IEnumerable<BackupLocationPool> GetOffsiteByVirtualMachineDbId(string virtualMachineDbId);

		BackupLocationPool GetByVirtualMachineDbIdReplication(string virtualMachineDbId);

		BackupLocationPool GetByHostId(string hostId, bool primary, bool includeRemovedHosts = false);

		IEnumerable<BackupLocationPool> GetMangedByCMC();

		bool CdpEnabledOnBackupLoactionInPast(string backupLocationPoolId);
	}
}
