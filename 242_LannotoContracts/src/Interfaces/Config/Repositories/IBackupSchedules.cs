/*
 * Write contract for backup schedules on top of the read contract, with create, update and delete
 * for one schedule or a sequence.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IBackupSchedules:
		IBackupSchedulesRead
	{
		string Create(BackupSchedule schedule);
		IEnumerable<string> Create(IEnumerable<BackupSchedule> schedules);
		void Update(BackupSchedule schedule);
		void Update(IEnumerable<BackupSchedule> schedules);
		void Delete(string scheduleId);
		void Delete(IEnumerable<string> scheduleIds);
	}
}
