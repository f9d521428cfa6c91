/*
 * Records what happens after an agent job finishes: it archives the job, and for a backup with a
 * run-once replication it splits off a separate replication job record and moves error messages to
 * it. It also updates reset flags, VM and host state, charts, storage billing, retention
 * deletions, notifications, UI callbacks, portal reports, sandbox restore records and master
 * encryption key housekeeping. Each public method is a separate step, and all share only the
 * injected providers and the options manager. Config writes use short-lived units of work saved
 * before disposal. Most steps trace their own exceptions, but InsertErrorHistory, UpdateCmc,
 * AddSuccessfulSandboxRestoreToConfig and both encryption key methods let them propagate.
 * InsertJobHistory returns the replication job id that UpdateCmc can take as its second argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.JobHouseKeeping;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Mappers.Messaging;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Controllers.Retention;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.Data.Replication;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using ErrorMessageBrief = Lannoto.Contracts.Data.Messages.ErrorMessageBrief;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using ClusterHostIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterHostIdentifier;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostVmBackupLocationIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmBackupLocationIdentifier;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using VssAgentStatus = Lannoto.Vmb.SharedContracts.Data.Config.VssAgentStatus;

namespace Lannoto.Management.Job.Handler
{
    using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;

    /// <summary>
    /// Implements IJobHouseKeeping as a set of independent post-job steps. Apart from the options
    /// manager built in the constructor, it keeps no state of its own between calls, so each method
    /// acts only on its arguments and the injected providers.
    /// </summary>
    public class AgentJobHouseKeeping : IJobHouseKeeping
    {
        #region Construction

        /// <summary>
        /// Used by nearly every method to trace progress and failures, usually under a label built
        /// from the type name and the current method name.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Source of config units of work. Each write path opens one, makes its changes, calls
        /// SaveChanges and disposes it within the same method.
        /// </summary>
        private readonly IConfig config;
        /// <summary>
        /// Stores finished jobs as archived records. It also marks older archived jobs as deleted
        /// after retention and returns archived jobs by id for the portal.
        /// </summary>
        private readonly IArchivedJobProvider archivedJobProvider;
        /// <summary>
        /// Error message store. It is used both for bulk inserts and for the query, update and
        /// insert cycle that moves replication errors onto a replication job.
        /// </summary>
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        /// <summary>
        /// Portal client. ActiveMode is checked before interim infrastructure sends, while
        /// operation history, free-space alerts and SPLA usage are sent without that check.
        /// </summary>
        private readonly IMspProvider mspProvider;
        private readonly INotificationProvider notificationProvider;
        /// <summary>
        /// Receives the four chart updates in UpdateCharts and the chart job history rows for
        /// replication jobs created here.
        /// </summary>
        private readonly IChartsProvider chartsProvider;
        private readonly IStorageBillingProvider storageBillingProvider;
        /// <summary>
        /// Queue of arguments for connected consoles, carrying error, job-ready and reset
        /// callbacks. A false return from an enqueue means the argument was not queued.
        /// </summary>
        private readonly ICallbackProvider callbackProvider;
        private readonly ISuccessfulSandboxRestoreProvider successfulSandboxRestoreProvider;
        private readonly IVirtualMachineSummaryProvider virtualMachineSummaryProvider;
        /// <summary>
        /// Receives interim last-operation details for the replication half of a run-once
        /// replication backup.
        /// </summary>
        private readonly IReplicationSummary replicationSummary;
        private readonly IVirtualMachineLocatorProvider virtualMachineLocatorProvider;
        /// <summary>
        /// Database that holds the activity list. RemoveReadyJobFromActivity deletes finished jobs
        /// from it.
        /// </summary>
        private readonly IDatabaseProvider<IActivityStateUow> activityStateDatabase;

        /// <summary>
        /// Options source read by DeleteMasterEncKeysIfRetentionPeriodExceeded. It is created once
        /// per instance and is protected, so derived classes can reach it.
        /// </summary>
        protected readonly OptionsManager optionsManager;

        /// <summary>
        /// Every dependency is required; a null for any of them throws ArgumentNullException naming
        /// that parameter before any field is assigned.
        /// </summary>
        public AgentJobHouseKeeping(ILogProvider logProvider, IConfig config, IArchivedJobProvider archivedJobProvider,
            IErrorRepositoryProvider errorRepositoryProvider, IMspProvider mspProvider,
            INotificationProvider notificationProvider, IChartsProvider chartsProvider,
            ICallbackProvider callbackProvider, ISuccessfulSandboxRestoreProvider successfulSandboxRestoreProvider,
            IVirtualMachineSummaryProvider virtualMachineSummaryProvider, IReplicationSummary replicationSummary,
            IVirtualMachineLocatorProvider virtualMachineLocatorProvider,
            IDatabaseProvider<IActivityStateUow> activityStateDatabase,
            IStorageBillingProvider storageBillingProvider)
        {
            #region Validation

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (archivedJobProvider == null)
            {
                throw new ArgumentNullException("archivedJobProvider");
            }

            if (errorRepositoryProvider == null)
            {
                throw new ArgumentNullException("errorRepositoryProvider");
            }

            if (mspProvider == null)
            {
                throw new ArgumentNullException("mspProvider");
            }

            if (notificationProvider == null)
            {
                throw new ArgumentNullException("notificationProvider");
            }

            if (chartsProvider == null)
            {
                throw new ArgumentNullException("chartsProvider");
            }

            if (callbackProvider == null)
            {
                throw new ArgumentNullException("callbackProvider");
            }

            if (successfulSandboxRestoreProvider == null)
            {
                throw new ArgumentNullException("successfulSandboxRestoreProvider");
            }

            if (virtualMachineSummaryProvider == null)
            {
                throw new ArgumentNullException("virtualMachineSummaryProvider");
            }

            if (replicationSummary == null)
            {
                throw new ArgumentNullException("replicationSummary");
            }

            if (virtualMachineLocatorProvider == null)
            {
                throw new ArgumentNullException("virtualMachineLocatorProvider");
            }

            if (activityStateDatabase == null)
            {
                throw new ArgumentNullException("activityStateDatabase");
            }

            if (storageBillingProvider == null)
            {
                throw new ArgumentNullException("storageBillingProvider");
            }
            #endregion

            this.logProvider = logProvider;
            this.config = config;
            this.archivedJobProvider = archivedJobProvider;
            this.errorRepositoryProvider = errorRepositoryProvider;
            this.mspProvider = mspProvider;
            this.notificationProvider = notificationProvider;
            this.chartsProvider = chartsProvider;
            this.callbackProvider = callbackProvider;
            this.successfulSandboxRestoreProvider = successfulSandboxRestoreProvider;
            this.virtualMachineSummaryProvider = virtualMachineSummaryProvider;
            this.replicationSummary = replicationSummary;
            this.virtualMachineLocatorProvider = virtualMachineLocatorProvider;
            this.activityStateDatabase = activityStateDatabase;
            this.storageBillingProvider = storageBillingProvider;
            // The options manager is built here from SblStoreHelper.GetInception() rather than
            // injected, so each instance gets its own.
            optionsManager = new OptionsManager(SblStoreHelper.GetInception());
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Passes the messages and the optional per-message action straight to the error
        /// repository. Exceptions are not caught here.
        /// </summary>
        public void InsertErrorHistory(IEnumerable<ErrorMessage> messages,
            Action<ErrorMessage> action = null)
        {
            errorRepositoryProvider.InsertErrorMessages(messages, action);
        }

        /// <summary>
        /// Sends one error message to connected consoles only when ErrorMessageHandler allows it. A
        /// refused message, a full queue and a thrown exception are each traced and never rethrown.
        /// </summary>
        public void SendErrorMessageToUi(ErrorMessage message)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName
                , MethodBase.GetCurrentMethod().Name);

            // The handler's answer decides whether the message is queued at all. A false answer
            // skips the queue and traces the message as suppressed.
            if (Lannoto.Base.Errors.ErrorMessageHandler.SendUiCallbackMessage(message))
            {
                try
                {
                    //Add Arg to Callback queue
                    if (!callbackProvider.AddArgumentToCallbackQueue(
                        new CallbackArgument(CallbackArgumentType.Error, new List<ErrorMessage> { message })))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(callTag, MethodBase.GetCurrentMethod().Name),
                            "Failed to send the Error Message to the Management Console." +
                            "  Could be that no console is connected, or that the Callback Queue is full");
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(callTag, MethodBase.GetCurrentMethod().Name),
                        "Failed to send the Error Message to the Management Console", ex);
                }
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(callTag, MethodBase.GetCurrentMethod().Name),
                    "Error message not sent to UI, because it is in 'Do Not Send' list in ErrorMessageHandler", message);
            }
        }

        /// <summary>
        /// Archives a finished job and, for a backup with a run-once replication, a second
        /// replication job, returning its id through the out parameter. The out value starts empty
        /// and stays empty for CopyReplica jobs, for other jobs without a replication half, and
        /// whenever archiving fails.
        /// </summary>
        public void InsertJobHistory(Job job, out string replicationJobId)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName,
                MethodBase.GetCurrentMethod().Name);

            replicationJobId = string.Empty;
            try
            {
                // CopyReplica jobs return before anything is archived.
                if (job.JobType.OperationType == JobOperationType.CopyReplica)
                {
                    return;
                }

                logProvider.Trace(callTag,
                    $"Job with ID {job.ID} is ready. " +
                    "Instruct ArchivedJob Provider to insert record in ArchivedJob table. Do NOT remove Job from JobGroup that is currently being processed.");

                // This must run before InsertComplete. It strips replication briefs out of the
                // backup job's result, so the archived backup record holds only Backup briefs, and
                // hands them to the replication record instead.
                var replicationBriefs = HandleReplicationBriefs(job);

                archivedJobProvider.InsertComplete(job);

                // Runs after the backup record is stored. It creates and archives the replication
                // job and returns its id, or an empty string.
                replicationJobId = HandleReplicationMilestoneJobs(job, replicationBriefs);
            }
            catch (Exception ex)
            {
                // Any failure is traced and swallowed. If HandleReplicationBriefs already ran, the
                // job's top-level briefs remain reduced to Backup briefs.
                logProvider.Trace(
                    callTag,
                    $"Job with ID {job.ID} is ready. Instruct ArchivedJob Provider to update record in ArchivedJob table. ERROR",
                    ex);
            }
        }

        /// <summary>
        /// For a Backup job with the RunOnceReplication sub-type, splits the job's top-level error
        /// briefs by operation type. Any other job gets an empty list and is left unchanged.
        /// </summary>
        private List<ErrorMessageBrief> HandleReplicationBriefs(Job job)
        {
            if (job.JobType.OperationType == JobOperationType.Backup &&
                job.JobType.SubOperationType == JobSubOperationType.RunOnceReplication)
            {
                var replicationBriefs = job.OperationResult.TopLevelErrorMessageBriefs
                    .Where(x => x.OperationType ==
                                ErrorMessageOperationType.Replicate).ToList();
                // Only Backup-type briefs are written back to the job. For example, with briefs of
                // types Backup, Replicate and a third type, the job keeps the Backup one, the
                // Replicate one is returned, and the third is in neither list.
                var briefsNotRequiredInBackup = job.OperationResult.TopLevelErrorMessageBriefs
                    .Where(x => x.OperationType ==
                                ErrorMessageOperationType.Backup).ToList();

                job.OperationResult.TopLevelErrorMessageBriefs = briefsNotRequiredInBackup;
                return replicationBriefs;
            }

            return new List<ErrorMessageBrief>();
        }

        /// <summary>
        /// Builds the replication counterpart of a run-once replication backup and archives it. It
        /// then moves its error history, adds a chart row and sends notifications. It returns the
        /// new job's id, or an empty string for other job types or when any step throws.
        /// </summary>
        private string HandleReplicationMilestoneJobs(Job job, List<ErrorMessageBrief> replicationBriefs)
        {
            if (job.JobType.OperationType == JobOperationType.Backup &&
                job.JobType.SubOperationType == JobSubOperationType.RunOnceReplication)
            {
                var callTag = logProvider.GetTypeMethodLabel(GetType().FullName,
                    MethodBase.GetCurrentMethod().Name);

                try
                {
                    // The replication job is derived from the backup job before the backup
                    // result's ReplicationResult is adjusted below. Only the replication briefs
                    // split off earlier are then assigned to it.
                    var replicationJob = job.ToReplicationJob();
                    replicationJob.OperationResult.TopLevelErrorMessageBriefs = replicationBriefs;
                    var backupResult = job.OperationResult as BackupOperationResult;
                    // A replication still NotStarted when the backup job finishes is recorded on
                    // the backup result as Failed. If the result is not a BackupOperationResult,
                    // the dereference throws and the catch below returns an empty id.
                    if (backupResult.ReplicationResult == BaseResult.NotStarted)
                    {
                        backupResult.ReplicationResult = BaseResult.Failed;
                    }

                    // When both results are unsuccessful and no replication briefs were found,
                    // this branch only traces that fact. The job is still archived.
                    if (backupResult.ReplicationResult != BaseResult.Success &&
                        backupResult.JobResult != BaseResult.Success && !replicationBriefs.Any())
                    {
                        logProvider.Trace(callTag,
                            $"No suitable replication error briefs to add for replication job ID {replicationJob.ID}");
                    }

                    logProvider.Trace(
                        callTag,
                        $"Job with ID {job.ID} is ready. "
                        + "Instruct ArchivedJob Provider to insert replication record in ArchivedJob table.");

                    archivedJobProvider.InsertComplete(replicationJob);

                    logProvider.Trace(callTag, $"Replication Job with ID {replicationJob.ID} insert ready");

                    //Adjust the error history for the replication job (could be replication error items that are Warnings)
                    this.UpdateReplicationErrorHistory(job.ID, replicationJob.ID,
                        replicationJob.OperationResult.JobResult, backupResult.BackupType);

                    // The final 0 argument is passed unchanged for every replication chart row
                    // written here.
                    chartsProvider.InsertChartsJobHistory(
                        replicationJob.VirtualMachineDbId,
                        replicationJob.ID,
                        replicationJob.JobType.OperationType,
                        replicationJob.JobType.SubOperationType,
                        replicationJob.OperationResult.JobResult,
                        replicationJob.OperationResult.HasWarnings,
                        replicationJob.OperationResult.TimeStarted,
                        replicationJob.OperationResult.TotalDuration, 0);

                    // Notifications for the replication job go through the same path as for any
                    // other job, and SendNotifications swallows its own failures.
                    SendNotifications(replicationJob);

                    return replicationJob.ID;
                }
                catch (Exception ex)
                {
                    logProvider.Trace(
                    callTag,
                    $"Job with ID {job.ID} is ready but failed to duplicate job for replication. ERROR",
                    ex);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Moves error history from a backup job to its replication job. Messages already typed
        /// Replicate are updated in place, with Error severity lowered to Warning. If there are
        /// none and replication did not succeed, copies of messages carrying one of two specific
        /// error codes are inserted as new rows under the replication job.
        /// </summary>
        private void UpdateReplicationErrorHistory(string originalBackupJobId, string replicationJobId, BaseResult replicationResult, CdpBackupType cdpBackupType)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName
                , MethodBase.GetCurrentMethod().Name);

            // The filter id opens a query session that is closed right after the one fetch. Every
            // later lookup works on the fetched messages, not on the repository.
            var filterId = errorRepositoryProvider.BeginErrorMessageQuery();
            var messages = errorRepositoryProvider.GetFullErrorMessagesForJobs(filterId, new List<string>() { originalBackupJobId });
            errorRepositoryProvider.EndErrorMessageQuery(filterId);

            IEnumerable<ErrorMessage> replicationMessages = messages.Where(x => x.OperationType == ErrorMessageOperationType.Replicate);

            if (replicationMessages.Any())
            {
                // Each Replicate message is reassigned to the replication job and saved without
                // its items. So, for example, two replication errors on the backup job become two
                // warnings on the replication job and no longer belong to the backup job.
                foreach (var item in replicationMessages)
                {
                    item.OperationType = ErrorMessageOperationType.Replicate;
                    if (item.Severity == ErrorMessageSeverity.Error)
                    {
                        item.Severity = ErrorMessageSeverity.Warning;
                    }
                    item.JobId = replicationJobId;
                    item.ErrorMessageBackupType = ErrorMessageBackupTypeMapper.ToErrorMessageBackupType(cdpBackupType);
                    errorRepositoryProvider.UpdateErrorMessageWithoutItems(item);
                }
            }
            else if (!replicationMessages.Any() && replicationResult != BaseResult.Success)
            {
                // Messages carrying the first code take priority: if any exist, the second code is
                // never checked. A message is chosen when at least one of its items matches,
                // ignoring case.
                replicationMessages = messages.Where(x =>
                {
                    return x.Items.Any(y => y.ErrorCode.Equals("ALTERR_JOBMANAGER_001", StringComparison.OrdinalIgnoreCase));
                });
                var copyMessages = messages.Where(x =>
                {
                    return x.Items.Any(y => y.ErrorCode.Equals("ALTERR_BASEBACKUPCONTROLLER_042", StringComparison.OrdinalIgnoreCase));
                });
                if (replicationMessages.Any())
                {
                    foreach (var item in replicationMessages)
                    {
                        item.OperationType = ErrorMessageOperationType.Replicate;
                        item.JobId = replicationJobId;
                        // A fresh Guid makes each copy a new row, so the original message stays on
                        // the backup job and a duplicate appears under the replication job.
                        item.Guid = Guid.NewGuid().ToString();
                        item.ErrorMessageBackupType = ErrorMessageBackupTypeMapper.ToErrorMessageBackupType(cdpBackupType);
                        errorRepositoryProvider.InsertErrorMessage(item);
                    }
                }
                else if (copyMessages.Any())
                {
                    foreach (var item in copyMessages)
                    {
                        item.OperationType = ErrorMessageOperationType.Replicate;
                        item.JobId = replicationJobId;
                        item.Guid = Guid.NewGuid().ToString();
                        item.ErrorMessageBackupType = ErrorMessageBackupTypeMapper.ToErrorMessageBackupType(cdpBackupType);
                        errorRepositoryProvider.InsertErrorMessage(item);
                    }
                }
                else
                {
                    logProvider.Trace(callTag,
                        $"No suitable error to add for replication job ID {replicationJobId}");
                }
            }
        }

        /// <summary>
        /// Applies reset flags reported by a Backup or OffsiteCopy result, saves them, and queues a
        /// Reset callback listing every VM at the used location that needs a reset. Retention
        /// results only remove reset flags for deleted VMs. A null result, a result of the wrong
        /// type and any exception all end the call after at most a trace.
        /// </summary>
        public void UpdateResetFlags(JobOperationType jobOperationType, BaseOperationResult operationResult, BaseOperationParameters operationParameters)
        {
            try
            {
                List<ResetFlag> updatedResetFlags = null;
                if (operationResult == null)
                {
                    // With no result there is nothing to apply; this returns without tracing.
                    return;
                }

                BackupLocation backupLocationUsed = null;
                if (jobOperationType == JobOperationType.Backup)
                {
                    var backupOperationResult = operationResult as BackupOperationResult;
                    if (backupOperationResult == null)
                    {
                        // A Backup job whose result is not a BackupOperationResult throws here,
                        // and the catch at the end only traces it. The same pattern follows for
                        // OffsiteCopy and Retention.
                        throw new Exception("ALTERR_CTRLMANAGER_006");
                    }

                    backupLocationUsed = backupOperationResult.LocationUsed;
                    var backupLocationUsedId = backupOperationResult.LocationUsed.ID;
                    updatedResetFlags = backupOperationResult.UpdatedResetFlags;
                }
                if (jobOperationType == JobOperationType.OffsiteCopy)
                {
                    var offsiteCopyOperationResult = operationResult as OffsiteCopyOperationResult;
                    if (offsiteCopyOperationResult == null)
                    {
                        throw new Exception("ALTERR_CTRLMANAGER_008");
                    }

                    // For offsite copies, the offsite location is the one used for the reset VM
                    // lookup and placed in each callback entry.
                    backupLocationUsed = offsiteCopyOperationResult.OffsiteLocationUsed;
                    var backupLocationUsedId = offsiteCopyOperationResult.OffsiteLocationUsed.ID;
                    updatedResetFlags = offsiteCopyOperationResult.UpdatedResetFlags;
                }
                if (jobOperationType == JobOperationType.Retention)
                {
                    var retentionOperationResult = operationResult as RetentionOperationResult;

                    if (retentionOperationResult == null)
                    {
                        throw new Exception("ALTERR_CTRLMANAGER_011");
                    }

                    if (retentionOperationResult.DeletedVms != null)
                    {
                        // The parameters are cast to FreeSpaceWizardParameters unchecked, and a
                        // failed cast is caught by the outer handler. Retention sets no updated
                        // flags, so the method returns at the null check below.
                        this.GetUpdatedResetFlagsAfterFreeSpaceWizard((FreeSpaceWizardParameters)operationParameters,
                            retentionOperationResult.DeletedVms);
                    }
                }

                // A result that reports no updated flags ends the call without opening a unit of
                // work or sending callbacks.
                if (updatedResetFlags == null)
                {
                    return;
                }

                List<ResetParametersBrief> callback = new List<ResetParametersBrief>();
                using (var uow = config.GetConfigUow(false))
                {
                    // Null entries are skipped. A flag adds callback entries only if it requires a
                    // reset and SetResetFlag changed at least one row. Each such flag adds every
                    // reset-required VM at the location, so two qualifying flags list the same VMs
                    // twice.
                    foreach (var resetflag in updatedResetFlags.Where(updatedResetFlag => updatedResetFlag != null))
                    {
                        var count = SetResetFlag(uow, resetflag);
                        if (resetflag.ResetRequired && count > 0)
                        {
                            foreach (var vm in uow.ResetFlags.GetResetRequiredVms(backupLocationUsed.ID))
                            {
                                callback.Add(new ResetParametersBrief()
                                {
                                    HostId = vm.HostId,
                                    HostType = vm.HostType,
                                    HostName = vm.HostName,
                                    VirtualMachineDbId = vm.VirtualMachineDbId,
                                    VmName = vm.VirtualMachineName,
                                    ResetLocationBase = backupLocationUsed,
                                    ResetBackupReason = (int)vm.ResetRequiredReason,
                                    IsPrimary = jobOperationType == JobOperationType.Backup,
                                    VirtualMachineSystemId = vm.VirtualMachineSystemId,
                                    ClusterId = vm.ClusterId
                                });
                            }
                        }
                    }
                    // All flag changes are saved together once the loop ends. A failure before or
                    // during the save skips the callback below.
                    uow.SaveChanges();
                }

                
                    
                // The callback is sent only after the unit of work is saved and disposed, so
                // consoles are told about resets that were stored.
                SendResetNotifications(callback);
                
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName
                    ,MethodBase.GetCurrentMethod().Name)
                    , ex);
            }

           
        }

        /// <summary>
        /// Applies one reset flag and returns the number of rows it changed, which decides whether
        /// callbacks are built. A RepositoryChange flag updates every row for the backup location,
        /// GetStartedTransition updates every row for the realm, and any other reason upserts the
        /// single flag.
        /// </summary>
        private static int SetResetFlag(IConfigUow uow, ResetFlag resetFlag)
        {
            // Update Reset Required for entire repository
            if (resetFlag.ResetRequiredReason == ResetBackupReason.RepositoryChange)
            {
                return uow.ResetFlags.UpdateResetRequiredByLocationId(resetFlag.BackupLocationId,
                    (int)resetFlag.ResetRequiredReason);
            }
            // Update Reset Required for entire realm
            if (resetFlag.ResetRequiredReason == ResetBackupReason.GetStartedTransition)
            {
                // A realm id equal to Guid.Empty's string form updates nothing and returns 0, so
                // no callback entries follow for that flag.
                return resetFlag.RealmId != Guid.Empty.ToString()
                    ? uow.ResetFlags.UpdateResetRequiredByRealmId(resetFlag.RealmId,
                        (int)resetFlag.ResetRequiredReason)
                    : 0;
            }

            return uow.ResetFlags.Upsert(resetFlag);
        }

        /// <summary>
        /// Stores the VSS agent status reported by a backup for the VM. Non-Backup jobs, an empty
        /// VM id and an Unknown status leave the config untouched; the last two are traced.
        /// </summary>
        public void UpdateVmState(JobOperationType jobOperationType, BaseOperationResult operationResult, string virtualMachineDbId)
        {
            if (jobOperationType != JobOperationType.Backup)
            {
                return;
            }

            var callTag = logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name);
            try
            {
                var backupOperationResult = operationResult as BackupOperationResult;
                if (backupOperationResult == null)
                {
                    // A result of the wrong type is thrown and caught at the end of this method,
                    // which traces it as a failed status update.
                    throw new Exception("ALTERR_CTRLMANAGER_006");
                }

                if (string.IsNullOrEmpty(virtualMachineDbId))
                {
                    logProvider.Trace(callTag, "Won't update VSS Agent Status because vm details are empty");
                }
                else if (backupOperationResult.VssAgentStatus == VssAgentStatus.Unknown)
                {
                    logProvider.Trace(callTag, "Won't update VSS Agent Status because it is set as Unknown");
                }
                else
                {
                    logProvider.Trace(callTag, string.Format("Setting vssAgentStatus to {0} for VM DB ID {1}",
                        backupOperationResult.VssAgentStatus, virtualMachineDbId));

                    // The status update and SaveChanges share one unit of work, which is disposed
                    // right after the save.
                    using (var uow = config.GetConfigUow(false))
                    {
                        uow.VirtualMachines.UpdateVirtualMachineAgentStatus(virtualMachineDbId,
                            backupOperationResult.VssAgentStatus);
                        uow.SaveChanges();
                    }

                    logProvider.Trace(callTag, "Updated VSS Agent Status");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(callTag, "Failed to update VSS Agent Status", ex);
            }
        }

        /// <summary>
        /// Asks the notification provider to queue a notification for the job and passes the logger
        /// along. Any exception is traced, not rethrown, so callers such as
        /// HandleReplicationMilestoneJobs continue.
        /// </summary>
        public void SendNotifications(Job job)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName
                , MethodBase.GetCurrentMethod().Name);

            try
            {
                logProvider.Trace(callTag,
                    $"Job with ID {job.ID} is ready. Instruct Notifications Provider to queue a notification for this job");
                notificationProvider.SendNotificationForJob(job, logProvider);
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {job.ID} is ready. Instruct Notifications Provider to queue a notification for this job. ERROR",
                    ex);
            }
        }

        /// <summary>
        /// Sends four chart updates for a finished operation, each in its own try block, so a
        /// failure in one is traced and the rest still run.
        /// </summary>
        public void UpdateCharts(string jobId, TriggerType jobTriggerType, JobOperationType operationType, BaseOperationResult operationResult, Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName
                , MethodBase.GetCurrentMethod().Name);

            logProvider.Trace(
                callTag,
                $"Job with ID {jobId} is ready. Instruct Charts Provider v7 to update record in Charts tables. " +
                "Do NOT remove Job from JobGroup that is currently being processed.");

            try
            {
                this.chartsProvider.UpdateBackupFolderSize(operationType, operationResult, operationRetrospective, operationDateTime);
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct Charts Provider v7 to update record in UpdateBackupFolderSize tables. ERROR",
                    ex);
            }

            try
            {
                this.chartsProvider.UpdateDataTransferred(operationType, operationResult, operationRetrospective, operationDateTime, clusterId, virtualMachineSystemId);
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct Charts Provider v7 to update record in UpdateDataTransferred tables. ERROR",
                    ex);
            }

            try
            {
                this.chartsProvider.UpdateProtectedVmDataSize(operationType, operationResult, operationRetrospective, operationDateTime, clusterId, virtualMachineSystemId);
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct Charts Provider v7 to update record in UpdateProtectedVmDataSize tables. ERROR",
                    ex);
            }

            try
            {
                // CdpSchedule-triggered jobs are left out of the duration data, while the other
                // three updates still apply to them.
                if (jobTriggerType != TriggerType.CdpSchedule)
                    this.chartsProvider.InsertDurationRange(operationType, operationResult, operationRetrospective, operationDateTime, clusterId, virtualMachineSystemId);
                else
                    logProvider.Trace(callTag, $"CDP Job with ID {jobId} will not be added to duration data.");
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct Charts Provider v7 to update record in UpdateDurationRange tables. ERROR",
                    ex);
            }
        }

        /// <summary>
        /// Sends three storage billing updates, each guarded on its own so one failure does not
        /// stop the others.
        /// </summary>
        public void UpdateStorageBilling(string jobId, TriggerType jobTriggerType, JobOperationType operationType, BaseOperationResult operationResult, Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName
                , MethodBase.GetCurrentMethod().Name);

            logProvider.Trace(
                callTag,
                $"Job with ID {jobId} is ready. Instruct Storage Billing Provider v7 to update record in Storage Billing tables. " +
                "Do NOT remove Job from JobGroup that is currently being processed.");

            // One UTC tick value is taken once and passed to all three updates, so the rows from
            // one job share the same creation stamp.
            long createdAt = DateTime.UtcNow.Ticks;

            try
            {
                this.storageBillingProvider.UpdateProtectedVmDataSizeAfterRetention(operationType, operationResult,
                    createdAt);
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct Storage Billing Provider v7 to update record in UpdateProtectedVmDataSizeAfterRetention tables. ERROR",
                    ex);
            }

            try
            {
                this.storageBillingProvider.UpdateBackupFolderSize(
                    operationType,
                    operationResult,
                    operationRetrospective,
                    operationDateTime,
                    createdAt);
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct Storage Billing Provider v7 to update record in UpdateBackupFolderSize tables. ERROR",
                    ex);
            }

            try
            {
                this.storageBillingProvider.UpdateProtectedVmDataSize(
                    operationType,
                    operationResult,
                    operationRetrospective,
                    operationDateTime,
                    clusterId,
                    virtualMachineSystemId,
                    createdAt);
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct Storage Billing Provider v7 to update record in UpdateProtectedVmDataSize tables. ERROR",
                    ex);
            }
        }

        /// <summary>
        /// After a Backup or OffsiteCopy run, marks archived jobs as deleted for the host, VM and
        /// target location according to the retention results. Other operation types do nothing,
        /// and any exception, including a failed cast of the result or retrospective, is traced.
        /// </summary>
        public void Retention(string jobId, string hostId, string virtualMachineSystemId, JobOperationType operationType,
            BaseOperationResult operationResult, Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.BaseOperationRetrospective operationRetrospective)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName
                , MethodBase.GetCurrentMethod().Name);

            try
            {
                if (operationType == JobOperationType.Backup || operationType == JobOperationType.OffsiteCopy)
                {
                    // The result and retrospective are cast by operation type. Backup uses
                    // BackupOperationResult with BackedUpToLocation, and OffsiteCopy uses
                    // OffsiteCopyOperationResult with CopiedToLocation.
                    var retentionResults = operationType == JobOperationType.Backup
                        ? ((BackupOperationResult)operationResult).RetentionResults
                        : ((OffsiteCopyOperationResult)operationResult).RetentionResults;
                    if (retentionResults != null)
                    {
                        foreach (RetentionResults retentionResult in retentionResults)
                        {
                            DateTime max = DateTime.MinValue;
                            // The newest kept timestamp is computed only when no entry carries the
                            // DateTime.MaxValue date marker; otherwise max stays
                            // DateTime.MinValue. Backups compare VersionTimestamp and offsite
                            // copies compare OperationTimestamp.
                            if (retentionResult.MaintainedBackupHistoryEntries.All((x =>
                            {
                                return x.OperationTimestamp.Date != DateTime.MaxValue.Date;
                            })))
                            {
                                // For example, kept backup versions at 10:00 and 14:00 give max =
                                // 14:00, and jobs older than that are then marked deleted.
                                foreach (var version in retentionResult.MaintainedBackupHistoryEntries.Select(x => operationType == JobOperationType.Backup ? x.VersionTimestamp : x.OperationTimestamp))
                                {
                                    if (version > max)
                                    {
                                        max = version;
                                    }
                                }
                            }
                            
                            // Entries are walked in order. Each marker entry triggers a mark using
                            // its own VersionTimestamp, and the first non-marker entry triggers
                            // one mark using max and then stops the loop.
                            foreach (BackupHistory maintainedBackupHistory in retentionResult.MaintainedBackupHistoryEntries)
                            {
                                //Check if StartFromScratch is present in retentionResults
                                if (maintainedBackupHistory.OperationTimestamp.Date == DateTime.MaxValue.Date)
                                {
                                    logProvider.Trace(callTag, "Marking all jobs as deleted due to Start From Scratch");
                                    //Mark all jobs as deleted
                                    archivedJobProvider.MarkOlderJobsAsDeleted(
                                        new HostVmBackupLocationIdentifier()
                                        {
                                            HostId = hostId,
                                            VirtualMachineSystemId = virtualMachineSystemId,
                                            LocationId = operationType == JobOperationType.Backup
                                                ? ((BackupRetrospective)operationRetrospective).BackedUpToLocation.ID
                                                : ((OffsiteCopyRetrospective)operationRetrospective).CopiedToLocation
                                                    .ID
                                        }, operationType, maintainedBackupHistory.VersionTimestamp, true);
                                }
                                else
                                {
                                    logProvider.Trace(callTag, string.Format("Marking all jobs older than {0} as deleted due to Start From Scratch", max));
                                    archivedJobProvider.MarkOlderJobsAsDeleted(
                                        new HostVmBackupLocationIdentifier()
                                        {
                                            HostId = hostId,
                                            VirtualMachineSystemId = virtualMachineSystemId,
                                            LocationId = operationType == JobOperationType.Backup
                                                ? ((BackupRetrospective)operationRetrospective).BackedUpToLocation.ID
                                                : ((OffsiteCopyRetrospective)operationRetrospective).CopiedToLocation
                                                    .ID
                                        }, operationType, max, true);
                                    // Leaving the loop here means at most one max-based mark per
                                    // retention result, however many non-marker entries it holds.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    callTag,
                    $"Job with ID {jobId} is ready. Instruct ArchivedJob Provider to mark record as deleted in ArchivedJob table failed. ERROR",
                    ex);
            }
        }

        /// <summary>
        /// Deletes the job's entry from the activity state store. The nested usings dispose the
        /// unit of work before the context, and any failure is traced.
        /// </summary>
        public void RemoveReadyJobFromActivity(string jobId)
        {
            try
            {
                using (var state = activityStateDatabase.DbContext)
                {
                    using (var stateUow = state.Object.CreateUnitOfWork(false))
                    {
                        stateUow.ActivityState.Delete(jobId);
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "Failed to Remove finished job from the activity list", ex);
            }
        }

        /// <summary>
        /// Queues a JobReady callback carrying only the job id. A full queue or no connected
        /// console gives a false return, which is traced together with any exception.
        /// </summary>
        public void ReadyJobUiCallback(string jobId)
        {
            try
            {
                //Add Arg to Callback queue
                if (!callbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.JobReady
                        , new List<JobReadyCallback> { new JobReadyCallback(jobId) })))
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Failed to send the Job Ready callback to the UI.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "Failed to send the Job Ready callback to the UI", ex);
            }
        }
        
        /// <summary>
        /// Pushes interim values of a running or finished job into the VM summary and, when the
        /// portal is active, triggers an infrastructure send. Jobs without a start time are skipped
        /// without a trace.
        /// </summary>
        public void UpdateVirtualMachineSummaryInterim(InterimJobValues job)
        {
            try
            {
                if (!job.TimeStarted.HasValue)
                {
                    return;
                }

                // The operation type arrives as a raw value and is cast to JobOperationType. The
                // argument true is passed as is to the provider's no-lock update.
                virtualMachineSummaryProvider.UpdateLastOperationDetailsNoLock(job.VirtualMachineDbId, job.JobId, (JobOperationType)job.OperationType,
                    job.JobResult, job.HasWarnings, job.TimeStarted.Value, job.TotalLatestSize,
                    job.TotalSize, job.OriginalSizeProcessed, job.TreatedSizeProcessed, job.TotalVmSourceSize, job.TotalDuration, true, job.BackupLocationPoolId);

                // Only a positive ActiveMode triggers the portal send. The call's name suggests it
                // does not wait for the send to finish.
                if (this.mspProvider.ActiveMode > 0)
                {
                    this.mspProvider.SafePortalSendInfrastructureAsync(false);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName,
                    MethodBase.GetCurrentMethod().Name), "Job with ID " + job.JobId + " Failed to Update Virtual Machine Summary", ex);
            }
        }

        /// <summary>
        /// For a started Backup with the RunOnceReplication sub-type, derives the replication job
        /// from interim values. It then updates the replication summary, moves error history to it,
        /// and adds a chart row, all under the derived job id.
        /// </summary>
        public void UpdateReplicationSummaryInterim(InterimJobValues job)
        {
            try
            {
                if (job.TimeStarted.HasValue && (JobOperationType)job.OperationType == JobOperationType.Backup &&
                    (JobSubOperationType)job.JobSubOperationType == JobSubOperationType.RunOnceReplication)
                {
                    var replicationJob = job.ToReplicationJob();
                    // The last argument tells the summary whether the replication response flags
                    // include Removed.
                    replicationSummary.UpdateInterimLastOperationDetails(replicationJob.VirtualMachineDbId, replicationJob.JobId,
                        job.TimeStarted.Value, replicationJob.JobResult, replicationJob.ReplicationResponseFlags.HasFlag(ReplicationResponseFlags.Removed));

                    // Interim replication errors are always moved as the Milestone backup type,
                    // unlike HandleReplicationMilestoneJobs, which takes the type from the backup
                    // result.
                    this.UpdateReplicationErrorHistory(job.JobId, replicationJob.JobId,
                        replicationJob.JobResult, CdpBackupType.Milestone);

                    chartsProvider.InsertChartsJobHistory(
                        replicationJob.VirtualMachineDbId,
                        replicationJob.JobId,
                        (JobOperationType)replicationJob.OperationType,
                        (JobSubOperationType)replicationJob.JobSubOperationType,
                        replicationJob.JobResult,
                        replicationJob.HasWarnings,
                        replicationJob.TimeStarted,
                        replicationJob.TotalDuration, 0);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName,
                    MethodBase.GetCurrentMethod().Name), "Job with ID " + job.JobId + " Failed to Update Replication Summary", ex);
            }
        }

        /// <summary>
        /// Queues one Reset callback holding all collected entries. A null or empty list queues
        /// nothing, and the queue's return value is not checked.
        /// </summary>
        private void SendResetNotifications(List<ResetParametersBrief> callback)
        {
            try
            {
                if ((callback == null) || (callback.Count == 0))
                {
                    return;
                }

                callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.Reset,callback));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// After a Backup whose result flags NegativeConcurrencyChanged, sets a host's
        /// MaxConcurrency to -1 when it is above 1 and returns true. Every other case, and any
        /// exception, returns false.
        /// </summary>
        public bool SetMaxConcurrency(JobOperationType operationType, string hostId, BaseOperationResult operationResult)
        {
            string callTag = logProvider.GetTypeMethodLabel(GetType().FullName
                , MethodBase.GetCurrentMethod().Name);

            try
            {
                // Unset the Negative Host Concurrency if its Backup Job
                if (operationType == JobOperationType.Backup &&
                    operationResult.PostOperationFlag.HasFlag(BaseOperationResult.PostOperationFlags
                        .NegativeConcurrencyChanged))
                {
                    Host host;
                    // The host is read in one unit of work, and a separate one is opened for the
                    // write only when a change is needed.
                    using (var uow = this.config.GetConfigUow(true))
                    {
                        host = uow.Hosts.GetHostDetailsOnly(hostId, false);
                    }

                    // For example, a host at MaxConcurrency 4 is set to -1 and the method returns
                    // true. A host at 1, or already at -1, is left as is and the method returns
                    // false.
                    if (host.MaxConcurrency > 1)
                    {
                        using (var uow = this.config.GetConfigUow(false))
                        {
                            uow.Hosts.SetMaxConcurrency(hostId, -1);
                            uow.SaveChanges();
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(callTag, "Failed to set MAX Concurrency for Host ID: " + hostId, ex);
            }

            return false;
        }

        /// <summary>
        /// Sends the archived job, and the replication job when its id is given, to the portal as
        /// operation history, then sends a free-space alert for the main job. Lookup and portal
        /// exceptions are not caught here.
        /// </summary>
        public void UpdateCmc(string jobId, string replicationJobId = "")
        {
            List<ArchivedJob> archivedJobs = new List<ArchivedJob>();
            ArchivedJob archivedJob = this.archivedJobProvider.GetByJobId(jobId);
            archivedJobs.Add(archivedJob);

            // An empty id, which is the default and what InsertJobHistory returns when there is no
            // replication half, adds no second lookup.
            if (!string.IsNullOrEmpty(replicationJobId))
            {
                archivedJobs.Add(this.archivedJobProvider.GetByJobId(replicationJobId));
            }

            if (archivedJobs.Any())
            {
                this.mspProvider.SafePortalAddOpeartionHistory(archivedJobs);
            }

            // The free-space alert is sent only for the main job and only when its archived record
            // was found.
            if (archivedJob != null)
            {
                this.mspProvider.SafePortalAddFreeSpaceAlert(archivedJob);
            }
        }

        /// <summary>
        /// After a successful user-scheduled sandbox restore, saves one restore record for each
        /// sandbox restore setting of the VM with a positive AutoDelayDays. Each record lists the
        /// restored files so they can be removed later. Other jobs do nothing, and exceptions are
        /// not caught.
        /// </summary>
        public void AddSuccessfulSandboxRestoreToConfig(Job job)
        {
            if (job.JobType.OperationType == JobOperationType.SandboxRestore
                && job.JobType.SubOperationType == JobSubOperationType.Any
                && job.OperationResult.JobResult == BaseResult.Success
                && job.TriggerType == TriggerType.UserSchedule)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "Completed successful operation is a sandbox restore. Adding state to ConfigDB");

                // Parameters and retrospective are cast directly, so a job of this type with other
                // parameter or retrospective types throws to the caller.
                RestoreParameters restoreParameters = (RestoreParameters)job.OperationParameters;
                List<SandboxRestoreSetting> SandboxRestoreSettings;
                // Settings are read into a list before the unit of work is disposed, because the
                // loop below runs after it closes.
                using (var uow = this.config.GetConfigUow(true))
                {
                    SandboxRestoreSettings = uow.SandboxRestoreSettings.GetByVirtualMachineDbId(job.VirtualMachineDbId).ToList();
                }

                foreach (SandboxRestoreSetting SandboxRestoreSetting in SandboxRestoreSettings)
                {
                    if (SandboxRestoreSetting != null && SandboxRestoreSetting.AutoDelayDays > 0)
                    {
                        var restoredVmDetails = (RestoreRetrospective)job.OperationRetrospective;
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                  $"Sandbox Restore Settings with ID: {SandboxRestoreSetting.ID} " +
                                  $"and AutoDelayDays of {SandboxRestoreSetting.AutoDelayDays} retrieved");
                        List<SuccessfulSandboxRestoreFile> files = new List<SuccessfulSandboxRestoreFile>();
                        if (restoredVmDetails.RestoreDestinationFiles != null)
                        {
                            foreach (string file in restoredVmDetails.RestoreDestinationFiles)
                            {
                                files.Add(new SuccessfulSandboxRestoreFile()
                                {
                                    FilePath = file
                                });
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Added Sandbox Restore File: " + file);
                            }
                        }

                        this.successfulSandboxRestoreProvider.Insert(new SuccessfulSandboxRestore()
                        {
                            RestoreToHostId = restoreParameters.RestoreToHost.ID,
                            RestoredVirtualMachineName = restoreParameters.NewRestoreVmName,
                            RestoredVirtualMachineSystemId = restoredVmDetails.RestoredVirtualMachineSystemId,
                            SandboxRestoreTime = DateTime.Now,
                            DeleteAt = DateTime.Now.AddDays(SandboxRestoreSetting.AutoDelayDays),
                            Deleted = false,
                            Files = files
                        });

                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Successful Sandbox Restore saved to ConfigDB");
                    }
                }
            }
        }

        /// <summary>
        /// Reports SPLA usage to the portal for a successful backup when the host's license is SPLA
        /// or SPLA2. Missing license key ids and unknown licenses end the call quietly, and
        /// failures are logged through Tracer.
        /// </summary>
        public void AddSplaUsage(JobOperationType jobOperationType, BaseResult jobResult,
            string hostId, string clusterId, string virtualMachineSystemId, string vmName)
        {
            try
            {
                if (jobOperationType == JobOperationType.Backup && jobResult == BaseResult.Success)
                {
                    // The infrastructure path is fetched before the license checks, so it is built
                    // even when no usage is sent.
                    var path = this.virtualMachineSummaryProvider.GetVirtualMachineInfrastructure(
                        new ClusterHostIdentifier
                        {
                            HostId = hostId,
                            ClusterId = clusterId
                        }).ToList();
                    {
                        using (var uow = this.config.GetConfigUow(true))
                        {
                            var host = uow.Hosts.GetHostDetailsOnly(hostId, false);
                            if (string.IsNullOrWhiteSpace(host.LicenseKeyId))
                            {
                                return;
                            }

                            var details = uow.Licenses.Get(host.LicenseKeyId, false);
                            if (details != null)
                            {
                                if (details.Spla || details.Spla2)
                                {
                                    this.mspProvider.PortalAddSplaUsage(new Contracts.Data.SPLA2.SplaUsage()
                                    {
                                        HypervisorType = host.HostType,
                                        Year = DateTime.UtcNow.Year,
                                        Month = DateTime.UtcNow.Month,
                                        VmSystemId = virtualMachineSystemId,
                                        ClusterId = clusterId,
                                        VmName = vmName,
                                        VmPath = Environment.MachineName + "|^|" + string.Join("|^|", path.Select(x => x.Label).ToArray())
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Info("Failed to send Spla Usage: " + hostId, ex,
                    this, nameof(AddSplaUsage));
            }
        }

        /// <summary>
        /// When the result flags VmMoved, asks the locator where the VM now runs and returns that
        /// host if it differs from hostId. Otherwise, and on any exception, it returns null, so
        /// null means "no move to act on".
        /// </summary>
        public IHost GetNodeWhereVmIsRunningAndUpdate(BaseOperationResult operationResult, string hostId,
            string virtualMachineSystemId, string virtualMachineDatabaseId)
        {
            try
            {
                if (operationResult.PostOperationFlag.HasFlag(BaseOperationResult.PostOperationFlags.VmMoved))
                {
                    //Find host where VM is running
                    HostBase foundOnHost = virtualMachineLocatorProvider.GetNodeWhereVmIsRunning(hostId,
                        virtualMachineSystemId, virtualMachineDatabaseId, true);

                    // A locator answer naming the same host counts as not moved and gives null.
                    if (foundOnHost.ID != hostId)
                    {
                        return foundOnHost;
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name), "VM Wasn't found", ex);
            }

            return null;
        }

        /// <summary>
        /// Deletes the reset flag of each VM the free-space wizard removed at the wizard's backup
        /// location and saves once. A null or empty list opens no unit of work, and failures are
        /// logged through Tracer.
        /// </summary>
        private void GetUpdatedResetFlagsAfterFreeSpaceWizard(FreeSpaceWizardParameters operationParameters, List<ClusterVmIdentifier> deletedVms)
        {
            try
            {
                if ((deletedVms != null) && (deletedVms.Any()))
                {
                    using (var uow = config.GetConfigUow(false))
                    {
                        foreach (var clusterVmId in deletedVms)
                        {
                            uow.ResetFlags.Delete(clusterVmId, operationParameters.BackupLocation.ID);
                        }
                        uow.SaveChanges();
                    }
                }
            }
            catch(Exception ex)
            {
                Tracer.Info("Failed to set retention configuration data", ex,
                    this, nameof(GetUpdatedResetFlagsAfterFreeSpaceWizard));
            }
        }

        /// <summary>
        /// Marks each given master encryption key value as used and saves once after all updates.
        /// The local named config is the unit of work, not the field. Null or no arguments open
        /// nothing, and exceptions reach the caller.
        /// </summary>
        public void UpdateEncKeyLastUsed(params string[] passwords)
        {
            if(passwords != null && passwords.Any())
            {
                using (var config = this.config.GetConfigUow(false))
                {
                    foreach (string password in passwords)
                    {
                        config.MasterEncryptionKeys.UpdateLastUsed(password);
                    }
                    config.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Reads the retention cleanup options on each call and has the config delete master
        /// encryption keys older than their retention period, then saves. Exceptions reach the
        /// caller.
        /// </summary>
        public void DeleteMasterEncKeysIfRetentionPeriodExceeded()
        {
            IRetentionCleanupControllerOptions opts =
                this.optionsManager.GetOption<IRetentionCleanupControllerOptions>();

            using (var config = this.config.GetConfigUow(false))
            {
                config.MasterEncryptionKeys.DeleteStaleKeys(opts.MasterEncKeyRetentionPeriod);
                config.SaveChanges();
            }
        }

        #endregion
    }
}
