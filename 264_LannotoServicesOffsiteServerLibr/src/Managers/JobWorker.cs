using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    internal class JobWorker : IJobWorker, IBusTransferOperationController, IInstructionOperationController
    {
        private readonly IArchivedJobProvider archivedJobProvider;
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        private readonly IOperationControllerManager operationControllerManager;
        private ITraceSource tracer;
        private readonly Job activeJob;
        private IOffsiteServerOperationController activeOperationController;
        private readonly IOffsiteServerProviderFactory providerFactory;
        private IDisposable jobStartedSubscription, jobReadySubscription, messageSubscription;

        /// <summary>
        /// Event for when the job has ended and its results are ready to be processed
        /// </summary>
        public event EventHandler ReadyEvent;

        /// <summary>
        /// The id of the session that owns this worker
        /// </summary>
        public string SessionId { get; }

        /// <summary>
        /// Constructor that creates a WorkerManager that handles a specific job
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="operationControllerManager"></param>
        /// <param name="archivedJobProvider"></param>
        /// <param name="errorRepositoryProvider"></param>
        /// <param name="providerFactory"></param>
        /// <param name="job"></param>
        public JobWorker(string sessionId, IOperationControllerManager operationControllerManager,
            IArchivedJobProvider archivedJobProvider, IErrorRepositoryProvider errorRepositoryProvider, IOffsiteServerProviderFactory providerFactory, Job job)
        {
            SessionId = sessionId;
            this.archivedJobProvider = archivedJobProvider;
            this.operationControllerManager = operationControllerManager;
            this.errorRepositoryProvider = errorRepositoryProvider;
            this.providerFactory = providerFactory;
            tracer = TraceContext.Current.Source;
            activeJob = job;
        }

        /// <summary>
        /// Every public operation runs under the controller's operation tracer. Failures are traced
        /// with the caller's name plus " failed" and then rethrown. activeOperationController must
        /// be set, otherwise this throws before the action runs.
        /// </summary>
        private void RunScoped(Action action, [System.Runtime.CompilerServices.CallerMemberName] string errorLabel = null)
        {
            using (var _ = new ScopedTraceSource(activeOperationController.OperationTracer))
            {
                try
                {
                    //call the method we will be tracing
                    action();
                }
                catch (Exception exception)
                {
                    //general error catch: trace the error
                    Tracer.Error(errorLabel + " failed", exception, this);
                    //pass the exception on to the main exception handler
                    throw;
                }
            }
        }

        private T RunScoped<T>(Func<T> action, [System.Runtime.CompilerServices.CallerMemberName] string errorLabel = null)
        {
            using (var _ = new ScopedTraceSource(activeOperationController.OperationTracer))
            {
                try
                {
                    //call the method we will be tracing
                    return action();
                }
                catch (Exception exception)
                {
                    //general error catch: trace the error
                    Tracer.Error(errorLabel + " failed", exception, this);
                    //pass the exception on to the main exception handler
                    throw;
                }
            }
        }

        /// <summary>
        /// Begin the job work
        /// </summary>
        /// <param name="async"></param>
        public void Begin(bool async)
        {
            if (activeJob == null)
            {
                throw new Exception(@"ALTERR_AOSJOBWORKER_001");
            }

            // A second Begin on the same worker is rejected, so the event subscriptions and the
            // controller start happen only once.
            if (activeOperationController != null)
            {
                //race condition
                throw new InvalidOperationException("Begin was already called");
            }

            tracer.Info($"Begin Job Group with ID {activeJob.ID} (async: {async})", this);

            // The provider is disposed once the controller has been obtained. The controller must
            // not keep using it after this point.
            using (var traceLogProvider = new TraceLogProvider(tracer, true))
            {
                // Assigned outside RunScoped because RunScoped reads
                // activeOperationController.OperationTracer and would throw while it is still
                // null.
                activeOperationController = operationControllerManager.GetOperationControllerInstance(traceLogProvider, activeJob, true);
            }

            RunScoped(() =>
            {
                // The event properties are cast to BaseEventTrigger. A controller whose events are
                // another type makes Begin throw an InvalidCastException here.
                jobStartedSubscription = ((BaseEventTrigger)activeOperationController.StartedEvent).Triggered.Subscribe(GroupController_JobStartedEvent);
                jobReadySubscription = ((BaseEventTrigger)activeOperationController.ReadyEvent).Triggered.Subscribe(GroupController_JobReadyEvent);
                messageSubscription = ((BaseEventTrigger)activeOperationController.MessageEvent).Triggered.Subscribe(GroupController_MessageEvent);

                //token auth only for some operation types
                if (SblAuthTokenManager.SupportsAuthTokenAuthentication(activeJob.JobType.OperationType))
                {
                    //create an auth token for the operation ("ticket") -----------------------
                    if (string.IsNullOrEmpty(activeJob.StoreAuthToken))
                    {
                        //create one for the client (see CmcXmlBuilder)
                        Tracer.Info("Created auth token for store service", this);
                        // Only a missing or empty token is replaced. A token already supplied on
                        // the job is kept, so the client and the local token store share the same
                        // value.
                        activeJob.StoreAuthToken = Guid.NewGuid().ToString();
                    }

                    //also set the token localy, which can be used later on (e.g. to access the deduplication store)
                    AddStoreAuthToken(activeJob);
                }

                tracer.Info($"Instruct the Operation Controller for Job Group with ID {activeJob.ID} to Start", this);
                // The operation controller is started before the keep-alive controller, which
                // receives it as its argument.
                activeOperationController.Start();
                tracer.Info($"Instruct the Keep Alive Controller for Job Group with ID {activeJob.ID} to Start", this);
                activeOperationController.GetKeepAliveOperationController().Start(activeOperationController);
                tracer.Info($"Begin Job Group with ID {activeJob.ID} ready", this);
            });
        }

        /// <summary>
        /// Ends the work on the job
        /// </summary>
        /// <param name="async"></param>
        /// <returns></returns>
        public JobResultResponse End(bool async)
        {
            if (activeOperationController == null)
            {
                throw new Exception("ALTERR_AOSJOBWORKER_002");
            }

            BaseOperationResult operationResult = null;
            RunScoped(() =>
            {
                // When async is true the controller may return no result. An empty
                // BaseOperationResult is returned in its place, together with a note in
                // ErrorAdditionalDetails.
                operationResult = activeOperationController.End(async);

                //dispose of event subscriptions
                jobStartedSubscription?.Dispose();
                jobReadySubscription?.Dispose();
                messageSubscription?.Dispose();
            });

            return new JobResultResponse
            {
                JobId = activeJob.ID,
                Result = operationResult ?? new BaseOperationResult(),
                ErrorAdditionalDetails = async ? "No results reported when async" : "",
            };
        }

        /// <summary>
        /// Gets the status of the job
        /// </summary>
        /// <returns></returns>
        public JobStatusResponse GetJobStatus()
        {
            // Answers without touching the controller, so status can be polled before Begin or
            // after a failed Begin.
            if (activeOperationController == null || activeJob == null)
            {
                return new JobStatusResponse
                {
                    Status = OperationControllerStatus.NoJobsRunning
                };
            }

            return RunScoped(() =>
            {
                return new JobStatusResponse
                {
                    JobId = activeJob.ID,
                    Status = activeOperationController.GetOperationStatus()
                    , Progress = activeOperationController.GetProgress()
                };
            });
        }

        /// <summary>
        /// Gets the jobs being handled by this worker
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Job> GetJobs()
        {
            var jobs = new List<Job>();

            // The list is empty before Begin and holds at most one job, taken from the controller
            // rather than from activeJob.
            if (activeOperationController != null)
                jobs.Add(activeOperationController.Job);

            return jobs;
        }

        /// <summary>
        /// Processes an instruction
        /// </summary>
        /// <param name="instruction"></param>
        /// <param name="async"></param>
        /// <returns></returns>
        public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
        {
            return RunScoped(() =>
            {
                try
                {
                    //handled by JobWorker as its actually for all active jobs (isntead of separate evaluation in IOffsiteServerOperationController)
                    if (instruction.InstructionType == InstructionType.KeepAlive)
                    {
                        return activeOperationController.GetKeepAliveOperationController().HandleKeepAliveFromClient();
                    }

                    //others
                    return activeOperationController.GetInstructionOperationController().ProcessInstruction(instruction, async);
                }
                catch (Exception exception)
                {
                    // This traces the failure a second time before RunScoped traces it under the
                    // instruction label.
                    Tracer.Error($"Failed to process instruction {instruction.InstructionType}", exception, this);
                    throw;
                }
            }, $"Instruction {instruction?.InstructionType}");
        }

        /// <summary>
        /// Starts the bus transfer
        /// </summary>
        /// <returns></returns>
        public StartBusTransferResponse StartBusTransfer()
        {
            return RunScoped(() => activeOperationController.GetBusTransferOperation().StartBusTransfer());
        }

        /// <summary>
        /// Ends the bus transfer
        /// </summary>
        public void EndBusTransfer()
        {
            // Does nothing before Begin, so JobReady can call this unconditionally.
            if (activeOperationController != null)
            {
                RunScoped(() =>
                {
                    //not all jobs have a bus transfer operation controller, if this fails just ignore it -----
                    IBusTransferOperationController busController = null;
                    // Jobs without a bus transfer controller make this lookup throw. That case is
                    // treated as "nothing to end".
                    try
                    {
                        busController = activeOperationController.GetBusTransferOperation();
                    }
                    catch
                    {
                        // do nothing
                    }

                    if (busController != null)
                    {
                        try
                        {
                            busController.EndBusTransfer();
                        }
                        catch (Exception exception)
                        {
                            tracer.Error("EndBusTransfer failed", exception, this);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Sets the bus tcp client
        /// </summary>
        /// <param name="tcpClient"></param>
        public void SetBusTcpClient(TcpClient tcpClient)
        {
            // The ?. keeps this trace line from throwing before Begin. The RunScoped call below
            // will still throw.
            Tracer.Info("Setting bus tcp client for active controller: " + activeOperationController?.GetType().Name, this);
            RunScoped(() => activeOperationController.GetBusTransferOperation().SetBusTcpClient(tcpClient));
        }

        /// <summary>
        /// Gets the progress
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ProgressContainer> GetProgress()
        {
            return RunScoped(() =>
            {
                var progressList = new List<ProgressContainer>();

                var progress = activeOperationController.GetProgress();
                var status = activeOperationController.GetOperationStatus();
                progressList.Add(new ProgressContainer
                {
                    Job = activeJob.ToSlim(),
                    Progress = progress,
                    Status = (Lannoto.Contracts.Data.Controllers.OperationControllerStatus)status
                });

                return progressList;
            });
        }

        /// <summary>
        /// Peeks at the job groups being managed by this worker
        /// </summary>
        /// <returns></returns>
        public Job Peek()
        {
            return activeJob;
        }

        /// <summary>
        /// Aborts the job
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        public bool Abort(Job job)
        {
            // Only the job's ID is compared. Any job with the same ID aborts this worker's job,
            // and true means the abort was issued.
            if (job.ID == activeJob.ID)
            {
                RunScoped(() => activeOperationController.Abort());
                return true;
            }

            return false;
        }

        private void GroupController_MessageEvent(IEventTrigger eventTrigger)
        {
            var e = (MessageEventTrigger)eventTrigger;

            //log the error message to the error table
            using (var traceLogProvider = new TraceLogProvider(tracer, true))
            {
                // Error messages raised by the controller are written to the error repository
                // under the "JobWorker" source name.
                JobHouseKeepingMethods.SendErrorMessagesForActiveJob(e.ErrorMessages, "JobWorker", errorRepositoryProvider, traceLogProvider);
            }
        }

        private void GroupController_JobStartedEvent(IEventTrigger eventTrigger)
        {
            var e = (JobEventTrigger)eventTrigger;
            JobStarted(e);
        }

        private void GroupController_JobReadyEvent(IEventTrigger eventTrigger)
        {
            var e = (JobEventTrigger)eventTrigger;
            //dispose of event subscriptions
            jobStartedSubscription?.Dispose();
            jobReadySubscription?.Dispose();
            messageSubscription?.Dispose();
            //---------------------------------

            JobReady(e);
        }

        private void JobStarted(JobEventTrigger e)
        {
            tracer.Info($"Job with ID {e.Job.ID} has started", this);

            // The trace above already dereferences e.Job, so these null checks only protect the
            // OperationResult access.
            if (e?.Job?.OperationResult != null)
            {
                e.Job.OperationResult.JobResult = BaseResult.InProgress;
            }
        }

        private void JobReady(JobEventTrigger e)
        {
            try
            {
                // Any exception in JobReady is traced and swallowed, so ReadyEvent is not raised
                // when the controller is missing or the event belongs to another job.
                if (activeOperationController == null)
                {
                    throw new InvalidOperationException("No active controller");
                }

                // Guards against an event from a different job. Completion bookkeeping must only
                // run for the job this worker owns.
                if (e.Job.ID != activeOperationController.Job.ID)
                {
                    throw new InvalidOperationException("Event received for job " + e.Job.ID
                                                + " instead of " + activeOperationController.Job.ID);
                }

                // A failure to remove the token is only traced, so the bus transfer end,
                // completion marking and ReadyEvent still happen.
                try
                {
                    if (SblAuthTokenManager.SupportsAuthTokenAuthentication(e.Job.JobType.OperationType))
                    {
                        //clean up
                        RemoveStoreAuthToken(e.Job);
                    }
                }
                catch (Exception ex)
                {
                    tracer.Error("Token could not be removed", ex, this);
                }

                //only send result once all data has been transferred
                //await the finish of the bus transfer operation here as .Dispose won't get called
                // EndBusTransfer() and MarkJobAsCompleted MUST be in this sequence!!!! important
                EndBusTransfer();

                //mark job as completed and do the usual job cleanup
                //this happens both for normal completion, aborting and process shutdowns
                using (var traceLogProvider = new TraceLogProvider(tracer, true))
                {
                    JobHouseKeepingMethods.MarkJobAsCompleted(e.Job, "JobWorker", archivedJobProvider, providerFactory.DataVerificationDatabaseProvider, traceLogProvider);
                }

                ReadyEvent?.Invoke(this, new EventArgs());
            }
            catch (Exception exception)
            {
                tracer.Error("JobReady failed, job " + e?.Job?.ID, exception, this);
            }
        }

        /// <summary>
        /// Adds an auth token for a specific job (locally)
        /// </summary>
        /// <param name="job"></param>
        private void AddStoreAuthToken(Job job)
        {
            try
            {
                // Guid.Parse throws on a job ID that is not a GUID. The error is traced and
                // rethrown, so Begin fails before the controller is started.
                var jobGuid = Guid.Parse(job.ID);
                SblAuthTokenManager.AddToken(jobId: jobGuid, authToken: job.StoreAuthToken);
            }
            catch (Exception exception)
            {
                tracer.Error("Error while adding SBL auth token for job " + job?.ID, exception, this);
                throw;
            }
        }

        /// <summary>
        /// Removes an auth token for a specific job (locally)
        /// </summary>
        /// <param name="job"></param>
        private void RemoveStoreAuthToken(Job job)
        {
            try
            {
                var jobGuid = Guid.Parse(job.ID);
                SblAuthTokenManager.RemoveToken(jobId: jobGuid, authToken: job.StoreAuthToken);
            }
            catch (Exception exception)
            {
                tracer.Error("Error while removing SBL auth token for job " + job?.ID, exception, this);
            }
        }
    }
}
