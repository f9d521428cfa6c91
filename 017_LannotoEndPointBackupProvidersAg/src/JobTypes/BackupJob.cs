/*
 * Runs one agent backup job whose constructor decides whether the run counts as manual,
 * manager-triggered or scheduled. An interval schedule may delay its first run by a random 1 to 29
 * minutes. DoWork undoes that delay on its first call, then checks the configured time window,
 * then builds a backup controller from the current config and endpoint details and keeps its
 * result. Completed writes the result to the event log, syncs operation history and moves the
 * schedule to a 30-minute retry after a failure, restoring the normal interval after a later
 * success.
 */
using System;
using System.IO;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Controllers;
using Lannoto.EndPointBackup.Providers.Agent.Config;
using Lannoto.EndPointBackup.Providers.JobTypes;
using Lannoto.EndPointBackup.Providers.Notifications;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.Common.Tracing.Contexts;

namespace Lannoto.EndPointBackup.Providers.Agent.UIFunctions.JobTypes
{
	public class BackupJob : BaseJob
	{
		private readonly BackupType backupType;
		private TimeSpan? backupSchedule;
		/// <summary>
		/// Set only when the first run was randomly delayed; the next DoWork call restores the
		/// interval instead of backing up.
		/// </summary>
		private bool resetBackupSchedule;
		/// <summary>
		/// True while the schedule is on the 30-minute failure retry, so a later success knows to
		/// restore backupSchedule.
		/// </summary>
		private bool scheduledRetriesForFailedBackups = false;
		public BackupJob(EventHandler<JobProgress> updateProgressEvent, bool manualBackup) : base(false, null, updateProgressEvent, JobOperationTypes.Backup)
		{
			backupType = manualBackup ? BackupType.Manual : BackupType.TriggeredByManager;
		}
		public BackupJob(EventHandler<JobProgress> updateProgressEvent, string timeToRun) : base(false, timeToRun, new TimeSpan(1, 0, 0, 0), updateProgressEvent, JobOperationTypes.Backup)
		{
			backupType = BackupType.Schedule;
			// Records the daily interval so Completed can restore it after failure retries.
			backupSchedule = new TimeSpan(1, 0, 0, 0);
		}
		public BackupJob(EventHandler<JobProgress> updateProgressEvent, TimeSpan backupSchedule) : base(false, backupSchedule, updateProgressEvent, JobOperationTypes.Backup)
		{
			backupType = BackupType.Schedule;
			this.backupSchedule = backupSchedule;
			// Without the override file, the first firing happens 1 to 29 minutes after start and
			// only resets the schedule.
			if (!IsRandomiseScheduleOverridePresent())
			{
				resetBackupSchedule = true;
				Schedule = RandomizeScheduleStart();
			}
		}
		private bool IsRandomiseScheduleOverridePresent()
		{
			bool isPresent = false;
			try
			{
				// Any error while checking counts as no override, so randomising stays on.
				isPresent = File.Exists(Path.Combine(Paths.GetOverridesDir(), "RandomiseScheduleOverride.txt"));
			}
			catch { }
			if (isPresent)
			{
				Tracer.Info($"Randomise schedule override found: {isPresent}", this);
			}
			return isPresent;
		}
		private TimeSpan RandomizeScheduleStart()
		{
			// The upper bound of Next is exclusive, giving 1 to 29 minutes.
			var randomStartTime = new Random().Next(1, 30);
			Tracer.Info($"Random schedule start set to {randomStartTime} minutes", this);
			return TimeSpan.FromMinutes(randomStartTime);
		}
		private BackupController CreateBackupController()
		{
			var resultStore = ResultStoreProvider.GetInstance();
			var config = ConfigProvider.GetInstance().GetCurrentConfig();
			var endpointDetails = EndpointDetailsProvider.GetInstance().GetCurrentConfig();

			var fullEndpointSettings = new FullEndpointSettings()
			{
				EndpointSettings = (EndpointSettings)config,
				Tokens = endpointDetails.SasTokens
			};
			// In concurrent agent mode a DummyBackupController is used unless the shadow copy
			// details override file exists.
			if (!UiFunctionsProviderAgent.ConcurrentAgentMode || IsShadowCopyDetailsOverride())
			{
				return new BackupController(JobId, resultStore, backupType == BackupType.Schedule, log, OnProgressUpdate, CancelToken, fullEndpointSettings);
			}
			return new DummyBackupController(JobId, resultStore, backupType == BackupType.Schedule, log, OnProgressUpdate, CancelToken, fullEndpointSettings);
		}
		private bool IsBackupTimeWindowAllowed()
		{
			var config = ConfigProvider.GetInstance().GetCurrentConfig();
			// Manual runs and configs without a time limit always pass; manager-triggered and
			// scheduled runs are checked.
			if (backupType == BackupType.Manual || !config.BackupLimitTime)
				return true;

			var currentTime = DateTime.Now.TimeOfDay;
			log.Info($"Backup allowed time window check, current time {currentTime}", this);
			log.Info($"Start: {config.BackupLimitTimeStart} End: {config.BackupLimitTimeEnd}", this);

			// Comparisons are strict, so a time exactly at start or end is outside the window.
			if (currentTime > config.BackupLimitTimeStart && currentTime < config.BackupLimitTimeEnd)
				return true;

			// Handles windows that cross midnight: with start 22:00 and end 06:00, 23:00 fails the
			// first test but passes here because it is after 22:00.
			if (config.BackupLimitTimeEnd < config.BackupLimitTimeStart)
			{
				if (currentTime > config.BackupLimitTimeStart || currentTime < config.BackupLimitTimeEnd)
					return true;
			}
			log.Info("Backup skipped", this);
			return false;
		}
		public override object DoWork()
		{
			try
			{
				// Returns null so Completed skips event logging and retry handling for this reset
				// call.
				if (resetBackupSchedule)
				{
					Tracer.Info($"Resetting backup schedule to {backupSchedule}", this);
					Schedule = backupSchedule;
					resetBackupSchedule = false;
					return null;
				}
				base.DoWork();

				if (!IsBackupTimeWindowAllowed())
				{
					log.Info("Backup not allowed to run at this time.", this);
					// Kept in resultEntry as well as returned; Completed ignores this result type
					// apart from calling the base.
					resultEntry = new BackupResultEntry()
					{
						Result = ResultType.SkippedTimeWindowExceeded
					};
					return resultEntry;
				}
				var backupController = CreateBackupController();
				using (new ScopedTraceSource(log))
				{
					log.Info($"Backup Type: {backupType}", this);
					resultEntry = backupController.Run();
					return resultEntry;
				}
			}
			catch (Exception ex)
			{
				Tracer.Fatal($"Backup job failed.", ex, this);
			}
			// After an exception the result is null, so Completed only calls the base.
			return null;
		}

