/*
 * Runs a restore through a RestoreController built from the RestoreDetails passed in, then reports
 * the result. DoWork follows the same sequence as the other jobs: base DoWork, a new controller,
 * Run inside a trace scope, and the result stored and returned. Completed treats Success and
 * Queued as success, queues an optional notification and writes a restore event log entry before
 * the base Completed. Unlike OffsiteRestoreJob, it does not override ShouldQueue.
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
using System.Threading.Tasks;
using static Lannoto.PhysicalBackup.Contracts.Data.JobOperationTypes;
using JobScheduler = Lannoto.Common.JobScheduler.JobScheduler;
using Utilities = Lannoto.PhysicalBackup.Common.Utilities;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes
{
    public class RestoreJob : BaseJob
    {

        private readonly RestoreDetails restoreDetails;
        private EventHandler<JobProgress> updateJobProgress;

        /// <summary>
        /// Passes true as the first BaseJob argument, as OffsiteRestoreJob does.
        /// </summary>
        public RestoreJob(RestoreDetails restoreDetails, EventHandler<JobProgress> updateJobProgress)
            : base(true, cancelEventHandler: updateJobProgress)
        {
            this.restoreDetails = restoreDetails;
            this.updateJobProgress = updateJobProgress;
        }

        private RestoreController CreateRestoreController()
        {
            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var resultStoreProvider = ResultStoreProvider.GetInstance();
            // The cancel token goes to the controller so that cancelling this job reaches the
            // running restore.
            return new RestoreController(this.JobId, restoreDetails, resultStoreProvider, log, updateJobProgress, this.CancelToken);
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
            // A null result skips notification and event logging, but base.Completed still runs.
            if (resultObj != null)
            {
                var resultEntry = resultObj as ResultEntry;
                var success = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Queued;
                log.Info($"Executed completed method, with result object: {resultEntry.Result}", this);
                this.HandleNotifiction(success, resultEntry);
                this.HandleEventLogging(success, resultEntry);
            }
            base.Completed(resultObj);
        }

        private void HandleEventLogging(bool success, ResultEntry resultEntry)
        {
            var notificationProvider = EventLogProvider.GetInstance();
            EventLogRestore notif = new EventLogRestore(resultEntry);

            // Passes false here, where OffsiteRestoreJob passes true for the same restore entry.
            notificationProvider.WriteToEventLogRestore(notif, false);
        }

        /// <summary>
        /// Shares SendRestoreSuccess and SendRestoreFailed with OffsiteRestoreJob, so the same
        /// settings govern notifications for both local and offsite restores. Only the notification
        /// types and operation type differ.
        /// </summary>
        private void HandleNotifiction(bool success, ResultEntry resultEntry)
        {
            var emailNotifs = ConfigProvider.GetInstance().GetCurrentConfig().GetNotifSettings();

            Notification notif = null;
            if (success && emailNotifs.SendRestoreSuccess)
            {
                notif = new Notification
                {
                    Type = NotifType.RestoreSuccess,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.Restore.ToString(),
                    OperationResult = resultEntry.Result.ToString(),
                    ServerName = Utilities.GetMachineName()
                };
            }
            else if (!success && emailNotifs.SendRestoreFailed)
            {
                notif = new Notification
                {
                    Type = NotifType.RestoreFailure,
                    ResultEntry = resultEntry,
                    OperationType = JobOperationTypes.Restore.ToString(),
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
