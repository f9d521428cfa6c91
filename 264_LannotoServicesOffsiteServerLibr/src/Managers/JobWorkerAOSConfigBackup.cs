/*
 * Runs a once-a-day configuration backup to every backup location that is not linked to an
 * account, driven by a one-minute timer that Begin starts and End stops. On each tick it checks
 * the schedule, skips the tick if a backup controller is still active, and reloads the locations
 * from the config database. For each distinct location it backs up the source configuration,
 * records a custom AOS config job and starts an operation controller for it. The controller's
 * Started, Ready and Message events update the job, archive its result and clear the active
 * controller. Status and progress queries report on that active controller, or Ready when there is
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Config;
using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Services.OffsiteServer.Library.Managers {
    public class JobWorkerAOSConfigBackup : IJobWorker, IBusTransferOperationController, IInstructionOperationController {
        private readonly IOffsiteServerProviderFactory providerFactory;
        /// <summary>
        /// Held for the whole of a tick, so that overlapping Elapsed callbacks from the thread-pool
        /// timer wait for each other.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Set when a backup job's controller is created and cleared when that job reports Ready or
        /// fails to start; a non-null value makes ticks return early and drives the status, job and
        /// progress queries.
        /// </summary>
        private Lannoto.Contracts.Interfaces.Controllers.IOperationController activeOperationController;
        private readonly Lannoto.Contracts.Interfaces.ConfigBackup.IConfigBackupProvider configBackupProvider;
        private readonly ILogProvider logProvider;
        private readonly IDataSerializer dataSerializer;
        /// <summary>
        /// Replaced on each tick by UpdateLocationFromDb and read under a lock on the list while
        /// the tick walks it.
        /// </summary>
        private List<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation> locations;
        private IDisposable jobStartedSubscription;
        private IDisposable jobReadySubscription;
        private IDisposable messageSubscription;
        private readonly string typeName;

        public JobWorkerAOSConfigBackup(IOffsiteServerProviderFactory providerFactory, IDataSerializer dataSerializer) {
            this.providerFactory = providerFactory;
            this.configBackupProvider = providerFactory.ConfigBackupProvider;
            this.logProvider = providerFactory.DefaultLogger;
            this.dataSerializer = dataSerializer;

            // The timer starts disabled with a one-minute interval (60,000 ms), so nothing runs
            // until Begin is called.
            timer.Interval = GetTimerInterval();
            timer.Enabled = false;
            timer.Elapsed += TimerElapsed;

            // Used to identify this worker when error messages are sent and jobs are marked
            // completed.
            typeName = GetType().FullName;
            locations = new List<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation>();
        }

        /// <summary>
        /// Runs once a minute while the timer is enabled and starts backups only when
        /// CanBackupConfig allows it and no controller is active.
        /// </summary>
        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e) {
            var currentMethod = MethodBase.GetCurrentMethod();

            // Checked before the controller test because, when the override file exists, the
            // schedule check itself consumes that file.
            bool canBackup = CanBackupConfig();
            if (!canBackup) { return; }

            // config is being backed up
            if (activeOperationController != null) { return; }

            // update backup locations from db in case any changes were made
            UpdateLocationFromDb();

            // An exception from one location is caught inside ProcessAOSConfigBackup, so the catch
            // below only sees failures from the loop itself.
            lock (lockObject) {
                try {
                    lock (locations) {
                        // Keeping track of copied locations to avoid copying again
                        var copiedLocations = new System.Collections.Generic.HashSet<string>();

                        string locationPath = null;
                        foreach (var bkLocation in locations) {
                            // Reset for each location so that a type other than Local or Network
                            // leaves it null and the location is skipped.
                            locationPath = null;
                            if(bkLocation.LocationType == LocationType.Local) {
                                LocalBackupLocation location = (LocalBackupLocation)bkLocation;
                                locationPath = location.ToString() + " " + location.VolumeSerialNumber;
                                if(copiedLocations.Contains(locationPath)) {
                                    logProvider.Trace(this, currentMethod, $"Backup location directory: {location.ToString()} with volume serial number: {location.VolumeSerialNumber} already copied.");
                                    continue;
                                }
                            }
                            if(bkLocation.LocationType == LocationType.Network) {
                                NetworkBackupLocation location = (NetworkBackupLocation)bkLocation;
                                // A null UNC path becomes an empty key, so a second network
                                // location with no path is treated as already copied.
                                locationPath = location.UncPath ?? "";
                                if(copiedLocations.Contains(locationPath)) {
                                    logProvider.Trace(this, currentMethod, $"Backup location UNC path: {location.UncPath} already copied.");
                                    continue;
                                }
                            }
                            if(locationPath == null) {
                                logProvider.Trace(this, currentMethod, $"Backup location type: {bkLocation.LocationType} not supported.");
                                continue;
                            }
                            else {
                                // The key is added after ProcessAOSConfigBackup returns, whether
                                // or not the backup succeeded, so a failing location is not
                                // retried within the same tick.
                                this.ProcessAOSConfigBackup(bkLocation);
                                copiedLocations.Add(locationPath);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    logProvider.Trace(this, currentMethod, $"Exception while processing OBS config", ex);
                }
            }
        }

        /// <summary>
        /// With one tick per minute, the daily window is the single minute 00:00 UTC; e.g. a tick
        /// at 00:00:40 UTC returns true, while one at 00:01:05 returns the result of
        /// OverrideBackupSchedule.
        /// </summary>
        private bool CanBackupConfig() {
            DateTime dtNow = DateTime.UtcNow;
            // default allow to backup daily at 12 am UTC
            if (dtNow.Hour == 0 && dtNow.Minute == 0) {
                return true;
            }
            // Because the && above short-circuits, an override file present during 00:00 UTC is
            // left in place and consumed on a later tick.
            return OverrideBackupSchedule;
        }

        /// <summary>
        /// Backs up the source configuration, records a job for the given location and starts a
        /// controller for it; errors are logged and not rethrown, so the caller's loop continues.
        /// </summary>
        private void ProcessAOSConfigBackup(BackupLocation backupLocation) {
            bool controllerAssigned = false;
            try {
                Lannoto.Contracts.Data.ConfigBackup.BackupSourceReturn retVal = this.configBackupProvider.BackupSourceConfig(10, true);
                // A failed source backup is turned into an exception so it reaches the catch below
                // before any job is created.
                if (retVal.ErrorOccured) {
                    throw new Exception(retVal.ErrorMessage);
                }

                // Create new AOS Config Backup job
                Job job = new Job {
                    ID = Guid.NewGuid().ToString(),
                    JobType = new JobType() { OperationType = JobOperationType.Custom_Replication_AOSConfig },
                    OperationParameters = new AOSConfigBackupParameters {
                        AOSConfigBackupLocation = backupLocation,
                        FileChecksum = retVal.Checksum,
                        FileName = retVal.FileName,
                        RootFolderName = providerFactory.ProfileFolderProvider.ProfileFolderParent
                    }
                };

                // Insert job
                try {
                    providerFactory.ArchivedJobProvider.Insert(job);
                } catch (Exception ex) {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to insert Job ID: " + job.ID, ex);
                }

                // Create and start operation controller
                activeOperationController = providerFactory.OperationControllerManager.GetOperationControllerInstance(logProvider, job, false, "");
                // Marks that the field and the subscriptions below may need undoing in the catch
                // block.
                controllerAssigned = true;
                // The event properties are cast to BaseEventTrigger to reach their Triggered
                // streams; the returned handles are disposed when the job reports Ready or when
                // starting fails.
                this.jobStartedSubscription = ((BaseEventTrigger)activeOperationController.StartedEvent).Triggered.Subscribe(Controller_JobStartedEvent);
                this.jobReadySubscription = ((BaseEventTrigger)activeOperationController.ReadyEvent).Triggered.Subscribe(Controller_JobReadyEvent);
                this.messageSubscription = ((BaseEventTrigger)activeOperationController.MessageEvent).Triggered.Subscribe(Controller_MessageEvent);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Instruct the Operation Controller for OBS Config Job with ID " + job.ID + " to Start");
                activeOperationController.Start();
            } catch (Exception ex) {
                // A controller that failed to start is released, so later ticks are not blocked.
                if (controllerAssigned) {
                    this.jobStartedSubscription?.Dispose();
                    this.jobReadySubscription?.Dispose();
                    this.messageSubscription?.Dispose();
                    activeOperationController = null;
                }
                // Log the exception so we know that someting wwent wrong though we need to manage rather than letting an exception being thrown back.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Something went wrong while processing OBS Config job for location: " + backupLocation.ID, ex);
            }
        }

        /// <summary>
        /// Rebuilds the location list from the config database, dropping every location whose ID
        /// appears as the BackupLocationFk of any account host link.
        /// </summary>
        public void UpdateLocationFromDb() {
            lock (locations) {
                using (var uow = this.providerFactory.ConfigProvider.GetConfigUow(true)) {
                    // Gets all account links to exclude the locations linked to accounts
                    var accountLinks = uow.AccountHostLinks.Get();
                    // The filter checks every link for every location, so a location referenced by
                    // one or more links is removed.
                    locations = uow.BackupLocations.Get(true)
                                // Removes all of the locations linked to an account
                                .Where(bkLocation => !accountLinks.Any(linkBk => linkBk.BackupLocationFk == bkLocation.ID))
                                .ToList();
                }
            }
        }

        /// <summary>
        /// Enabling the timer lets ticks begin; the first tick comes one interval (one minute)
        /// later.
        /// </summary>
        public void Begin(bool async) {
            this.timer.Enabled = true;
            this.timer.Start();
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Start Timer for OBS config backup");
        }

        /// <summary>
        /// Stops further ticks but does not abort a controller that is already running; it returns
        /// null.
        /// </summary>
        public JobResultResponse End(bool async) {
            this.timer.Stop();
            this.timer.Enabled = false;
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Stop Timer for OBS config backup");
            return null;
        }

        /// <summary>
        /// With no active controller the response has Ready status and no job ID or progress.
        /// </summary>
        public JobStatusResponse GetJobStatus() {
            if (activeOperationController == null) {
                return new JobStatusResponse { Status = OperationControllerStatus.Ready };
            }

            var job = this.activeOperationController.Job;
            return new JobStatusResponse {
                JobId = job.ID,
                Status = activeOperationController.GetOperationStatus(),
                Progress = activeOperationController.GetProgress()
            };
        }

        /// <summary>
        /// Returns at most one job, the one held by the active controller.
        /// </summary>
        public IEnumerable<Job> GetJobs() {
            var jobs = new List<Job>();
            if (activeOperationController != null) {
                jobs.Add(activeOperationController.Job);
            }
            return jobs;
        }

        /// <summary>
        /// Builds at most one progress entry, for the active controller, converting its status to
        /// the contracts enum.
        /// </summary>
        public IEnumerable<ProgressContainer> GetProgress() {
            var progressItems = new List<ProgressContainer>();

            if (activeOperationController != null) {
                var status = activeOperationController.GetOperationStatus();
                var progress = activeOperationController.GetProgress();

                progressItems.Add(new ProgressContainer {
                    Job = activeOperationController.Job.ToSlim(),
                    Progress = progress,
                    Status = (Lannoto.Contracts.Data.Controllers.OperationControllerStatus)status
                });
            }
            // hide running jobs that were cancelled and are not in shadow copy
            foreach (var pc in progressItems
                .Where(pc => pc.Status == Lannoto.Contracts.Data.Controllers.OperationControllerStatus.Running &&
                             pc.Progress?.CurrentSubOperationCode != "SHADOW_COPY" &&
                             pc.Job.Cancelled).ToList()) {
                //The job is in progress still but in list lets remove it from the list of progresses
                pc.HideFromUi = true;
                pc.SnapShotTaken = false;
                if (pc.Progress != null) {
                    pc.Progress.AllowAbort = false;
                    pc.Progress.ShowMarquee = false;
                    pc.Progress.CurrentOperationCode = "REMOVEDFROMLIST";
                    pc.Progress.CurrentSubOperationCode = "";
                }
            }

            return progressItems;
        }

        public Job Peek() {
            return activeOperationController?.Job;
        }

        /// <summary>
        /// Asks the active controller to abort, ignoring the job argument, and returns false
        /// whether or not a controller was present.
        /// </summary>
        public bool Abort(Job job) {
            if (activeOperationController != null) {
                activeOperationController.Abort();
                return false;
            }
            return false;
        }

        #region Event Management
        /// <summary>
        /// Passes the controller's error messages on to the error repository under this worker's
        /// type name.
        /// </summary>
        private void Controller_MessageEvent(IEventTrigger eventTrigger) {
            var msgEvent = (MessageEventTrigger)eventTrigger;
            JobHouseKeepingMethods.SendErrorMessagesForActiveJob(msgEvent.ErrorMessages, typeName, this.providerFactory.ErrorRepositoryProvider, this.logProvider);
        }

        /// <summary>
        /// Marks the job's operation result as Running, if the job has one, and logs any failure
        /// instead of throwing it.
        /// </summary>
        private void Controller_JobStartedEvent(IEventTrigger eventTrigger) {
            JobEventTrigger jobEvent = (JobEventTrigger)eventTrigger;
            this.JobStarted(jobEvent);
        }

        /// <summary>
        /// The subscriptions are disposed before JobReady runs so that the controller's streams
        /// release their handlers once the job is finished.
        /// </summary>
        private void Controller_JobReadyEvent(IEventTrigger eventTrigger) {
            JobEventTrigger jobEvent = (JobEventTrigger)eventTrigger;

            // unsubscribe from events to stop leaks
            this.jobStartedSubscription?.Dispose();
            this.jobReadySubscription?.Dispose();
            this.messageSubscription?.Dispose();

            this.JobReady(jobEvent);
        }

        private void JobStarted(JobEventTrigger e) {
            try {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Job with ID {e.Job.ID} has started.");
                if (e.Job.OperationResult != null) {
                    e.Job.OperationResult.JobResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Running;
                }
            } catch (Exception ex) {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to handle Job Started event for Job ID: {e.Job.ID} with ERROR: {ex}");
            }
        }

        /// <summary>
        /// Archives the finished job, records it as failed when the controller's status is not
        /// Ready, and then clears the active controller.
        /// </summary>
        private void JobReady(JobEventTrigger e) {
            try {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Job with ID {e.Job.ID} is Ready.");
                JobHouseKeepingMethods.MarkJobAsCompleted(e.Job, typeName, this.providerFactory.ArchivedJobProvider, this.providerFactory.DataVerificationDatabaseProvider, this.logProvider);
                logProvider.Trace(typeName, "Job with ID " + e.Job.ID + " is Ready.");

                if (activeOperationController != null) {
                    // Adds any imported error messages to the host/job error handling
                    var errors = activeOperationController.GetErrors();
                    // GetJobStatus still sees the controller here because the field is cleared
                    // only after this check.
                    if (this.GetJobStatus().Status != OperationControllerStatus.Ready) {
                        var outMessages = new List<ErrorMessage>();
                        // When the controller reports no errors, one critical message built from
                        // the ALTERR_JOBWORKER_001 code is recorded instead, so the failed job
                        // always has at least one message.
                        if (errors != null && errors.Count > 0) {
                            outMessages.AddRange(errors);
                        } else {
                            outMessages.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_JOBWORKER_001"), "",
                                ErrorMessageOperationType.Other, ErrorMessageSeverity.Critical, false));
                        }
                        JobHouseKeepingMethods.MarkJobAsFailedBeforeProcessingIt(e.Job, outMessages, this.providerFactory.ErrorRepositoryProvider, this.providerFactory.ArchivedJobProvider, this.logProvider);
                    }
                }
                // Clearing the controller lets later ticks start a new backup and makes status and
                // progress report Ready. If anything above it throws, the catch below clears it.
                activeOperationController = null;
            } catch (Exception ex) {
                // Clearing the controller here as well means a failure while handling Ready cannot
                // stop later ticks from starting backups.
                activeOperationController = null;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to handle Job Ready event for Job ID: {e.Job.ID} with ERROR: {ex}");
            }
        }
        #endregion Event Management

        /// <summary>
        /// Returns true once for each appearance of the override file in the profile override
        /// folder: reading it renames the file with a .bkp suffix, so the next read returns false
        /// unless the file is created again.
        /// </summary>
        private bool OverrideBackupSchedule {
            get {
                string overridePath = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.ConfigBackupScheduleOverride);
                if (!FileOp.Exists(overridePath)) {
                    return false;
                } else {
                    FileOp.SafeMove(overridePath, overridePath + ".bkp", false);
                    return true;
                }
            }
        }

        /// <summary>
        /// One minute, matching the one-minute window that CanBackupConfig tests.
        /// </summary>
        private double GetTimerInterval() {
            return new TimeSpan(0, 1, 0).TotalMilliseconds;
        }

        #region IBusTransferOperationController implementation
        /// <summary>
        /// This worker does no bus transfers, so each member of this interface throws
        /// NotSupportedException.
        /// </summary>
        public StartBusTransferResponse StartBusTransfer() {
            throw new NotSupportedException();
        }

        public void SetBusTcpClient(TcpClient tcpClient) {
            throw new NotSupportedException();
        }

        public void EndBusTransfer() {
            throw new NotSupportedException();
        }
        #endregion

        #region IInstructionOperationController implementation
        /// <summary>
        /// Instructions are not handled by this worker; ProcessInstruction and SessionId both throw
        /// NotSupportedException.
        /// </summary>
        public InstructionResponse ProcessInstruction(Instruction instruction, bool async) {
            throw new NotSupportedException();
        }

        public string SessionId {
            get { throw new NotSupportedException(); }
        }
        #endregion

        #region IJobWorker events
        public event EventHandler ReadyEvent;
        #endregion
    }
}
