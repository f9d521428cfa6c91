/*
 * Runs a restore as a background job and reports its outcome. DoWork builds a RestoreController
 * from the stored restore details, job id, cancel token and licence flag, then runs it inside a
 * scoped trace source. Completed logs the result, writes a restore event-log entry and syncs
 * operation history through the reporting client. Controller progress passes through
 * UpdateEpmRestoreJobProgress, which adds the endpoint's machine name and id before forwarding
 * each report to the handler given to the constructor. The same method is also assigned to the
 * inherited updateProgressEvent field.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Controllers;
using Lannoto.EndPointBackup.Providers.JobTypes;
using Lannoto.EndPointBackup.Providers.Notifications;
using Lannoto.WindowsAgent.Providers.Common.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using static Lannoto.EndPointBackup.Common.ExtensionMethods;

namespace Lannoto.EndPointBackup.Providers.Manager.UIFunctions.JobTypes
{
    public class RestoreJob : BaseJob
    {
        private readonly IResultStore resultStore;
        private readonly ICmcClientProvider cmcClientProvider;
        private readonly bool isLicensed;
        private readonly RestoreDetails restoreDetails;
        private readonly EventHandler<EpmJobProgress> epmUpdateJobProgress;

        public RestoreJob(RestoreDetails restoreDetails, IResultStore resultStore, ICmcClientProvider cmcClientProvider
            , EventHandler<EpmJobProgress> epmUpdateJobProgress, bool isLicensed)
            : base(true, null, null, JobOperationTypes.Restore)
        {
            this.isLicensed = isLicensed;
            this.resultStore = resultStore;
            this.restoreDetails = restoreDetails;
            this.cmcClientProvider = cmcClientProvider;
            this.epmUpdateJobProgress = epmUpdateJobProgress;
            // Reports raised through the inherited updateProgressEvent field go through the same
            // translation as the controller's reports, so they also carry the endpoint details.
            this.updateProgressEvent = UpdateEpmRestoreJobProgress;
        }

        /// <summary>
        /// A new controller is built on each DoWork call, bound to this job's id, logger, cancel
        /// token and licence flag.
        /// </summary>
        private RestoreController CreateRestoreController()
        {
            return new RestoreController(jobId: this.JobId,
             restoreDetails: this.restoreDetails,
             resultStore: this.resultStore,
             logger: this.log,
             updateProgressEvent: this.UpdateEpmRestoreJobProgress,
             cancellationToken: this.CancelToken,
             isLicenseValid: this.isLicensed);
        }

        public override object DoWork()
        {
            try
            {
                // base.DoWork runs first, but its return value is ignored; the controller's
                // ResultEntry is returned instead.
                base.DoWork();

                var restoreController = CreateRestoreController();

                using (new ScopedTraceSource(this.log))
                {

                    // The result is kept in the resultEntry field as well as being returned.
                    this.resultEntry = restoreController.Run();

                    return this.resultEntry;
                }
            }
            catch (Exception e)
            {
                // Any failure, including one in base.DoWork or in building the controller, is
                // logged as fatal and becomes a null result, which Completed treats as nothing to
                // report.
                Tracer.Fatal("Restore job failed.", e, this);
                return null;
            }
        }

        public override void Completed(object resultObj)
        {
            try
            {
                // Logging, the event-log write and the history sync happen only for a non-null
                // result. base.Completed runs in either case unless one of those steps throws;
                // then the exception is logged as a warning and base.Completed is skipped.
                if (resultObj != null)
                {
                    var resultEntry = resultObj as ResultEntry;
                    log.Info(string.Format("Executed completed method, with result object: {0}", resultEntry.Result),
                        this);

                    HandleEventLogging(resultEntry);

                    this.cmcClientProvider.Reporting.SyncOperationHistory();
                }

                base.Completed(resultObj);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to complete restore job.", ex, this);
            }
        }

        /// <summary>
        /// Copies the status fields of the generic JobProgress into an EpmJobProgress and adds the
        /// restore target's machine name and machine id. It then forwards the result with the
        /// original sender.
        /// </summary>
        protected void UpdateEpmRestoreJobProgress(object sender, JobProgress jobProgress)
        {
            // Copy progress data to Job Progress
            var epmJobProgress = new EpmJobProgress();
            epmJobProgress.Visible = jobProgress.Visible;
            epmJobProgress.Cancelled = jobProgress.Cancelled;
            epmJobProgress.AllowAbort = jobProgress.AllowAbort;
            epmJobProgress.ForceUpdate = jobProgress.ForceUpdate;
            epmJobProgress.Id = jobProgress.Id;
            epmJobProgress.Progress = jobProgress.Progress;
            epmJobProgress.JobStatus = jobProgress.JobStatus;
            epmJobProgress.JobOperationType = jobProgress.JobOperationType;

            epmJobProgress.MachineName = this.restoreDetails.EndpointMachineName;
            epmJobProgress.EndpointId = this.restoreDetails.EndpointToRestore.MachineId;

            this.epmUpdateJobProgress(sender, epmJobProgress);
        }

        /// <summary>
        /// Writes one restore entry to the event log through the shared EventLogProvider instance,
        /// built from the full result entry.
        /// </summary>
        void HandleEventLogging(ResultEntry resultEntry)
        {
            var eventLogProvider = EventLogProvider.GetInstance();

            // Extended Event log data
            var eventLogData = new EventLogRestore(resultEntry);

            eventLogProvider.WriteToEventLogRestore(eventLogData);
        }

        public override string GetComponentName()
        {
            return "Restore";
        }
    }
}
