/*
 * Looks up the next or last scheduled time of a job type for a virtual machine, using schedules
 * that each map to a list of strings; both results are nullable.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Scheduling
{
	public interface IScheduleSearcher
	{
		DateTime? NextScheduledJob(JobType jobType, VirtualMachine virtualMachine, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions);
		DateTime? LastScheduledJob(JobType jobType, VirtualMachine virtualMachine, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions);
	}
}
