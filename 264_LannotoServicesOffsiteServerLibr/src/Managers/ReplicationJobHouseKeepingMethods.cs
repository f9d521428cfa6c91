/*
 * Records the life cycle of offsite replication jobs in the job archive, the replication summary
 * store, the error repository and the callback queue. Session start events go through the public
 * InsertReplicationJob, which archives a new job and then stores summary details. Session end
 * events go through the public MarkReplicationJobAsComplete, which maps the session status to a
 * job result and builds error messages. It then keeps or deletes the archived job, updates the
 * summary and queues a completion callback. Every step catches and traces its own exceptions, so a
 * failure is logged instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Mappers.Job;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.ReplicationSummary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using ErrorMessageBrief = Lannoto.Contracts.Data.Messages.ErrorMessageBrief;
using ErrorMessage = Lannoto.Contracts.Data.Messages.ErrorMessage;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    /// <summary>
    /// Collaborators are injected once and never reassigned; none of the methods below keep state
    /// between calls apart from the shared static list of ignored error messages.
    /// </summary>
    public class ReplicationJobHouseKeepingMethods : IReplicationJobHouseKeepingMethods
    {
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        private readonly IArchivedJobProvider archivedJobProvider;
        private readonly IReplicationSummary replicationSummary;
        private readonly IDataVerificationDatabaseProvider dataVerificationDatabaseProvider;
        private readonly ILogProvider logProvider;
        public readonly ICallbackProvider callbackProvider;

        /// <summary>
        /// Each dependency is checked in turn and the first null one throws ArgumentNullException,
        /// so a constructed instance never holds a null collaborator.
        /// </summary>
        public ReplicationJobHouseKeepingMethods(IErrorRepositoryProvider errorRepositoryProvider,
            IArchivedJobProvider archivedJobProvider, IReplicationSummary replicationSummary,
            IDataVerificationDatabaseProvider dataVerificationDatabaseProvider, ILogProvider logProvider,
            ICallbackProvider callbackProvider)
        {
            if (errorRepositoryProvider == null)
                throw new ArgumentNullException(nameof(errorRepositoryProvider));
            if (archivedJobProvider == null)
                throw new ArgumentNullException(nameof(archivedJobProvider));
            if (replicationSummary == null)
                throw new ArgumentNullException(nameof(replicationSummary));
            if (dataVerificationDatabaseProvider == null)
                throw new ArgumentNullException(nameof(dataVerificationDatabaseProvider));
            if (logProvider == null)
                throw new ArgumentNullException(nameof(logProvider));
            if (callbackProvider == null)
                throw new ArgumentNullException(nameof(callbackProvider));

            this.errorRepositoryProvider = errorRepositoryProvider;
            this.archivedJobProvider = archivedJobProvider;
            this.replicationSummary = replicationSummary;
            this.dataVerificationDatabaseProvider = dataVerificationDatabaseProvider;
            this.logProvider = logProvider;
            this.callbackProvider = callbackProvider;
        }


        /// <summary>
        /// Archives the job and then writes its summary details. The private overload catches its
        /// own exceptions, so the summary insert still runs after a failed archive insert. This
        /// outer catch only covers the summary step and reading the event arguments.
        /// </summary>
        public void InsertReplicationJob(ReplicationSessionEventArgs startSessionEventArgs)
        {
            try
            {
                InsertReplicationJob(startSessionEventArgs.SlimJob, startSessionEventArgs.OperationStartTime,
                    startSessionEventArgs.BackupLocation);

                replicationSummary.InsertOperationDetailsAOS(startSessionEventArgs.SlimJob,
                    startSessionEventArgs.CustomerAccountName, startSessionEventArgs.CustomerId,
                    startSessionEventArgs.BackupLocation, startSessionEventArgs.HostOperatingSystemType,
                    startSessionEventArgs.IsVmAttached);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                    "Failed to insert replication job " + startSessionEventArgs.SlimJob.ID, ex);
            }
        }

        /// <summary>
        /// Converts the slim job with the session start time and backup location into a full job
        /// record before inserting it into the archive.
        /// </summary>
        private void InsertReplicationJob(Vmb.SharedContracts.Data.Jobs.SlimJob slimJob, DateTime startTime,
            Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            try
            {
                var replicationJob = slimJob.ToReplicationJob(startTime, backupLocation);

                archivedJobProvider.Insert(replicationJob);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                    "Failed to insert replication job into archive " + slimJob.ID, ex);
            }
        }

        public void MarkReplicationJobAsComplete(ReplicationSessionEventArgs sessionEventArgs)
        {
            try
            {
                // The backup location is passed as null here, unlike at insert time, because this
                // record only carries results for the archived entry that already exists.
                var replicationJob = SlimJobMapper.ToReplicationJob(sessionEventArgs.SlimJob,
                    sessionEventArgs.OperationStartTime, null);

                replicationJob.OperationResult.JobResult = MapBaseResult(sessionEventArgs.ReplicationSessionStatus);
                // HasWarnings is derived from the mapped result alone, so a CompletedWithWarnings
                // session always sets it, even when the message is later ignored.
                replicationJob.OperationResult.HasWarnings = replicationJob.OperationResult.JobResult == BaseResult.Warning;
                replicationJob.OperationResult.TimeEnded = DateTime.Now;
                // Duration is whole seconds, truncated by the cast, between the job's operation
                // time and now. For example, a start at 10:00:00 and an end at 10:02:30.9 gives
                // 150.
                replicationJob.OperationResult.TotalDuration =
                    (long) DateTime.Now.Subtract(replicationJob.OperationTime).TotalSeconds;

                // Must run before the archive update below, because it fills
                // TopLevelErrorMessageBriefs on the job record that is then marked complete.
                HandleReplicationErrors(sessionEventArgs.IsMilestone, sessionEventArgs.ErrorException,
                    ref replicationJob);
                MarkReplicationJobAsComplete(sessionEventArgs.IsMilestone, replicationJob,
                    sessionEventArgs.ErrorException);


                // Equivalent to skipping the summary update only when the result is Warning and
                // the exception message is on the ignored list. Success, Failed, Cancelled and
                // Unknown results always update it.
                if (replicationJob.OperationResult.JobResult != BaseResult.Warning ||
                    (replicationJob.OperationResult.JobResult == BaseResult.Warning &&
                     !IsErrorMessageIgnored(sessionEventArgs.ErrorException)))
                {
                    replicationSummary.UpdateInterimLastOperationDetails(sessionEventArgs.SlimJob.VirtualMachineDbId,
                        sessionEventArgs.SlimJob.ID, sessionEventArgs.OperationStartTime,
                        replicationJob.OperationResult.JobResult, sessionEventArgs.IsVmAttached);
                }

                // Queued for every completed session, including ignored warnings, with the result
                // converted to a replication summary status that also depends on whether the VM is
                // attached.
                var args = new ReplicationCompleteCallback
                {
                    VirtualMachineId = sessionEventArgs.SlimJob.VirtualMachineDbId,
                    JobId = sessionEventArgs.SlimJob.ID,
                    LastReplicationTime = sessionEventArgs.OperationStartTime,
                    LastReplicationResult =
                        (int) Map.ToReplicationSummaryStatus(replicationJob.OperationResult.JobResult,
                            sessionEventArgs.IsVmAttached)
                };

                callbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.ReplicationComplete, args), true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                    "Failed to mark replication job " + sessionEventArgs.SlimJob.ID + " as complete", ex);
            }
        }

        private void HandleReplicationErrors(bool isMilestone, Exception errorException, ref Vmb.SharedContracts.Data.Jobs.Job replicationJob)
        {
            try {
                // Continues only for a Failed result, or a Warning whose message is not ignored.
                // Success, Cancelled (for example NotStarted or OutOfSync sessions) and Unknown
                // results produce no error message.
                if (replicationJob.OperationResult.JobResult != BaseResult.Failed &&
                    (replicationJob.OperationResult.JobResult != BaseResult.Warning ||
                     IsErrorMessageIgnored(errorException)))
                    return;

                    // Warnings are recorded with Information severity and failures with Error
                    // severity, both under the ReplicationSeedExportMs operation type.
                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, errorException,
                                    replicationJob.ID, ErrorMessageOperationType.ReplicationSeedExportMs,
                                    replicationJob.OperationResult.JobResult ==
                                    BaseResult.Warning
                                        ? ErrorMessageSeverity.Information
                                        : ErrorMessageSeverity.Error);

                    // Null host and VM identifiers are replaced with empty strings before the
                    // message is stored or sent.
                    errorMessage.HostGuid = replicationJob.HostId ?? "";
                    errorMessage.HostName = replicationJob.HostName ?? "";
                    errorMessage.VmGuid = replicationJob.VirtualMachineSystemId ?? "";
                    errorMessage.VmName = replicationJob.VmName ?? "";
                    errorMessage.ErrorMessageBackupType = isMilestone
                        ? ErrorMessageBackupType.Milestone
                        : ErrorMessageBackupType.Incremental;

                    var errorMessages = new List<ErrorMessage> { errorMessage };

                    // The same single-message list is used both for the briefs kept on the job
                    // record and for the messages sent to the error repository.
                    replicationJob.OperationResult.TopLevelErrorMessageBriefs = ErrorMessageBriefs.Map(errorMessages);

                    JobHouseKeepingMethods.SendErrorMessagesForActiveJob(errorMessages, GetType().Name, errorRepositoryProvider,
                        logProvider);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                    $"Failed to handle archive replication errors {replicationJob.ID} Milestone: {isMilestone} Result {replicationJob.OperationResult.JobResult}", ex);
            }
        }

        private void MarkReplicationJobAsComplete(bool isMilestone, Vmb.SharedContracts.Data.Jobs.Job replicationJob,
            Exception errorException)
        {
            try
            {
                // Milestone jobs and jobs with non-ignored warnings stay in the archive as
                // completed. Every other incremental job is removed from the archive, whether it
                // succeeded, failed or was cancelled. For example, a failed incremental run is
                // deleted here after its error message has already been sent.
                if (isMilestone ||
                    (replicationJob.OperationResult.JobResult == BaseResult.Warning &&
                      !IsErrorMessageIgnored(errorException)))
                {
                    JobHouseKeepingMethods.MarkJobAsCompleted(replicationJob, GetType().Name, archivedJobProvider,
                        dataVerificationDatabaseProvider, logProvider);
                }
                else
                {
                    archivedJobProvider.DeleteByJobId(replicationJob.ID);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                    $"Failed to update replication job into archive {replicationJob.ID} Milestone: {isMilestone} Result {replicationJob.OperationResult.JobResult}", ex);
            }
        }

        /// <summary>
        /// Folds the session status into the five job results. For example, Aborted becomes Failed,
        /// while CompletedWithException becomes Cancelled rather than Failed. Any status not listed
        /// becomes Unknown.
        /// </summary>
        private static BaseResult MapBaseResult(ReplicationSessionStatus status)
        {
            switch (status)
            {
                case ReplicationSessionStatus.Successful:
                    return BaseResult.Success;

                case ReplicationSessionStatus.CompletedWithWarnings:
                    return BaseResult.Warning;

                case ReplicationSessionStatus.Aborted:
                    return BaseResult.Failed;

                case ReplicationSessionStatus.NotStarted:
                case ReplicationSessionStatus.OutOfSync:
                case ReplicationSessionStatus.CompletedWithException:
                case ReplicationSessionStatus.ExceptionDuringRunningSession:
                    return BaseResult.Cancelled;

                default:
                    return BaseResult.Unknown;
            }
        }

        /// <summary>
        /// Entries are compared against the upper-cased whole exception message, so each entry must
        /// be upper case and match the full message text, not a substring.
        /// </summary>
        private static List<string> IgnoredMessages = new List<string>
                                                               {
                                                                       "ALTERR_VMREPLICATIONSOURCEMANAGER_IMPORT_ABORT_001"
                                                               };

        /// <summary>
        /// A null exception, or one with an empty or whitespace message, never counts as ignored,
        /// so a bare Warning result is still treated as a real warning.
        /// </summary>
        private static bool IsErrorMessageIgnored(Exception errorException)
        {
            if (errorException == null || string.IsNullOrWhiteSpace(errorException.Message))
                return false;

            return IgnoredMessages.Contains(errorException.Message.ToUpper());
        }
    }
}
