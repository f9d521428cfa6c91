/*
 * Runs queued jobs one at a time. Callers add jobs with Enqueue. Once Begin starts the timer, each
 * tick that finds no active job takes the oldest queued job, gets an operation controller for it
 * from the provider factory, subscribes to the controller's started, ready and message events, and
 * starts it. When the controller reports ready, the subscriptions are disposed, any store auth
 * token registered for the job is removed, the job is marked completed, ReadyEvent is raised and
 * the active slot is cleared so the next tick can dequeue again. The queue list is guarded by
 * locking on the list itself, while the tick body is serialized by a separate lock object.
 * GetJobs, GetProgress, GetJobStatus and Peek report the queued and active state, and the bus
 * transfer and instruction members throw NotSupportedException.
 */
using Lannoto.Base.Utilities;
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Controllers;
using Lannoto.Providers.SblStore;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Timers;
using Lannoto.Contracts.Interfaces.EventHandling;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    public class JobWorkerQueue : IJobWorker, IBusTransferOperationController, IInstructionOperationController
    {
        /// <summary>
        /// Serializes timer ticks, which System.Timers.Timer raises on thread-pool threads and
        /// which can overlap; queue access locks on the queue list instead.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Polling timer; it stays disabled until Begin and is stopped by End.
        /// </summary>
        private readonly Timer monitorQueue = new Timer();
        private readonly List<Job> queue = new List<Job>();
        /// <summary>
        /// Controller of the job most recently started; it is not reset when the job becomes ready,
        /// so status and job listings keep reporting it until another job starts.
        /// </summary>
        private IOperationController activeOperationController;
        private readonly IOffsiteServerProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Non-null while a job runs; TimerElapsed skips dequeuing while it is set, and JobReady
        /// clears it in its finally block.
        /// </summary>
        private Job activeJob;
        private readonly string typeName;
        /// <summary>
        /// Subscriptions to the active controller's events, disposed when that controller reports
        /// ready.
        /// </summary>
        private IDisposable jobStartedSubscription;
        private IDisposable jobReadySubscription;
        private IDisposable messageSubscription;

        public JobWorkerQueue(IOffsiteServerProviderFactory providerFactory)
        {
            this.providerFactory = providerFactory;
            logProvider = providerFactory.DefaultLogger;
            typeName = GetType().FullName;

            // The first poll comes 15 seconds after Begin; TimerElapsed then adjusts the interval.
            monitorQueue.Interval = 15000;
            monitorQueue.Enabled = false;
            monitorQueue.Elapsed += TimerElapsed;
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Checked without the lock, so a tick that arrives while a job runs returns at once
            // instead of waiting on the lock.
            if (activeJob != null)
            {
                return;
            }

            lock (lockObject)
            {
                Job job;
                DequeueResult dequeueResult = Dequeue(out job);

                try
                {
                    // A JobAlreadyActive result keeps the slower 15-second poll, while an empty
                    // queue or a dequeued job switches to 10 seconds, so after the first tick the
                    // timer usually polls every 10 seconds.
                    if (dequeueResult == DequeueResult.JobAlreadyActive)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, "JobWorker - Job is already active - It must first finish before processing it again");
                        monitorQueue.Interval = 15000;
                    }
                    else
                    {
                        monitorQueue.Interval = 10000;
                    }

                    if (dequeueResult != DequeueResult.Dequeued)
                    {
                        return;
                    }

                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Dequeued Job with ID {job.ID}");
                    // activeJob is set before the controller is created so that, if any later step
                    // throws, the catch block can still finish the job through JobReady.
                    activeJob = job;
                    activeOperationController = providerFactory.OperationControllerManager.GetOperationControllerInstance(logProvider, activeJob, false, "");
                    // Subscriptions are made before Start so the started and ready events raised
                    // by the controller are not missed.
                    jobStartedSubscription = activeOperationController.StartedEvent.Triggered.Subscribe(GroupController_JobStartedEvent);
                    jobReadySubscription = activeOperationController.ReadyEvent.Triggered.Subscribe(GroupController_JobReadyEvent);
                    messageSubscription = activeOperationController.MessageEvent.Triggered.Subscribe(GroupController_MessageEvent);

                    // The token must be registered before Start; AddStoreAuthToken rethrows on
                    // failure, which skips Start and falls into the catch below.
                    if (SblAuthTokenManager.SupportsAuthTokenAuthentication(activeJob.JobType.OperationType))
                    {
                        AddStoreAuthToken(activeJob);
                    }

                    logProvider.Trace(typeName, $"Instruct the Operation Controller for Job Group with ID {activeJob.ID} to Start");
                    activeOperationController.Start();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(typeName, $"Error while dequeing and starting operation", ex);

                    if (activeJob != null)
                    {
                        logProvider.Trace(typeName, $"ActiveJob.ID: {activeJob.ID}");
                        // Sends a failed start through the normal completion path (token removal,
                        // marking the job completed, raising ReadyEvent and clearing activeJob) so
                        // the queue is not blocked.
                        JobReady(
                            new JobEventTrigger()
                            {
                                Job = activeJob
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Appends to the tail, so jobs are taken in arrival order; duplicate jobs are not checked
        /// for.
        /// </summary>
        public void Enqueue(Job item)
        {
            lock (queue)
            {
                queue.Add(item);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Enqueued Job with ID: " + item.ID);
            }
        }

        /// <summary>
        /// Removes and returns the oldest job, or leaves job null and reports QueueIsEmpty when
        /// nothing is queued.
        /// </summary>
        private DequeueResult Dequeue(out Job job)
        {
            job = null;

            lock (queue)
            {
                if (queue.Count > 0)
                {
                    job = queue[0];
                    queue.RemoveAt(0);
                    return DequeueResult.Dequeued;
                }
            }

            return DequeueResult.QueueIsEmpty;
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

        public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
        {
            throw new NotSupportedException();
        }

        public string SessionId { get; }

        public event EventHandler ReadyEvent;

        /// <summary>
        /// Starts polling; the async flag is not used, and nothing is dequeued until the first
        /// interval elapses.
        /// </summary>
        public void Begin(bool async)
        {
            monitorQueue.Enabled = true;
            monitorQueue.Start();
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Start monitoring operation queue");
        }

        /// <summary>
        /// Stops polling only; a running job is left to finish and queued jobs stay queued. The
        /// result is always null.
        /// </summary>
        public JobResultResponse End(bool async)
        {
            monitorQueue.Stop();
            monitorQueue.Enabled = false;

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Stop monitoring operation queue");

            return null;
        }

        /// <summary>
        /// With no controller yet, reports Ready with no job ID; otherwise reports the ID, status
        /// and progress of the last started controller.
        /// </summary>
        public JobStatusResponse GetJobStatus()
        {
            if (activeOperationController == null)
            {
                return new JobStatusResponse()
                {
                    Status = OperationControllerStatus.Ready
                };
            }

            return new JobStatusResponse
            {
                JobId = activeOperationController.Job.ID,
                Status = activeOperationController.GetOperationStatus(),
                Progress = activeOperationController.GetProgress()
            };
        }

        /// <summary>
        /// Returns a snapshot copy: the queued jobs in order, then the controller's job if one
        /// exists, so the active job is listed last.
        /// </summary>
        public IEnumerable<Job> GetJobs()
        {
            List<Job> ret = new List<Job>();

            lock (queue)
            {
                ret.AddRange(queue);

                if (activeOperationController != null)
                {
                    ret.Add(activeOperationController.Job);
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds one container per job: the active job first with its live status and progress,
        /// then each queued job with a placeholder progress marked QUEUED and status Preparing.
        /// </summary>
        public IEnumerable<ProgressContainer> GetProgress()
        {
            List<ProgressContainer> ret = new List<ProgressContainer>();

            lock (queue)
            {
                if (activeOperationController != null)
                {
                    OperationControllerStatus poc = activeOperationController.GetOperationStatus();
                    BaseProgressObject p = activeOperationController.GetProgress();

                    // The status is cast between the two OperationControllerStatus enums by
                    // underlying value, so their members must keep matching values.
                    ret.Add(new ProgressContainer
                    {
                        Job = activeOperationController.Job.ToSlim(),
                        Progress = p,
                        Status = (Lannoto.Contracts.Data.Controllers.OperationControllerStatus)poc
                    });
                }

                foreach (Job j in queue)
                {
                    ret.Add(new ProgressContainer()
                    {
                        Job = j.ToSlim(),
                        Progress = new BaseProgressObject()
                        {
                            AllowAbort = true,
                            AllowPause = false,
                            BytesPerSecond = 0,
                            Current = 0,
                            CurrentFilePath = string.Empty,
                            CurrentlyPaused = false,
                            CurrentOperationCode = "",
                            CurrentSubOperationCode = "QUEUED",
                            FileCurrent = 0,
                            FileTotal = 0,
                            ShowMarquee = true,
                            ShowingCurrentInBytes = false,
                            Total = 0
                        },
                        Status = Lannoto.Contracts.Data.Controllers.OperationControllerStatus.Preparing
                    });
                }

                // Cancelled entries in Preparing status with no progress object are hidden from
                // the UI and flagged as having no snapshot; queued placeholders always carry a
                // progress object, so only the active entry can match.
                foreach (ProgressContainer pc in ret
                    .Where(pc => pc.Status == Lannoto.Contracts.Data.Controllers.OperationControllerStatus.Preparing
                                 && pc.Progress == null
                                 && pc.Job.Cancelled)
                    .ToList())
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

                return ret;
            }
        }

        /// <summary>
        /// Returns the oldest queued job without removing it, or null when the queue is empty.
        /// </summary>
        public Job Peek()
        {
            lock (queue)
            {
                if (queue.Any())
                {
                    return queue[0];
                }
            }

            return null;
        }

        /// <summary>
        /// The job argument is not consulted: the active controller, if any, is told to abort, and
        /// the result is false in both cases.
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
        
        private void GroupController_MessageEvent(IEventTrigger eventTrigger)
        {
            // The cast throws InvalidCastException if the controller raises this event with
            // another trigger type.
            JobHouseKeepingMethods.SendErrorMessagesForActiveJob(((MessageEventTrigger)eventTrigger).ErrorMessages, typeName, providerFactory.ErrorRepositoryProvider, logProvider);
        }

        private void GroupController_JobStartedEvent(IEventTrigger eventTrigger)
        {
            JobEventTrigger e = (JobEventTrigger)eventTrigger;
            JobStarted(e);
        }

        /// <summary>
        /// Subscriptions are disposed first so that no further events from this finished controller
        /// reach the queue.
        /// </summary>
        private void GroupController_JobReadyEvent(IEventTrigger eventTrigger)
        {
            JobEventTrigger e = (JobEventTrigger)eventTrigger;

            // Dispose all subscriptions
            jobStartedSubscription?.Dispose();
            jobReadySubscription?.Dispose();
            messageSubscription?.Dispose();

            JobReady(e);
        }

        private void JobStarted(JobEventTrigger e)
        {
            try
            {
                logProvider.Trace(typeName, "Job with ID " + e.Job.ID + " has started.");

                // A job with no operation result is only logged.
                if (e.Job.OperationResult != null)
                {
                    e.Job.OperationResult.JobResult = BaseResult.Running;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, $"Failed to handle Job Started event for Job ID: {e.Job.ID} with ERROR: {ex}");
            }
        }

        private void JobReady(JobEventTrigger e)
        {
            try
            {
                logProvider.Trace(typeName, "Job with ID " + e.Job.ID + " is Ready.");

                // Token removal failures are logged and swallowed here so the job is still marked
                // completed.
                try
                {
                    if (SblAuthTokenManager.SupportsAuthTokenAuthentication(e.Job.JobType.OperationType))
                    {
                        RemoveStoreAuthToken(e.Job);
                    }
                }
                catch (Exception authTokenEx)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Error while removing SBL auth token for job " + e.Job.ID, authTokenEx);
                }

                JobHouseKeepingMethods.MarkJobAsCompleted(e.Job, typeName, providerFactory.ArchivedJobProvider, providerFactory.DataVerificationDatabaseProvider, logProvider);

                ReadyEvent?.Invoke(this, new EventArgs());
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, $"Failed to handle Job Ready event for Job ID: {e.Job.ID} with ERROR: {ex}");
            }
            finally
            {
                // Runs even if completion handling throws, so the next tick can always dequeue.
                activeJob = null;
            }
        }

        private void AddStoreAuthToken(Job job)
        {
            try
            {
                // Guid.Parse throws FormatException when the job ID is not a GUID; the exception
                // is logged and rethrown so TimerElapsed abandons the start.
                SblAuthTokenManager.AddToken(Guid.Parse(job.ID), job.StoreAuthToken);
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, "Error while adding SBL auth token for job " + job.ID, ex);
                throw;
            }
        }

        private void RemoveStoreAuthToken(Job job)
        {
            try
            {
                // Errors are logged and not rethrown, so JobReady carries on.
                SblAuthTokenManager.RemoveToken(Guid.Parse(job.ID), job.StoreAuthToken);
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeName, "Error while removing SBL auth token for job " + job.ID, ex);
            }
        }

        /// <summary>
        /// Outcome of a dequeue attempt, which decides the next polling interval in TimerElapsed.
        /// </summary>
        private enum DequeueResult
        {
            QueueIsEmpty,
            Dequeued,
            JobAlreadyActive
        }
    }
}
