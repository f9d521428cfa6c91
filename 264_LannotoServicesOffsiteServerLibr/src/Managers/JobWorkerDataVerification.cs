/*
 * Schedules and runs background data verification jobs, one at a time, for the configured backup
 * locations. UpdateWorkerDetails loads the verification setting and keeps a per-location table of
 * last start time, last result and manual-abort flag, and Begin starts two timers. Every 10
 * seconds the queue timer, when nothing is running, the parent has no jobs and the time window
 * allows, picks a location; ProcessDataVerificationForLocation then builds a job, registers its
 * dedup auth token and starts an operation controller. Every 5 seconds the abort timer stops that
 * job when other work appears or the window closes. The controller's ready event records the
 * result, cleans up and at once checks the queue again.
 */
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Common.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Timers;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.Controllers;
    using Lannoto.Contracts.OffsiteServer.Interfaces;
    using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
    using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
    using Lannoto.Resources.Strings;

    /// <summary>
    /// Acts as the job worker for automatic data verification. The file-transfer and bus-transfer
    /// members required by its interfaces throw NotSupportedException, and ProcessInstruction acts
    /// on a single instruction type.
    /// </summary>
    public class JobWorkerDataVerification : IJobWorker, IFileTransferOperationController, IBusTransferOperationController, IInstructionOperationController
    {
        public string SessionId { get; }

        /// <summary>
        /// Location ID requested through ProcessInstruction. The queue timer consumes it once and
        /// clears it whether or not the ID is still in the table; while it is set, the 10-minute
        /// wait after the last job is skipped.
        /// </summary>
        private string backupLocationIdToScan;

        /// <summary>
        /// Per-location state keyed by backup location ID. UpdateWorkerDetails rebuilds it and
        /// UpdateStatus updates it, and the dictionary object itself serves as the lock for each
        /// read and write in this class.
        /// </summary>
        private readonly Dictionary<string, BackupLocationDataVerificationDetails> backupLocationDataVerificationDetailsList;

        private readonly IOffsiteServerProviderFactory providerFactory;

        private readonly ILogProvider logProvider;

        /// <summary>
        /// Controller of the single running verification job, or null when idle. The queue timer
        /// starts nothing while it is set, and the abort timer and the status methods act only on
        /// it.
        /// </summary>
        private IOperationController activeOperationController;

        private readonly Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider configurationProvider;

        private readonly IJobManager jobManagerParent;

        private readonly string typeName;

        /// <summary>
        /// Drives MonitorQueueTimerElapsed. Its interval and handler are set in the constructor,
        /// and it stays disabled until Begin.
        /// </summary>
        private readonly Timer monitorQueue = new Timer();

        /// <summary>
        /// Drives MonitorAbortTimerElapsed. It is configured in the constructor and enabled only by
        /// Begin.
        /// </summary>
        private readonly Timer monitorAbort = new Timer();

        /// <summary>
        /// Minimum gap, in minutes, between the parent's last completion time and an automatic
        /// start. A requested location or the override skips it.
        /// </summary>
        private const int MinutesBeforeOpCanStart = 10;

        /// <summary>
        /// Serializes both timer handlers and UpdateWorkerDetails, so a start decision, an abort
        /// decision and a reload never overlap. Where the table lock is also held, this one is
        /// taken first.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Loaded by UpdateWorkerDetails. When it is null or disabled, both timers return without
        /// acting; its window times and day count shape each job.
        /// </summary>
        private Lannoto.Contracts.Data.Config.DataVerificationSetting dataVerificationSetting;

        /// <summary>
        /// Subscriptions to the running controller's events. They are disposed when the controller
        /// reports ready or when starting fails.
        /// </summary>
        private IDisposable jobStartedSubscription;

        private IDisposable jobReadySubscription;

        private IDisposable messageSubscription;

        public JobWorkerDataVerification(IOffsiteServerProviderFactory providerFactory, IJobManager jobManagerParent)
        {
            this.providerFactory = providerFactory;
            this.logProvider = providerFactory.DefaultLogger;
            this.jobManagerParent = jobManagerParent;
            typeName = GetType().FullName;
            // Read for the override flag, and passed along when the dedup admin client is created
            // for auth tokens.
            configurationProvider = providerFactory.DedupProvider.CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logProvider);

            // System.Timers.Timer raises Elapsed on thread-pool threads, so each handler takes
            // lockObject to run one at a time.
            monitorQueue.Interval = 10000;
            monitorQueue.Enabled = false;
            monitorQueue.Elapsed += MonitorQueueTimerElapsed;

            monitorAbort.Interval = 5000;
            monitorAbort.Enabled = false;
            monitorAbort.Elapsed += MonitorAbortTimerElapsed;

            backupLocationDataVerificationDetailsList = new Dictionary<string, BackupLocationDataVerificationDetails>();

            // Loads the setting and location table right away, so the first queue tick has data to
            // choose from.
            UpdateWorkerDetails();
        }

        #region Refresh and Trigger Methods

        /// <summary>
        /// Stops the running verification job if any non-verification job shows up in the parent's
        /// list or the current UTC time has left the configured window. Abort only signals the
        /// controller; the job ends through the ready event, which clears
        /// activeOperationController.
        /// </summary>
        private void MonitorAbortTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (lockObject)
            {
                try
                {
                    if (activeOperationController == null)
                    {
                        return;
                    }

                    // If the setting was disabled by a reload while a job runs, the job is not
                    // aborted here and is left to finish.
                    if (dataVerificationSetting == null || !dataVerificationSetting.DataVerificationSettingEnabled)
                    {
                        return;
                    }

                    // Example: a backup job queued in the parent manager makes Any true, so
                    // verification yields to it on the next 5-second tick.
                    if (jobManagerParent.GetJobList().Any(job => job.JobType.OperationType != Contracts.Data.Jobs.JobOperationType.DataVerification))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "There are pending job groups - Abort data Verification Job");

                        Abort(activeOperationController.Job);
                    }

                    else if (IsCurrentTimeOutsideTimeWindow())
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Time is not within time window anymore - Abort Data Verification Job");

                        Abort(activeOperationController.Job);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed so the timer keeps firing on later
                    // ticks.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Exception while monitoring aborts", ex);
                }
            }
        }

        /// <summary>
        /// Decides whether to start a job and for which location. It returns early unless the
        /// worker is idle, verification is enabled, the parent has no jobs and the window allows. A
        /// requested location wins. Otherwise locations are scanned oldest start first in four
        /// passes: aborted, never attempted, completed, failed. At most one job starts per call.
        /// </summary>
        private void MonitorQueueTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (lockObject)
            {
                try
                {
                    if (activeOperationController != null)
                    {
                        return;
                    }

                    // Any job in the parent's list, verification or not, blocks a start, whereas
                    // the abort timer reacts only to non-verification jobs.
                    if (dataVerificationSetting == null || !dataVerificationSetting.DataVerificationSettingEnabled || jobManagerParent.GetJobList().Any())
                    {
                        return;
                    }

                    // Outside the window nothing starts, and the abort timer stops any job that
                    // runs past the window's end.
                    if (IsCurrentTimeOutsideTimeWindow())
                    {
                        return;
                    }

                    // Read once per tick so all checks below see the same value. When true, it
                    // bypasses the 10-minute wait, the 24-hour gaps and the manual-abort hold.
                    bool overrideRunDataVerification = configurationProvider.OverrideRunDataVerification;
                    if (overrideRunDataVerification)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Data Verification Override File Detected");
                    }

                    lock (backupLocationDataVerificationDetailsList)
                    {
                        // An empty table means verification is disabled or no eligible backup
                        // locations are configured.
                        if (!backupLocationDataVerificationDetailsList.Any())
                        {
                            return;
                        }

                        // start if previously not started and has been atleast 10 minutes (MinutesBeforeOpCanStart) since the last job group ended or if the location has been updated from the backup definition
                        if (string.IsNullOrEmpty(backupLocationIdToScan))
                        {
                            // Example: a last completion 4 minutes ago gives 4 <= 10, so nothing
                            // starts this tick; at 10.5 minutes scheduling continues. Begin sets
                            // this time to now, so the first automatic start comes about 10
                            // minutes after Begin.
                            TimeSpan sinceLastEnd = DateTime.UtcNow.Subtract(jobManagerParent.GetLastCompletionTime());
                            if (sinceLastEnd.TotalMinutes <= MinutesBeforeOpCanStart && !overrideRunDataVerification)
                            {
                                return;
                            }
                        }

                        // check if received a job group for a backup location, which was to be processed first
                        if (!string.IsNullOrEmpty(backupLocationIdToScan))
                        {
                            // The requested ID is cleared in both branches so an unknown ID is not
                            // retried on every tick. The lookup uses the dictionary's default
                            // case-sensitive key comparison.
                            if (backupLocationDataVerificationDetailsList.TryGetValue(backupLocationIdToScan, out BackupLocationDataVerificationDetails backupLocationDataVerificationDetails))
                            {
                                backupLocationIdToScan = null;

                                ProcessDataVerificationForLocation(backupLocationDataVerificationDetails);

                                return;
                            }
                            else
                            {
                                backupLocationIdToScan = null;
                            }
                        }

                        // sort ascending by last started time
                        var backupLocationDataVerificationDetailsListSortedByLastRunDescending = backupLocationDataVerificationDetailsList.OrderBy(x => x.Value.LastStarted);

                        // previously aborted data verification locations
                        // check for locations, which were manually aborted
                        foreach (var backupLocationDataVerificationDetail in backupLocationDataVerificationDetailsListSortedByLastRunDescending)
                        {
                            BackupLocationDataVerificationDetails current = backupLocationDataVerificationDetail.Value;
                            // An aborted location is retried regardless of time since its last
                            // start unless it was aborted manually. Example: a manual abort whose
                            // run started 3 hours ago is skipped, while one that started 30 hours
                            // ago runs.
                            if (current.LastStatus == BaseResult.Aborted)
                            {
                                // skip if manually aborted, but last start was within 24 hours, check only if not an override
                                if (current.ManualAbort && !overrideRunDataVerification)
                                {
                                    TimeSpan timeSinceLastStart = DateTime.UtcNow.Subtract(current.LastStarted);
                                    if (timeSinceLastStart.TotalHours < 24)
                                    {
                                        continue;
                                    }
                                }

                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Processing the previously aborted backup location ID {backupLocationDataVerificationDetail.Key}");

                                ProcessDataVerificationForLocation(backupLocationDataVerificationDetail.Value);

                                return;
                            }
                        }

                        // data verification not processed for today
                        foreach (var backupLocationDataVerificationDetail in backupLocationDataVerificationDetailsListSortedByLastRunDescending)
                        {
                            BackupLocationDataVerificationDetails current = backupLocationDataVerificationDetail.Value;
                            // New entries carry LastStarted = default(DateTime), so their gap to
                            // now is far beyond 24 hours and they qualify at once. A location
                            // whose start threw keeps NoAttempt with a recent LastStarted and
                            // waits out the 24 hours.
                            if (current.LastStatus == BaseResult.NoAttempt)
                            {
                                TimeSpan timeSinceLastStart = DateTime.UtcNow.Subtract(current.LastStarted);
                                if (timeSinceLastStart.TotalHours >= 24 || overrideRunDataVerification)
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Processing backup location ID {backupLocationDataVerificationDetail.Key} for the first time");

                                    ProcessDataVerificationForLocation(backupLocationDataVerificationDetail.Value);

                                    return;
                                }
                            }
                        }

                        // previously successful data verification locations
                        foreach (var backupLocationDataVerificationDetail in backupLocationDataVerificationDetailsListSortedByLastRunDescending)
                        {
                            BackupLocationDataVerificationDetails current = backupLocationDataVerificationDetail.Value;
                            // Completed locations rerun only once 24 hours have passed since their
                            // last start, not since their end. Example: a run started 23.5 hours
                            // ago waits another half hour.
                            if (current.LastStatus == BaseResult.Completed)
                            {
                                TimeSpan timeSinceLastStart = DateTime.UtcNow.Subtract(current.LastStarted);
                                if (timeSinceLastStart.TotalHours >= 24 || overrideRunDataVerification)
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Processing the previously successful backup location ID {backupLocationDataVerificationDetail.Key}");

                                    ProcessDataVerificationForLocation(backupLocationDataVerificationDetail.Value);

                                    return;
                                }
                            }
                        }

                        // previously failed data verification locations
                        foreach (var backupLocationDataVerificationDetail in backupLocationDataVerificationDetailsListSortedByLastRunDescending)
                        {
                            BackupLocationDataVerificationDetails current = backupLocationDataVerificationDetail.Value;
                            // Failed locations come last, with the same 24-hour gap. Statuses
                            // matched by none of the passes, such as InProgress, are never chosen
                            // here.
                            if (current.LastStatus == BaseResult.Failed)
                            {
                                TimeSpan timeSinceLastStart = DateTime.UtcNow.Subtract(current.LastStarted);
                                if (timeSinceLastStart.TotalHours >= 24 || overrideRunDataVerification)
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Processing the previously failed backup location ID {backupLocationDataVerificationDetail.Key}");

                                    ProcessDataVerificationForLocation(backupLocationDataVerificationDetail.Value);

                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Exception while processing data verification", ex);
                }
            }
        }

        /// <summary>
        /// Creates, records and starts one verification job for the given location. The sync
        /// manager call both checks and claims the verification slot; if tasks are already active,
        /// nothing is created. Any exception after that releases the slot, drops the subscriptions
        /// and clears activeOperationController so a later tick can retry.
        /// </summary>
        private void ProcessDataVerificationForLocation(BackupLocationDataVerificationDetails backupLocationDataVerificationDetails)
        {
            if (providerFactory.JobWorkerSyncManager.IsActivatedAndActivateIfNot(null, ActiveJobCheckerType.DataVerification).JobHasActiveTasks)
            {
                return;
            }

            try
            {
                Job dataVerificationJob = new Job()
                {
                    ID = Guid.NewGuid().ToString(),
                    JobType = new JobType
                    {
                        OperationType = JobOperationType.DataVerification
                    }
                };

                // Network verification covering the configured number of days of backups at this
                // location. No VM details are supplied.
                var operationParameters = new DataVerificationParameters
                {
                    DataVerificationSelector = new DataVerificationSelector
                    {
                        BackupLocation = backupLocationDataVerificationDetails.BackupLocation,
                        DaysWorthOfBackups = dataVerificationSetting.DataVerificationDays,
                        VmDetails = null
                    },
                    DataVerificationType = DataVerificationMode.VerifyBackupsUsingNetwork,
                    RootFolderName = FileAndFolderNames.V7SBasePath
                };

                dataVerificationJob.OperationParameters = operationParameters;

                try
                {
                    // The archive and database writes are best-effort: a failure is logged and the
                    // job still starts.
                    providerFactory.ArchivedJobProvider.Insert(dataVerificationJob);

                    logProvider.Trace(typeName, $"Job ID: {dataVerificationJob.ID} inserted in Job Archive");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(typeName, $"Failed to insert Job ID: {dataVerificationJob.ID}", ex);
                }

                // insert information about this job group and dataset processed in data verification job database
                try
                {
                    providerFactory.DataVerificationDatabaseProvider.UpsertBackupLocationVerificationStatusJobDetails(dataVerificationJob);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(typeName, $"Failed to upsert backup location job details Job ID: {dataVerificationJob.ID}", ex);
                }

                activeOperationController = providerFactory.OperationControllerManager.GetOperationControllerInstance(this.logProvider, dataVerificationJob, false, "");

                // The casts require each controller event to be a BaseEventTrigger; an
                // InvalidCastException falls into the outer catch and returns the worker to idle.
                // Subscribing before Start lets events raised once Start runs reach this worker.
                jobStartedSubscription = ((BaseEventTrigger)activeOperationController.StartedEvent).Triggered.Subscribe(Controller_JobStartedEvent);
                jobReadySubscription = ((BaseEventTrigger)activeOperationController.ReadyEvent).Triggered.Subscribe(Controller_JobReadyEvent);
                messageSubscription = ((BaseEventTrigger)activeOperationController.MessageEvent).Triggered.Subscribe(Controller_MessageEvent);

                logProvider.Trace(typeName, $"Instruct the Operation Controller for Data Verification Job Group with ID {activeOperationController.Job.ID} to Start");

                // Set before Start and not reset in the catch, so a failed start still counts as a
                // start for the 24-hour checks.
                backupLocationDataVerificationDetails.LastStarted = DateTime.UtcNow;

                // A token registration failure is logged inside the helper and does not prevent
                // Start.
                AddAuthTokenToDedupServer(dataVerificationJob);
                activeOperationController.Start();

                logProvider.Trace(typeName, $"Job Group with ID {activeOperationController.Job.ID} started");
            }
            catch (Exception ex)
            {
                // Releases the slot claimed at the top and undoes the subscriptions, so the worker
                // returns to its idle state.
                providerFactory.JobWorkerSyncManager.Deactivate(null, ActiveJobCheckerType.DataVerification);
                jobStartedSubscription?.Dispose();
                jobReadySubscription?.Dispose();
                messageSubscription?.Dispose();
                activeOperationController = null;
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Something went wrong while processing data verification job for location: {backupLocationDataVerificationDetails.BackupLocation.ID}", ex);
            }
        }

        #endregion

        #region Public methods

        public event EventHandler ReadyEvent;

        /// <summary>
        /// Resets the parent's last completion time to now, which delays the first automatic start
        /// by MinutesBeforeOpCanStart, then enables both timers.
        /// </summary>
        public void Begin(bool async)
        {
            jobManagerParent.UpdateLastCompletionTime(DateTime.UtcNow);
            monitorQueue.Enabled = true;
            monitorQueue.Start();
            monitorAbort.Enabled = true;
            monitorAbort.Start();

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Start Monitoring Data Verification Queue");
        }

        /// <summary>
        /// Stops both timers but does not abort a running job; that job's ready event still arrives
        /// through the open subscriptions. Always returns null.
        /// </summary>
        public JobResultResponse End(bool async)
        {
            monitorQueue.Stop();
            monitorQueue.Enabled = false;
            monitorAbort.Stop();
            monitorAbort.Enabled = false;

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Stop Monitoring Data Verification Queue");

            return null;
        }

        /// <summary>
        /// Reports Successful with no job ID when idle, so an idle worker reads as healthy.
        /// JobReady calls this while the controller is still set, to get the finished job's status.
        /// </summary>
        public JobStatusResponse GetJobStatus()
        {
            if (activeOperationController == null)
            {
                return new JobStatusResponse { Status = OperationControllerStatus.Successful };
            }

            return new JobStatusResponse
            {
                JobId = activeOperationController.Job.ID,
                Status = activeOperationController.GetOperationStatus(),
                Progress = activeOperationController.GetProgress()
            };
        }

        /// <summary>
        /// Contains zero or one job: the one currently running.
        /// </summary>
        public List<Job> GetJobs()
        {
            var list = new List<Job>();

            if (activeOperationController != null)
            {
                list.Add(activeOperationController.Job);
            }

            return list;
        }

        /// <summary>
        /// Returns at most one entry, for the running job. The entry is hidden from the UI and
        /// marked REMOVEDFROMLIST when it is waiting, its job is cancelled, and it is not in the
        /// SHADOW_COPY sub-operation or has no progress.
        /// </summary>
        public List<ProgressContainer> GetProgress()
        {
            var list = new List<ProgressContainer>();

            if (activeOperationController != null)
            {
                var status = activeOperationController.GetOperationStatus();

                var progress = activeOperationController.GetProgress();

                list.Add(new ProgressContainer
                {
                    Job = activeOperationController.Job.ToSlim(),
                    Progress = progress,
                    Status = status,
                });
            }

            var removeList = list.Where(pc => (
                pc.Status == OperationControllerStatus.Waiting && ((pc.Progress == null || pc.Progress.CurrentSubOperationCode != "SHADOW_COPY") && pc.Job.Cancelled == true))
            ).ToList();

            foreach (var pc in removeList)
            {
                pc.HideFromUi = true;
                pc.SnapShotTaken = false;

                if (pc.Progress != null)
                {
                    pc.Progress.AllowAbort = false;
                    pc.Progress.ShowMarquee = false;
                    pc.Progress.CurrentOperationCode = "REMOVEDFROMLIST";
                    pc.Progress.CurrentSubOperationCode = "";
                }
            }

            return list;
        }

        public Job Peek()
        {
            return activeOperationController?.Job;
        }

        /// <summary>
        /// Signals the running controller to abort, without using the job argument; the outcome
        /// arrives later through JobReady. Returns false in both branches.
        /// </summary>
        public bool Abort(Job job)
        {
            if (activeOperationController != null)
            {
                activeOperationController.Abort();
                return false;
            }

            return false;
        }

        /// <summary>
        /// Forwards each batch of controller error messages to the error repository as it is
        /// raised, while the job is still running.
        /// </summary>
        private void Controller_MessageEvent(IEventTrigger eventTrigger)
        {
            var myEvent = (MessageEventTrigger)eventTrigger;

            JobHouseKeepingMethods.SendErrorMessagesForActiveJob(myEvent.ErrorMessages, typeName, providerFactory.ErrorRepositoryProvider, logProvider);
        }

        private void Controller_JobStartedEvent(IEventTrigger eventTrigger)
        {
            var myEvent = (JobEventTrigger)eventTrigger;

            JobStarted(myEvent);
        }

        /// <summary>
        /// Disposes all three subscriptions before handling, so this controller raises no further
        /// events into the worker, then finishes the job.
        /// </summary>
        private void Controller_JobReadyEvent(IEventTrigger eventTrigger)
        {
            var myEvent = (JobEventTrigger)eventTrigger;

            jobStartedSubscription?.Dispose();
            jobReadySubscription?.Dispose();
            messageSubscription?.Dispose();

            JobReady(myEvent);
        }

        public StartFileUploadResponse StartFileUpload(string fileName, string sourceFileChecksum, long blockCount, long sourceFileSize, bool verifyChecksums)
        {
            throw new NotSupportedException();
        }

        public StartFileDownloadResponse StartFileDownload(string fileName)
        {
            throw new NotSupportedException();
        }

        public BlockDownloadResponse DownloadNextBlock(string fileId)
        {
            throw new NotSupportedException();
        }

        public BlockTransferResult UploadNextBlock(string fileId, byte[] data, int sequenceNumber, long offset)
        {
            throw new NotSupportedException();
        }

        public EndFileUploadResponse EndFileUpload(string fileId, bool error, string checkSum)
        {
            throw new NotSupportedException();
        }

        public EndFileDownloadResponse EndFileDownload(string fileId, bool error)
        {
            throw new NotSupportedException();
        }

        public StartBusTransferResponse StartBusTransfer()
        {
            throw new NotSupportedException();
        }

        public void SetBusTcpClient(TcpClient tcpClient)
        {
            throw new NotSupportedException();
        }

        public void EndBusTransfer()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only DataVerificationForLocation is acted on: its payload string is stored unchanged as
        /// the location ID for the queue timer's next tick. Other types are only logged. Returns
        /// null in every case.
        /// </summary>
        public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
        {
            if (instruction.InstructionType == InstructionType.DataVerificationForLocation)
            {
                backupLocationIdToScan = instruction.InstructionJsonPayload;
            }
            else
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Instruction type {instruction.InstructionType} is not supported");
            }

            return null;
        }

        #endregion

        #region Handle dedup service

        /// <summary>
        /// Dedup service authorizes requests from a client, using a out of band authentication token.
        /// This function is for adding this authentication token before a job is being executed.
        /// </summary>
        /// <param name="job">Job to be executed</param>
        private void AddAuthTokenToDedupServer(Job job)
        {
            try
            {
                // A fresh admin client is created, started and stopped on each call, keyed by the
                // job ID and the job's dedup token.
                Lannoto.Contracts.Data.Config.DedupService dedupServiceInfo = providerFactory.DedupProvider.GetDedupServiceDetails(providerFactory.ProfileFolderProvider, logProvider);
                Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IDedupServiceAdmin dedupServiceProviderAdmin = providerFactory.DedupProvider.CreateDedupServiceAdmin(dedupServiceInfo, configurationProvider, logProvider);

                dedupServiceProviderAdmin.Start();
                dedupServiceProviderAdmin.AddAuthToken(job.ID, job.DedupServiceAuthenticationToken);
                dedupServiceProviderAdmin.Stop();

                logProvider.Trace(typeName, $"Added auth token for Job ID {job.ID}");
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, "Auth token could not be added to dedup service", ex);
            }
        }

        /// <summary>
        /// Dedup service authorizes requests from a client, using a out of band authentication token.
        /// This function is for removing this authentication token after a job has been executed.
        /// </summary>
        /// <param name="job">Recently executed job</param>
        private void RemoveAuthTokenFromDedupServer(Job job)
        {
            try
            {
                // Uses the same job ID and token as AddAuthTokenToDedupServer, so the pair
                // registered at start is removed. Failures are logged and do not interrupt
                // JobReady.
                Lannoto.Contracts.Data.Config.DedupService dedupServiceInfo = providerFactory.DedupProvider.GetDedupServiceDetails(providerFactory.ProfileFolderProvider, logProvider);
                Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IDedupServiceAdmin dedupServiceProviderAdmin = providerFactory.DedupProvider.CreateDedupServiceAdmin(dedupServiceInfo, configurationProvider, logProvider);

                dedupServiceProviderAdmin.Start();
                dedupServiceProviderAdmin.RemoveAuthToken(job.ID, job.DedupServiceAuthenticationToken);
                dedupServiceProviderAdmin.Stop();

                logProvider.Trace(typeName, $"Removed auth token for Job ID {job.ID}");
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, "Auth token could not be removed from dedup service", ex);
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Reloads the verification setting and reconciles the location table with the configured
        /// backup locations, keeping each surviving entry's history. A disabled setting, or no
        /// eligible locations, clears the table, which stops scheduling. Takes lockObject and then
        /// the table lock, the same order as the queue timer.
        /// </summary>
        public void UpdateWorkerDetails()
        {
            lock (lockObject)
            {
                lock (backupLocationDataVerificationDetailsList)
                {
                    logProvider.Trace(typeName, MethodBase.GetCurrentMethod(), "Updating worker details");

                    using (IConfigContext configContext = providerFactory.ConfigProvider.DbContext)
                    using (IConfigUow unitOfWork = configContext.CreateUnitOfWork(true))
                    {
                        dataVerificationSetting = unitOfWork.DataVerificationSettings.Get();
                        if (dataVerificationSetting == null || !dataVerificationSetting.DataVerificationSettingEnabled)
                        {
                            logProvider.Trace(typeName, MethodBase.GetCurrentMethod(), "Data verification is disabled - Clear the details list");

                            backupLocationDataVerificationDetailsList.Clear();

                            return;
                        }

                        // Netlocal and Cmc locations are excluded and never get table entries.
                        List<BackupLocation> backupLocations = unitOfWork.BackupLocations.Get(false).Where(location =>
                            location.LocationType != LocationType.Netlocal
                            && location.LocationType != LocationType.Cmc
                            ).ToList();

                        // Clearing here also discards every location's history, so locations that
                        // return later start again as never attempted.
                        if (!backupLocations.Any())
                        {
                            logProvider.Trace(typeName, MethodBase.GetCurrentMethod(), "No backup locations configured - Clear the details list");

                            backupLocationDataVerificationDetailsList.Clear();

                            return;
                        }

                        foreach (BackupLocation backupLocation in backupLocations)
                        {
                            // An existing entry only has its BackupLocation refreshed, so
                            // LastStarted, LastStatus and ManualAbort survive a reload.
                            if (!backupLocationDataVerificationDetailsList.TryGetValue(backupLocation.ID, out BackupLocationDataVerificationDetails backupLocationDataVerificationDetail))
                            {
                                backupLocationDataVerificationDetailsList.Add(backupLocation.ID, new BackupLocationDataVerificationDetails
                                {
                                    BackupLocation = backupLocation,
                                    LastStarted = default(DateTime),
                                    LastStatus = BaseResult.NoAttempt
                                });

                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Added backup location ID {backupLocation.ID} to the list");
                            }
                            else
                            {
                                backupLocationDataVerificationDetail.BackupLocation = backupLocation;
                            }
                        }

                        List<string> backupLocationIds = backupLocations.Select(x => x.ID).ToList();
                        // Keys are copied to a list first because a Dictionary cannot be modified
                        // while its Keys are enumerated. IDs no longer configured are dropped; a
                        // pending requested ID for them is discarded at the next tick.
                        List<string> deleteIds = backupLocationDataVerificationDetailsList.Keys.ToList();
                        for (int i = deleteIds.Count - 1; i >= 0; i--)
                        {
                            if (!backupLocationIds.Contains(deleteIds[i]))
                            {
                                backupLocationDataVerificationDetailsList.Remove(deleteIds[i]);

                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Removing backup location ID {deleteIds[i]} from the list");
                            }
                        }
                    }

                    logProvider.Trace(typeName, MethodBase.GetCurrentMethod(), "Worker details updated");
                }
            }
        }

        /// <summary>
        /// Subscribed to the <see cref="IOperationController.StartedEvent"/>, this method is called
        /// when the <see cref="IOperationController"/> associated with this object signals that a job
        /// has started its execution.
        /// </summary>
        private void JobStarted(JobEventTrigger e)
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Job with ID {e.Job.ID} has started.");

                // OperationResult can be null here, in which case no status is set.
                if (e.Job.OperationResult != null)
                {
                    e.Job.OperationResult.JobResult = BaseResult.InProgress;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to handle Job Started event for Job ID: {e.Job.ID} with ERROR: {ex}");
            }
        }

        /// <summary>
        /// Subscribed to the <see cref="IOperationController.ReadyEvent"/>, this method is called
        /// when the <see cref="IOperationController"/> associated with this object signals that it
        /// has finished the task set for it.
        /// </summary>
        private void JobReady(JobEventTrigger e)
        {
            try
            {
                logProvider.Trace(typeName, $"Job with ID {e.Job.ID} is Ready.");

                // Order matters: the job is archived as completed and the verification slot
                // released before the dedup token is removed and the table updated.
                // activeOperationController is still set, so GetJobStatus below reports this job's
                // final status.
                JobHouseKeepingMethods.MarkJobAsCompleted(e.Job, typeName, providerFactory.ArchivedJobProvider, providerFactory.DataVerificationDatabaseProvider, providerFactory.OperationControllerManager, logProvider);

                providerFactory.JobWorkerSyncManager.Deactivate(e.Job, ActiveJobCheckerType.DataVerification);

                logProvider.Trace(typeName, $"Job with ID {e.Job.ID} deactivated.");
                RemoveAuthTokenFromDedupServer(e.Job);

                UpdateStatus(e.Job);

                if (activeOperationController != null)
                {
                    // for instance jobs will fail / abort by indirectly setting the Operation Controller result without storing
                    //  the error in the controller's ErrorMessageList field. If the job status is not successful, the job
                    //  is marked as failed now, with the controller's errors if there are any.
                    var errors = new List<ErrorMessage>();
                    // GetErrors may return null, in which case errors stays an empty list.
                    if (activeOperationController.GetErrors() != null)
                    {
                        errors = activeOperationController.GetErrors();
                    }

                    // Status is read from the controller, not from the job's OperationResult, so
                    // any non-successful outcome, aborts included, takes this path.
                    if (GetJobStatus().Status != OperationControllerStatus.Successful)
                    {
                        List<ErrorMessage> erros = new List<ErrorMessage>();

                        if (errors != null && errors.Count > 0)
                        {
                            erros.AddRange(errors);
                        }
                        else
                        {
                            // The exception carries only the fixed code string and is turned into
                            // an ERROR-severity message stamped with local DateTime.Now.
                            var propertyLessException = new Exception("ALTERR_JOBWORKER_001");
                            ErrorMessage errorMessage = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, propertyLessException, "", ErrorMessageOperationType.BackupCreation, ErrorMessageSeverity.ERROR, false);
                            erros.Add(errorMessage);
                        }

                        // if for any reason the job has been aborted, or failed; and there are not errors we need to add a ErrorMessage so
                        //  that this job's information may be listed in the Portal.
                        JobHouseKeepingMethods.MarkJobAsFailedBeforeProcessingIt(e.Job, erros, providerFactory.ErrorRepositoryProvider, providerFactory.ArchivedJobProvider, logProvider);
                    }
                }

                // Cleared before the immediate queue check, which would otherwise return at once
                // because a controller is still set.
                activeOperationController = null;

                // check right away whether another location can be verified
                MonitorQueueTimerElapsed(null, null);
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, $"Failed to handle Job Ready event for Job ID: {e.Job.ID} with ERROR: {ex}");
            }
        }

        /// <summary>
        /// Update the status for the backup location of the executed job.
        /// </summary>
        /// <param name="job">Job executed.</param>
        private void UpdateStatus(Job job)
        {
            try
            {
                // The cast assumes verification parameters. Any failure here, including no
                // matching location, is caught and logged before the table is changed.
                DataVerificationParameters dataVerificationParameters = (DataVerificationParameters)job.OperationParameters;

                lock (backupLocationDataVerificationDetailsList)
                {
                    // Matches ignoring case, unlike the dictionary's own lookups. First throws if
                    // the location left the table while the job ran.
                    KeyValuePair<string, BackupLocationDataVerificationDetails> backupLocationDetails = backupLocationDataVerificationDetailsList.First(x =>
                        x.Key.Equals(dataVerificationParameters.DataVerificationSelector.BackupLocation.ID, StringComparison.OrdinalIgnoreCase));

                    backupLocationDetails.Value.LastStatus = job.OperationResult.JobResult;

                    if (job.OperationResult.JobResult == BaseResult.Aborted)
                    {
                        // An abort counts as a completion for the 10-minute wait, so after the
                        // abort timer stops a job, the next automatic start waits at least 10
                        // minutes.
                        jobManagerParent.UpdateLastCompletionTime(DateTime.UtcNow);

                        // ManualAbort comes from the job parameters. A manual abort holds the
                        // location back for 24 hours from its last start in the queue timer's
                        // aborted pass, and any other result clears the flag.
                        if (dataVerificationParameters.ManualAbort)
                        {
                            backupLocationDetails.Value.ManualAbort = true;

                            logProvider.Trace(typeName, $"Manual abort for Backup Location ID {backupLocationDetails.Key} set to true");
                        }
                        else
                        {
                            backupLocationDetails.Value.ManualAbort = false;

                            logProvider.Trace(typeName, $"Manual abort for aborted Backup Location ID {backupLocationDetails.Key} set to false");
                        }
                    }
                    else
                    {
                        backupLocationDetails.Value.ManualAbort = false;

                        logProvider.Trace(typeName, $"Manual abort for non aborted Backup Location ID {backupLocationDetails.Key} set to false");
                    }

                    logProvider.Trace(typeName, $"Status for Backup Location ID {backupLocationDetails.Key} set to {backupLocationDetails.Value.LastStatus}");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, "Status could not be updated", ex);
            }
        }

        /// <summary>
        /// Returns true when the current UTC time of day is outside the configured window. Example:
        /// for 09:00-21:00, 08:00 is outside and 12:00 inside. For the reverse window 21:00-09:00,
        /// 12:00 is outside while 23:00 and both boundary times are inside. A missing start or end,
        /// or equal start and end, returns false, so verification may run at any hour.
        /// </summary>
        private bool IsCurrentTimeOutsideTimeWindow()
        {
            // normal time window start is less than end, for example: 9 - 21 (9 AM to 9 PM)
            // reverse time window start is greater than end, for example: 21 - 9 (9 PM to 9 AM)
            // Both start and end time must be set to configure a valid time window (i.e. 9-21 or 21-9) to allow data verification
            if (dataVerificationSetting.TimeWindowStartTime.HasValue && dataVerificationSetting.TimeWindowEndTime.HasValue && dataVerificationSetting.TimeWindowStartTime.Value < dataVerificationSetting.TimeWindowEndTime.Value)
            {
                // normal case
                // if UTC time is the same as the start or end time, it will be blocked
                TimeSpan nowTime = DateTime.UtcNow.TimeOfDay;
                if (nowTime <= dataVerificationSetting.TimeWindowStartTime.Value || nowTime >= dataVerificationSetting.TimeWindowEndTime.Value)
                {
                    return true;
                }
            }

            if (dataVerificationSetting.TimeWindowStartTime.HasValue && dataVerificationSetting.TimeWindowEndTime.HasValue && dataVerificationSetting.TimeWindowStartTime.Value > dataVerificationSetting.TimeWindowEndTime.Value)
            {
                // reverse case
                TimeSpan nowTime = DateTime.UtcNow.TimeOfDay;
                // Strict comparisons here mean the reverse window includes both of its boundary
                // times, the opposite of the normal case.
                if (nowTime > dataVerificationSetting.TimeWindowEndTime.Value && nowTime < dataVerificationSetting.TimeWindowStartTime.Value)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
