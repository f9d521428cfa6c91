/*
 * Scheduler contract: reload details from config, start, stop, list jobs missed since a given
 * time, and signal triggered schedules through an event.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Scheduling
{
	public interface IJobScheduler
	{
		void ReloadDetailsFromConfig();

		void Start();

		void Stop();

		IEnumerable<Job> GetMissedScheduledJobs(DateTime missedSince);

		event EventHandler<ScheduleTriggeredEventArgs> ScheduleTriggeredHandler;
	}
}
