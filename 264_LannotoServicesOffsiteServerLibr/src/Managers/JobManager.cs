/*
 * Routes client sessions to job workers kept in one dictionary keyed by session id. The same
 * dictionary holds three long-running workers, for retention, config backup and queued jobs, which
 * are started at construction under fixed keys. AddJob archives the job and creates a worker for a
 * new session, and status, instruction, end and bus transfer calls later find that worker by
 * session id. A worker that raises its ready event is removed again. The dictionary is its own
 * lock for every access, and the last completion time has a separate lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.Buses;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    class JobManager : IJobManager
    {
        private readonly IArchivedJobProvider archivedJobProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Holds session workers and the three fixed workers together, so GetProgress and Abort
        /// walk all of them, and a session id equal to a fixed key is treated as an already started
        /// session.
        /// </summary>
        private readonly Dictionary<string, IJobWorker> workerDictionary = new Dictionary<string, IJobWorker>();
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        private readonly IOperationControllerManager operationControllerManager;
        private readonly IStoreServiceProvider storeServiceProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IOffsiteServerProviderFactory providerFactory;
        /// <summary>
        /// Starts as default(DateTime), which is DateTime.MinValue, until UpdateLastCompletionTime
        /// is called.
        /// </summary>
        private DateTime lastCompletionTime;
        private readonly object lastCompletionLock = new object();
        private readonly JobWorkerRetention jobWorkerRetention;
        private const string RetentionJobWorkerKey = "RETENTION";
        private readonly JobWorkerAOSConfigBackup jobWorkerAOSConfigBackup;
        private const string AOSConfigBackupJobWorkerKey = "AOSConfigBackup";
        private readonly JobWorkerQueue jobWorkerQueue;

        public JobManager(
            IOffsiteServerProviderFactory providerFactory,
            IErrorRepositoryProvider errorRepositoryProvider,
            IOperationControllerManager operationControllerManager,
            IArchivedJobProvider archivedJobProvider,
            IStoreServiceProvider storeServiceProvider,
            IProfileFolderProvider profileFolderProvider,
            ILogProvider logProvider)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();

            this.providerFactory = providerFactory;
            this.archivedJobProvider = archivedJobProvider;
            this.errorRepositoryProvider = errorRepositoryProvider;
            this.storeServiceProvider = storeServiceProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.operationControllerManager = operationControllerManager;

            // Each fixed worker is added under its key and then started with Begin(true) while the
            // dictionary lock is held.
            lock (workerDictionary)
            {
                this.jobWorkerRetention = new JobWorkerRetention(providerFactory);
                this.workerDictionary.Add(RetentionJobWorkerKey, this.jobWorkerRetention);
                this.jobWorkerRetention.Begin(true);

                this.jobWorkerAOSConfigBackup = new JobWorkerAOSConfigBackup(providerFactory, new NewtonJsonSerializer());
                this.workerDictionary.Add(AOSConfigBackupJobWorkerKey, this.jobWorkerAOSConfigBackup);
                this.jobWorkerAOSConfigBackup.Begin(true);

                this.jobWorkerQueue = new JobWorkerQueue(providerFactory);
                this.workerDictionary.Add("QUEUE", this.jobWorkerQueue);
                this.jobWorkerQueue.Begin(true);
            }
        }

        /// <summary>
        /// A null or empty session id and a null job throw NullReferenceException. The job goes to
        /// the queue worker first and is then inserted into the archive; the session id is only
        /// checked, not stored.
        /// </summary>
        public void EnqueueJob(string sessionId, Job job)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new NullReferenceException(nameof(sessionId));
            }
            if (job == null)
            {
                throw new NullReferenceException(nameof(job));
            }
            this.jobWorkerQueue.Enqueue(job);
            this.archivedJobProvider.Insert(job);
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Inserted Job ID " + job.ID + " in Job History");
        }

        /// <summary>
        /// The job is inserted into the archive before any worker exists, and insertedJob records
        /// that. A later failure, including a session that already has a worker, marks the archived
        /// job as failed with the exception as its error before rethrowing. A failed insert is
        /// rethrown without that marking.
        /// </summary>
        public void AddJob(string sessionId, bool async, Job job, ProductProtocolVersion clientProtocolVersion)
        {
            var insertedJob = false;

            if (string.IsNullOrEmpty(sessionId))
            {
                throw new NullReferenceException(nameof(sessionId));
            }
            if (job == null)
            {
                throw new NullReferenceException(nameof(job));
            }

            try
            {
                this.archivedJobProvider.Insert(job);
                insertedJob = true;

                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Inserted Job ID " + job.ID + " in Job History");

                IJobWorker jobWorker;
                lock (workerDictionary)
                {
                    if (!this.workerDictionary.ContainsKey(sessionId))
                    {
                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Creating Job Worker to handle SessionId " + sessionId + " for Job with ID " + job.ID);
                        // The ready event is wired before the worker is added, so
                        // JobWorker_ReadyEvent can take it out of the dictionary when it finishes.
                        jobWorker = new JobWorker(sessionId, this.operationControllerManager, this.archivedJobProvider, this.errorRepositoryProvider, this.providerFactory, job);
                        jobWorker.ReadyEvent += this.JobWorker_ReadyEvent;
                        this.workerDictionary.Add(sessionId, jobWorker);

                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting up Job Worker to handle Session " + sessionId + " for Job with ID " + job.ID);

                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Created a new Queue for SessionId and Instruct Job Worker to start monitoring queue: " + sessionId);
                    }
                    else
                    {
                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "A job for Session ID " + sessionId + " has already been started");
                        throw new Exception("ALTERR_AOSJOBMANAGER_002");
                    }
                }

                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Instruct Job Worker to Enqueue Job with ID " + job.ID);
                // Begin runs after the lock is released, so starting the worker does not hold up
                // other dictionary users.
                jobWorker.Begin(async);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Something went wrong while processing Job ID: " + job.ID + " with entity " + (job.Entity == null ? "N/A" : job.Entity.ToString()) + " before activation", e);

                if (insertedJob)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Set Job ID " + job.ID + " to failed");
                    JobHouseKeepingMethods.MarkJobAsFailedBeforeProcessingIt(job, new List<ErrorMessage> { ErrorMessageHandler.BuildFromException(DateTime.Now, e) }, errorRepositoryProvider, archivedJobProvider, logProvider);
                }

                throw;
            }
        }

        /// <summary>
        /// An unknown session yields Completed, since a worker is removed from the dictionary once
        /// it raises its ready event.
        /// </summary>
        public JobStatusResponse GetJobStatus(string sessionId)
        {
            IJobWorker worker = FindJobWorker(sessionId);
            if (worker != null)
            {
                return worker.GetJobStatus();
            }
            else
            {
                return new JobStatusResponse { Status = OperationControllerStatus.Completed };
            }
        }

        /// <summary>
        /// Removes the sender's entry by its session id and unhooks this handler, then inspects the
        /// worker's job. A FreeSpaceWizardEnd job that succeeded starts a priority retention
        /// cleanup for the wizard's backup location. Senders that are not job workers are ignored.
        /// </summary>
        private void JobWorker_ReadyEvent(object sender, EventArgs e)
        {
            IJobWorker jobWorker = sender as IJobWorker;
            if (jobWorker != null)
            {
                lock (this.workerDictionary)
                {
                    if (workerDictionary.ContainsKey(jobWorker.SessionId))
                    {
                        workerDictionary[jobWorker.SessionId].ReadyEvent -= this.JobWorker_ReadyEvent;
                        workerDictionary.Remove(jobWorker.SessionId);
                    }
                }


                // The job is read and the retention cleanup scheduled after the lock is released.
                Job job = jobWorker.Peek();
                if (job.JobType.OperationType == JobOperationType.FreeSpaceWizardEnd && job.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success)
                {
                    ScheduleRetentionJobForFreeSpaceWizard(job);
                }
            }
        }

        private void ScheduleRetentionJobForFreeSpaceWizard(Job job)
        {
            // The parameters are cast to FreeSpaceWizardParameters; any other parameter type makes
            // the cast throw.
            var freeSpaceParams = (FreeSpaceWizardParameters) job.OperationParameters;
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Free Space Wizard Finished, Scheduling a Retention Cleanup for Backup Location {freeSpaceParams.BackupLocation.ID}");
            this.jobWorkerRetention.StartPriorityRetentionCleanup(freeSpaceParams.BackupLocation);
        }

        public JobResultResponse EndJob(string sessionId, bool async)
        {
            IJobWorker worker = FindJobWorker(sessionId);
            if (worker != null)
            {
                // The session's worker ends the job; an unknown session falls through to the
                // error-code throw below.
                return worker.End(async);
            }
            throw new Exception("ALTERR_AOSJOBMANAGER_003");
        }

        public InstructionResponse SendInstruction(string sessionId, bool async, Instruction instruction)
        {
            IJobWorker worker = FindJobWorker(sessionId);
            if (worker != null)
            {
                // The worker is cast to the instruction interface, so a found worker that lacks it
                // throws an InvalidCastException instead of the error code below.
                return ((IInstructionOperationController)worker).ProcessInstruction(instruction, async);
            }
            throw new Exception("ALTERR_AOSJOBMANAGER_004");
        }

        public StartBusTransferResponse StartBusTransfer(string sessionId)
        {
            // Casting null gives null, so an unknown session reaches the error-code throw, while a
            // found worker without the bus transfer interface throws an InvalidCastException. The
            // session id is returned as the authorisation token.
            IBusTransferOperationController busTransferOperationController = (IBusTransferOperationController)FindJobWorker(sessionId);
            if (busTransferOperationController == null)
            {
                throw new Exception("ALTERR_AOSJOBMANAGER_011");
            }
            var startBusTransferResponse = busTransferOperationController.StartBusTransfer();
            startBusTransferResponse.AuthorisationToken = sessionId;
            return startBusTransferResponse;
        }

        public void RouteBusTcpClient(TcpClient tcpClient)
        {
            // The first frame is read as a UTF-8 session id. The ping text is answered with a pong
            // frame, after which the socket is shut down and closed here. Any other text hands the
            // open client to that session's bus transfer worker, and on an unknown session the
            // method throws without closing the client.
            RxFrame rxFrame = new RxFrame(tcpClient.GetStream(), 4000);
            string sessionId = Encoding.UTF8.GetString(rxFrame.FrameData);
            if (sessionId.Equals("*[LannotoPing]*"))
            {
                TxFrame pongFrame = new TxFrame(Encoding.UTF8.GetBytes("*[LannotoPong]*"), 4000);
                tcpClient.GetStream().Write(pongFrame.RawData, 0, pongFrame.RawData.Length);
                tcpClient.Client.Shutdown(SocketShutdown.Both);
                tcpClient.Close();
            }
            else
            {
                IBusTransferOperationController busTransferOperationController = (IBusTransferOperationController)FindJobWorker(sessionId);
                if (busTransferOperationController == null)
                {
                    throw new Exception("ALTERR_AOSJOBMANAGER_012");
                }
                busTransferOperationController.SetBusTcpClient(tcpClient);
            }
        }

        /// <summary>
        /// As an iterator, it takes the dictionary lock on the first MoveNext and holds it across
        /// every yield until the caller finishes or disposes the enumeration, so adding or removing
        /// workers waits meanwhile. Workers returning null progress are skipped.
        /// </summary>
        public IEnumerable<ProgressContainer> GetProgress()
        {
            lock (this.workerDictionary)
            {
                foreach (IJobWorker worker in this.workerDictionary.Values)
                {
                    IEnumerable<ProgressContainer> progressContainers = worker.GetProgress();
                    if (progressContainers != null)
                    {
                        foreach (ProgressContainer progressConatiner in progressContainers)
                        {
                            yield return progressConatiner;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Offers the job to each worker in turn, the fixed ones included, and stops at the first
        /// that reports it aborted the job; if none does, nothing happens.
        /// </summary>
        public void Abort(Job job)
        {
            lock (this.workerDictionary)
            {
                foreach (IJobWorker worker in this.workerDictionary.Values)
                {
                    if (worker.Abort(job))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Both completion-time accessors use a dedicated lock, separate from the dictionary lock,
        /// so they never wait on worker operations.
        /// </summary>
        public void UpdateLastCompletionTime(DateTime date)
        {
            lock (this.lastCompletionLock)
            {
                this.lastCompletionTime = date;
            }
        }

        public DateTime GetLastCompletionTime()
        {
            lock (this.lastCompletionLock)
            {
                return this.lastCompletionTime;
            }
        }

        public void UpdateWorkerDetails()
        {
            // Only the retention worker is told to update its location schedules.
            this.jobWorkerRetention.UpdateLocationSchedules();
        }

        /// <summary>
        /// TryGetValue leaves worker null for an unknown session id, which each caller checks or
        /// turns into an error, and a null sessionId makes TryGetValue throw ArgumentNullException.
        /// </summary>
        private IJobWorker FindJobWorker(string sessionId)
        {
            IJobWorker worker;
            lock (this.workerDictionary)
            {
                this.workerDictionary.TryGetValue(sessionId, out worker);
            }
            return worker;
        }
    }
}
