/*
 * Read-only schedule queries by id, enabled flag, job operation type and virtual machine, plus a
 * map from each schedule to its list of subscription strings.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IBackupSchedulesRead
	{
		BackupSchedule Get(string scheduleId);
		IEnumerable<BackupSchedule> Get(bool enabledOnly);
		IEnumerable<BackupSchedule> Get(bool enabledOnly, JobOperationType jobOperationType);
		IEnumerable<BackupSchedule> GetVirtualMachineSchedules(string virtualMachineDbId);
		/// <summary>
		/// One overload takes no arguments; the other takes the schedules to map.
		/// </summary>
		Dictionary<BackupSchedule, List<string>> GetBackupScheduleSubscriptions();
		Dictionary<BackupSchedule, List<string>> GetBackupScheduleSubscriptions(List<BackupSchedule> schedules);
		bool IsCmcWithNoSubscriptions(string scheduleId);
	}
}