		public override void Completed(object resultObj)
		{
			try
			{
				var resultEntry = resultObj as ResultEntry;
				// Null results and time-window skips neither log nor change the schedule.
				if (resultEntry != null && resultEntry.Result != ResultType.SkippedTimeWindowExceeded)
				{
					HandleEventLogging(resultEntry);

					UiFunctionsProviderAgent.EndpointAgentController.SyncOperationHistory();

					// A failure reschedules the next attempt 30 minutes out, repeating until a run
					// succeeds.
					if (resultEntry.Result == ResultType.Failed)
					{
						//Retry any failures in 30 mins time
						Schedule = TimeSpan.FromMinutes(30);
						scheduledRetriesForFailedBackups = true;
					}
					else if (scheduledRetriesForFailedBackups)
					{
						// Results that are neither failures nor successes keep the retry schedule
						// unchanged.
						if (resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.SuccessWithMessages || resultEntry.Result == ResultType.SkippedTimeWindowExceeded)
						{
							Schedule = backupSchedule;
							scheduledRetriesForFailedBackups = false;
						}
					}
				}
				base.Completed(resultObj);
			}
			catch (Exception ex)
			{
				Tracer.Warn("Failed to complete backup job.", ex, this);
			}
		}

		private void HandleEventLogging(ResultEntry resultEntry)
		{
			var eventLogProvider = EventLogProvider.GetInstance();
			var eventLogEntry = new EventLogBackup(resultEntry);
			eventLogProvider.WriteToEventLogBackup(eventLogEntry);
		}

		protected override void OnProgressUpdate(object sender, JobProgress jobProgress)
		{
			// Scheduled runs forward an update only when it is forced, when it is the first one or
			// when the status changed; all other runs forward every update.
			if (backupType != BackupType.Schedule ||
				jobProgress.ForceUpdate ||
				latestProgressUpdate == null ||
				latestProgressUpdate.JobStatus != jobProgress.JobStatus)
			{
				// Scheduled cancellations are marked with the ScheduleCancelled job code before
				// being forwarded.
				if(backupType == BackupType.Schedule && jobProgress.JobStatus == JobStatus.Cancelled)
                {
					jobProgress.Progress.JobCode = JobCodes.ScheduleCancelled.ToString();
                }
				base.OnProgressUpdate(this, jobProgress);
			}
			else
			{
				// Repeated same-status updates of scheduled runs are logged but not forwarded.
				base.LogProgressUpdate(jobProgress);
			}
		}

		private bool IsShadowCopyDetailsOverride()
		{
			return File.Exists(Path.Combine(Paths.GetOverridesDir(), "shadow_copy_details.txt"));
		}

		public override string GetComponentName()
		{
			return "Backup";
		}
	}
}
