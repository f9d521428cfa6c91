/*
 * Runs a restore from the offsite location through an OffsiteRestoreController, using the
 * RestoreDetails given at construction. ShouldQueue checks in-progress offsite restore and offsite
 * copy jobs against this job's backup location path, and queues this job when one matches.
 * HasSameServerAddress is the check other jobs call on it, an exact match on that same path.
 * Completed sends an optional notification and writes a restore event log entry before the base
 * handling.
 */
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Controllers;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.Notifications;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.Providers.UiFunctions.JobTypes;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using static Lannoto.PhysicalBackup.Contracts.Data.JobOperationTypes;
using JobScheduler = Lannoto.Common.JobScheduler.JobScheduler;
using Utilities = Lannoto.PhysicalBackup.Common.Utilities;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes
{
    public class OffsiteRestoreJob : BaseJob
    {
        private readonly RestoreDetails restoreDetails;
        private readonly EventHandler<JobProgress> updateJobProgress;

        /// <summary>
        /// Passes true as the first BaseJob argument, as RestoreJob does, where the backup and copy
        /// jobs pass false.
        /// </summary>
        public OffsiteRestoreJob(RestoreDetails restoreDetails, EventHandler<JobProgress> updateJobProgress)
            : base(true, cancelEventHandler: updateJobProgress)
        {
            this.restoreDetails = restoreDetails;
            this.updateJobProgress = updateJobProgress;
        }

        private OffsiteRestoreController CreateRestoreController()
        {
            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var resultStoreProvider = ResultStoreProvider.GetInstance();
            // The controller receives the restore details, result store, logger, progress handler
            // and cancel token; no start-from-scratch handler is involved.
            return new OffsiteRestoreController(this.JobId, restoreDetails, resultStoreProvider, log, updateJobProgress, this.CancelToken);
        }

        public override object DoWork()
        {
            base.DoWork();
            var controller = CreateRestoreController();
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
                // Queued counts as success, as in the other jobs.
                var success = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Queued;
                log.Info($"Executed completed method, with result object: {resultEntry.Result}", this);
                this.HandleNotifiction(success, resultEntry);
                this.HandleEventLogging(resultEntry);
            }

            base.Completed(resultObj);
        }

        /// <summary>
        /// Both kinds of in-progress job are compared with this job's BackupLocation.Path. A single
        /// match sends a queued progress update and returns true.
        /// </summary>
        public override bool ShouldQueue()
        {
            var types = new List<Type> { typeof(OffsiteRestoreJob) , typeof(OffsiteCopyJob)};
            var inProgressJobs = JobScheduler.Instance.GetInProgressJobsWithTypes(types);

            if (inProgressJobs.Any(job => job.GetType() == typeof(OffsiteRestoreJob) ? 
            ((OffsiteRestoreJob)job).HasSameServerAddress(this.restoreDetails.BackupLocation.Path) : 
            ((OffsiteCopyJob)job).HasSameServerAddress(this.restoreDetails.BackupLocation.Path)))
            {
                SendQueuedProgress();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive comparison with the stored path. OffsiteCopyJob.ShouldQueue calls
        /// this with the configured AOS server address.
        /// </summary>
        public bool HasSameServerAddress(string serverAddress) =>
        this.restoreDetails.BackupLocation.Path.Equals(serverAddress);

        private void HandleEventLogging(ResultEntry resultEntry)
        {
            var notificationProvider = EventLogProvider.GetInstance();
            EventLogRestore notif = new EventLogRestore(resultEntry);

            // The second argument is true here and false in RestoreJob.
            notificationProvider.WriteToEventLogRestore(notif, true);
        }

        /// <summary>
        /// Uses the general restore flags of the notification settings but raises the offsite
        /// restore notification types.
        /// </summary>
        private void HandleNotifiction(bool success, ResultEntry resultEntry)
        {
            var emailNotifs = ConfigProvider.GetInstance().GetCurrentConfig().GetNotifSettings();

            Notification notif = null;
            if (success && emailNotifs.SendRestoreSuccess)
            {
                notif = new Notification
                {
                    Type = NotifType.OffsiteRestoreSuccess,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.OffsiteRestore.ToString(),
                    OperationResult = resultEntry.Result.ToString(),
                    ServerName = Utilities.GetMachineName()
                };
            }
            else if (!success && emailNotifs.SendRestoreFailed)
            {
                notif = new Notification
                {
                    Type = NotifType.OffsiteRestoreFailure,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.OffsiteRestore.ToString(),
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
