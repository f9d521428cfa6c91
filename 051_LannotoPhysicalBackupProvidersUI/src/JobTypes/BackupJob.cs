/*
 * Runs a backup through a BackupController and, once it finishes, reports the outcome and may
 * chain an offsite copy. DoWork builds a fresh controller from the job id, the result store, the
 * progress and start-from-scratch handlers and the cancel token, then runs it inside a trace
 * scope. Completed treats Success and Queued as success. It then sends an optional notification
 * and writes an event log entry. For the last scheduled backup of the day, with offsite copy
 * enabled in config, it hands a new OffsiteCopyJob to the JobScheduler before calling the base
 * Completed.
 */
using Lannoto.Common.Utils;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Controllers;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.Notifications;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.UiFunctions.JobTypes;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Linq;
using System.Threading.Tasks;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.PhysicalBackup.Common;
using JobScheduler = Lannoto.Common.JobScheduler.JobScheduler;
using Task = System.Threading.Tasks.Task;
using Lannoto.PhysicalBackup.Providers.CmcClient.Mappers;
using Utilities = Lannoto.PhysicalBackup.Common.Utilities;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes
{
    public class BackupJob : BaseJob
    {
        /// <summary>
        /// True only when the job is built through the timed constructor. It is passed to the
        /// controller and decides whether an offsite copy can follow.
        /// </summary>
        private readonly bool scheduledBackup;
        private readonly EventHandler<JobProgress> updateProgressEvent;
        private readonly EventHandler<SfsEventArgs> startFromScratchDetectedEvent;

        /// <summary>
        /// Manual backup: scheduledBackup keeps its default false, so Completed never schedules an
        /// offsite copy for it.
        /// </summary>
        public BackupJob(EventHandler<JobProgress> updateProgressEvent, EventHandler<SfsEventArgs> startFromScratchDetectedEvent)
            : base(false, cancelEventHandler: updateProgressEvent)
        {
            this.updateProgressEvent = updateProgressEvent;
            this.startFromScratchDetectedEvent = startFromScratchDetectedEvent;
        }

        /// <summary>
        /// Timed backup: timeToRun and the tolerance go to BaseJob, and scheduledBackup is set so
        /// an offsite copy can follow.
        /// </summary>
        public BackupJob(EventHandler<JobProgress> updateProgressEvent, string timeToRun, EventHandler<SfsEventArgs> startFromScratchDetectedEvent)
            //24h cancel tolerance
            : base(false, timeToRun, TimeSpan.FromHours(24), updateProgressEvent)
        {
            scheduledBackup = true;
            this.updateProgressEvent = updateProgressEvent;
            this.startFromScratchDetectedEvent = startFromScratchDetectedEvent;
        }

        private BackupController CreateBackupController()
        {
            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var resultStoreProvider = ResultStoreProvider.GetInstance();
            // The cancel token is handed to the controller so that cancelling this job reaches the
            // running backup.
            return new BackupController(JobId, resultStoreProvider, scheduledBackup, log, updateProgressEvent, this.startFromScratchDetectedEvent, this.CancelToken);
        }

        /// <summary>
        /// A new controller is built on each call, so it uses the result store instance that is
        /// current at run time.
        /// </summary>
        public override object DoWork()
        {
            base.DoWork();
            var controller = CreateBackupController();
            using (new ScopedTraceSource(log))
            {
                // The result is stored in the inherited resultEntry field as well as returned.
                resultEntry = controller.Run();
                return resultEntry;
            }
        }

        public override void Completed(object resultObj)
        {
            if (resultObj != null)
            {
                var resultEntry = resultObj as ResultEntry;
                // Queued counts as success, so a queued backup gets the success notification and
                // can still trigger the offsite copy.
                var success = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Queued;
                log.Info($"Executed completed method, with result object: {resultEntry.Result}", this);
                this.HandleNotification(success, resultEntry);
                this.HandleEventLog(success, resultEntry);
                // The backup's OperationTimeStamp is used as its start time when checking for the
                // last scheduled slot.
                if (this.ShouldOffsiteCopyFollow(resultEntry.OperationTimeStamp))
                {
                    log.Info("Scheduling offsite copy...", this);
                    // The chained job gets reset permission false and isScheduled true, and shares
                    // this job's progress and start-from-scratch handlers.
                    var offsite = new OffsiteCopyJob(false, updateProgressEvent, this.startFromScratchDetectedEvent, true);
                    JobScheduler.Instance.AddJob(offsite);
                }
                else
                {
                    log.Info("Offsite copy not needed.", this);
                }
            }
            // Runs whether or not a result was produced.
            base.Completed(resultObj);
        }

        private bool ShouldOffsiteCopyFollow(DateTime backupStartTime)
        {
            // All three checks must pass. They short-circuit in order, so config is only read for
            // scheduled backups.
            if (!this.scheduledBackup) return false;
            if (!ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings().AosSettings.AosEnabled) return false;
            if (!IsLatestScheduledBackup(backupStartTime)) return false;

            return true;
        }

        /// <summary>
        /// This function compares the startTime of the scheduled backup that triggered the method to the current time.
        /// This way we know if this is the latest scheduled backup from the list of scheduled backups.
        /// The date checks are for the case where the next scheduled time is on the next day as well.
        /// Same for the latest backup time, because if it's for example 3:22, it will still be the third day if for example the first backup was scheduled to be 1:32,
        /// when in fact the first scheduled time was on the first day.
        /// </summary>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private static bool IsLatestScheduledBackup(DateTime startTime)
        {
            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            if (backupSettings.AutoBackups)
            {
                // Sorting puts the latest time of day last, so Last gives the final scheduled
                // slot. An empty list makes Last throw.
                var scheduledBackups = backupSettings.AutoBackupTimes.ToTimeSpanList();
                scheduledBackups.Sort();

                var now = DateTime.Now;

                var nowDate = now.Date;
                var nowTimeOfday = now.TimeOfDay;

                var latestScheduledTime = scheduledBackups.Last();

                // Example with slots 01:32 and 03:22: a backup started at 03:22:10 is past 03:22
                // and returns true here. One started at 01:32 today with now at 02:10 fails all
                // three checks and returns false. The same start with now at 03:30 passes the
                // third check.
                if (startTime.TimeOfDay > latestScheduledTime) return true;
                // A start on an earlier day than now counts as the latest backup, which covers a
                // run that crosses midnight.
                if (startTime.Date < nowDate) return true;
                if (nowTimeOfday > latestScheduledTime) return true;
            }
            // With AutoBackups off there is no schedule to compare against, so no offsite copy is
            // chained.
            return false;
        }

        private void HandleEventLog(bool success, ResultEntry resultEntry)
        {
            var notificationProvider = EventLogProvider.GetInstance();
            EventLogBackup notif = new EventLogBackup(resultEntry);

            notificationProvider.WriteToEventLogBackup(notif, false);
        }

        /// <summary>
        /// Builds at most one Notification. The success or failure flag in the notification
        /// settings decides whether one is made.
        /// </summary>
        private void HandleNotification(bool success, ResultEntry resultEntry)
        {
            var emailNotifs = ConfigProvider.GetInstance().GetCurrentConfig().GetNotifSettings();

            Notification notif = null;
            if (success && emailNotifs.SendBackupSuccess)
            {
                notif = new Notification
                {
                    Type = NotifType.BackupSuccess,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.Backup.ToString(),
                    OperationResult = resultEntry.Result.ToString(),
                    ServerName = Utilities.GetMachineName()
                };
            }
            else if (!success && emailNotifs.SendBackupFailed)
            {
                notif = new Notification
                {
                    Type = NotifType.BackupFailure,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.Backup.ToString(),
                    OperationResult = resultEntry.Result.ToString(),
                    ServerName = Utilities.GetMachineName()
                };
            }

            // When the matching flag is off, nothing is added to NotificationsProvider.
            if (notif != null)
            {
                var notificationProvider = NotificationsProvider.GetInstance();

                notificationProvider.Add(notif);
            }
        }
    }
}
