/*
 * Runs an offsite copy through an OffsiteCopyController and reports the result. The constructor
 * takes a snapshot of the AOS server address and the combined address-and-username from the
 * current config, and HasSameServerAddress later compares against these. ShouldQueue asks the
 * JobScheduler for in-progress offsite copy and offsite restore jobs, and queues this job when any
 * of them targets the same server. Completed, like BackupJob's, treats Success and Queued as
 * success, sends an optional notification and writes an event log entry, but chains no further
 * job.
 */
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Controllers;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.Notifications;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.UiFunctions.JobTypes;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using static Lannoto.PhysicalBackup.Contracts.Data.JobOperationTypes;
using JobScheduler = Lannoto.Common.JobScheduler.JobScheduler;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes
{
    public class OffsiteCopyJob : BaseJob
    {
        /// <summary>
        /// Passed straight to the controller. BackupJob's chained copy sets it to false.
        /// </summary>
        private readonly bool resetPermissionGranted;
        /// <summary>
        /// Defaults to true, which is also what BackupJob passes when it chains a copy.
        /// </summary>
        private readonly bool isScheduled;
        private readonly EventHandler<JobProgress> updateProgressEvent;
        private readonly EventHandler<SfsEventArgs> startFromScratchDetectedEvent;

        /// <summary>
        /// Both public fields are read once in the constructor, so later config changes do not
        /// alter this job's comparisons.
        /// </summary>
        public readonly string aosServerPath;
        public readonly string aosServerDetails;

        public OffsiteCopyJob(bool resetPermissionGranted, EventHandler<JobProgress> updateProgressEvent, EventHandler<SfsEventArgs> startFromScratchDetectedEvent, bool isScheduled = true) : base(false, cancelEventHandler: updateProgressEvent)
        {
            this.updateProgressEvent = updateProgressEvent;
            this.resetPermissionGranted = resetPermissionGranted;
            this.isScheduled = isScheduled;
            this.startFromScratchDetectedEvent = startFromScratchDetectedEvent;

            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
            this.aosServerPath = backupSettings.AosSettings.AosLocationDetails.ServerAddress;
            this.aosServerDetails = backupSettings.AosSettings.GetAosFullServerAddressAndUsername();
        }

        private OffsiteCopyController CreateOffsiteCopyController()
        {
            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var resultStoreProvider = ResultStoreProvider.GetInstance();
            return new OffsiteCopyController(this.JobId, this.resetPermissionGranted, this.isScheduled, resultStoreProvider,
                log, updateProgressEvent, this.startFromScratchDetectedEvent, this.CancelToken);
        }

        /// <summary>
        /// Same flow as BackupJob.DoWork: base first, a fresh controller, Run inside a trace scope,
        /// and the result stored and returned.
        /// </summary>
        public override object DoWork()
        {
            base.DoWork();
            var controller = CreateOffsiteCopyController();
            using (new ScopedTraceSource(log))
            {
                resultEntry = controller.Run();
                return resultEntry;
            }
        }

        public override void Completed(object resultObj)
        {
            if (resultObj != null)
            {
                var resultEntry = resultObj as ResultEntry;
                bool success = (resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Queued);
                // log is called through a null check here, so a missing logger skips the message
                // instead of throwing.
                log?.Info($"Executed completed method, with result object: {resultEntry.Result}", this);
                this.HandleNotification(success, resultEntry);
                this.HandleEventLog(success, resultEntry);
            }
            base.Completed(resultObj);
        }

        /// <summary>
        /// One in-progress job with a matching server is enough. Returning true also sends a queued
        /// progress update through SendQueuedProgress.
        /// </summary>
        public override bool ShouldQueue()
        {
            var types = new List<Type> { typeof(OffsiteRestoreJob), typeof(OffsiteCopyJob) };
            var inProgressJobs = JobScheduler.Instance.GetInProgressJobsWithTypes(types);

            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            // Each in-progress job is cast by its runtime type. Restore jobs are asked about the
            // configured AOS server address and copy jobs about the AOS installation id, both read
            // from the current config rather than from this job's snapshot.
            if (inProgressJobs.Any(job => job.GetType() == typeof(OffsiteRestoreJob) ? 
            ((OffsiteRestoreJob)job).HasSameServerAddress(backupSettings.AosSettings.AosLocationDetails.ServerAddress) :
            ((OffsiteCopyJob)job).HasSameServerAddress(backupSettings.AosSettings.AosLocationDetails.AosInstallationId)))
            {
                SendQueuedProgress();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches when the part of aosServerDetails before the first ':' equals serverAddress, or
        /// when aosServerPath does. For example, details of "srv01:admin" match "srv01". Split
        /// always yields at least one element, so with no ':' the whole string is compared. Both
        /// comparisons are case-sensitive.
        /// </summary>
        public bool HasSameServerAddress(string serverAddress)
        {
            if (aosServerDetails.Split(':').FirstOrDefault().Equals(serverAddress)) return true;
            return aosServerPath == serverAddress;
        }

        private void HandleEventLog(bool success, ResultEntry resultEntry)
        {
            var notificationProvider = EventLogProvider.GetInstance();
            EventLogBackup notif = new EventLogBackup(resultEntry);

            // Passes true as the second argument, where BackupJob passes false for the same kind
            // of entry.
            notificationProvider.WriteToEventLogBackup(notif, true);
        }

        /// <summary>
        /// Uses the offsite flags of the notification settings, not the backup ones, and queues at
        /// most one Notification.
        /// </summary>
        private void HandleNotification(bool success, ResultEntry resultEntry)
        {
            var emailNotifs = ConfigProvider.GetInstance().GetCurrentConfig().GetNotifSettings();

            Notification notif = null;
            if (success && emailNotifs.SendOffsiteSuccess)
            {
                notif = new Notification
                {
                    Type = NotifType.OffsiteSuccess,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.OffsiteCopy.ToString(),
                    OperationResult = resultEntry.Result.ToString(),
                    ServerName = Utilities.GetMachineName()
                };
            }
            else if (!success && emailNotifs.SendOffsiteFailed)
            {
                notif = new Notification
                {
                    Type = NotifType.OffsiteFailure,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.OffsiteCopy.ToString(),
                    OperationResult = resultEntry.Result.ToString(),
                    ServerName = Utilities.GetMachineName()
                };
            }

            if (notif != null)
            {
                var notificationProvider = NotificationsProvider.GetInstance();

                notificationProvider.Add(notif);
            }
        }
    }
}
