/*
 * Declares lookups of the next and last scheduled run for a job type. Each returns a nullable
 * DateTime, and the per-VM variant also reports the chosen schedule through an out string.
 */
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Scheduler
{
    public interface IScheduleSearcher
    {
        DateTime? NextVirtualMachineScheduledJob(JobType jobType, IList<BackupSchedule> vmSubscribedSchedules, out string selectedSchedule);
        DateTime? NextScheduledJob(JobType jobType, string virtualMachine, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions);
        DateTime? LastScheduledJob(JobType jobType, string virtualMachine, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions);
    }
}
