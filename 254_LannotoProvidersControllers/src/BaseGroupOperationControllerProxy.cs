using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Proxy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.Controllers
{
    /// <summary>
    /// This is a proxy Opration Controller class.
    /// Proxies handle the execution of a JobGroup by talking to the SubAgent on the remote host and
    /// performing remote operations.
    /// It contains methods for controlling and obtaining results for operations.
    /// This specific object is responsible for remotely processing a JobGroup on a specific host.
    /// WipeGrp Operation do not use proxies
    /// </summary>
    public class BaseGroupOperationControllerProxy : IGroupOperationController
    {
        #region Members

        protected readonly ILogProvider Logger;
        public JobGroup JobGroup { get; private set; }
        protected readonly IProviderFactory ProviderFactory;

        protected readonly Host RemoteHost;
        protected SubAgentServiceConnectionDetails SubAgentConnectionDetails;

        public bool SupportsAbort { get; private set; }
        public bool SupportsProgress { get; private set; }
        public bool SuportsPause { get; private set; }
        public bool IsBusy { get; private set; }
        public bool IsReady { get; private set; }

        /// <summary>
        /// These lists are keyed by the original Job instances from JobGroup, never by the copies
        /// that come back from the remote side. Their ordering depends on how Job compares.
        /// </summary>
        SortedList<Job, BaseProgressObject> jobProgressObjects = new SortedList<Job, BaseProgressObject>();
        SortedList<Job, List<ErrorMessage>> jobErrorMessages = new SortedList<Job, List<ErrorMessage>>();
        List<ErrorMessage> proxyGlobalErrors = new List<ErrorMessage>();
        SortedList<Job, OperationControllerStatus> jobOperationControllerStatus = new SortedList<Job, OperationControllerStatus>();
        /// <summary>
        /// Not read or written anywhere in this class.
        /// </summary>
        DateTime? lastErrorMessageRelayedTime = null;
        OperationControllerStatus controllerStatus;

        protected readonly BaseProgressObject GroupProgressOverride = new BaseProgressObject();
        protected bool ShowGroupProgress;
        #endregion

        #region Constructor

        public BaseGroupOperationControllerProxy(Host remotehost, JobGroup jobGroup, IProviderFactory providerFactory, ILogProvider logger)
        {
            RemoteHost = remotehost;
            JobGroup = jobGroup;
            Logger = logger;
            ProviderFactory = providerFactory;

            GroupProgressOverride.GroupProgress = true;
            GroupProgressOverride.AllowPause = false;
            GroupProgressOverride.AllowAbort = false;

            // A remote agent host is reached at its own address with its own token. Any other host
            // type is contacted with no server address, using the token read from local disk.
            if (RemoteHost.HostType == HostType.LannotoAgent)
            {
                SubAgentConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        ServerAddress = RemoteHost.HostAddress,
                        Password = remotehost.AuthenticationToken
                    };
            }
            else // local host. Not secure but we can try to know the agent token
            {
                SubAgentConnectionDetails = new SubAgentServiceConnectionDetails
                    {
                        Password = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk()
                    };
            }

            // Every job starts as Idle. The first poll that reports any other status for a job
            // then raises JobStartedEvent for it.
            lock (jobGroup.JobList)
            {
                foreach (Job job in jobGroup.JobList)
                {
                    lock (jobOperationControllerStatus)
                    {
                        jobOperationControllerStatus.Add(job, OperationControllerStatus.Idle);
                    }
                }
            }
        }

        #endregion

        #region IOperationController Members

        public bool CanStartNow()
        {
            // By default(base implementation) all controllers can start with no delay
            // Subclasses will overload to disallow operation to start right away if necessary
            return true;
        }

        /// <summary>
        /// Start processing the jobs in the jobgroup
        /// For now it will do them serially in a LOCKED environment.
        /// </summary>
        public virtual void Start()
        {
            // before actually starting do a final attempt to get locations configurations. the engine might not have done it (in the case of Quick Backups)
            lock (JobGroup.JobList)
            {
                foreach (Job job in JobGroup.JobList)
                {
                    // A failure for one job is only traced, and the remaining jobs are still
                    // prepared. The group then starts with whatever configuration and shares were
                    // obtained.
                    try
                    {
                        if (job.PreloadedConfig == null)
                        {
                            job.PreloadedConfig = ProviderFactory.
                                                      OperationControllerManager.
                                                      GetControllerConfiguration(Logger, job);
                        }
                        HandleSharedLocations(job);
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to preload config for JobId " + job.ID, ex);
                    }
                }
            }

            // This is set before the worker starts, so GetOperationStatus reports Processing at
            // once. Only ProcessingReady sets it to Completed.
            controllerStatus = OperationControllerStatus.Processing;

            // The job will process in an alternative thread. The code that called will be notified of its status via an null delegate function
            Action processingAction = Processing;
            // Processing runs on a thread-pool thread through the delegate's BeginInvoke.
            // ProcessingReady receives the delegate as AsyncState so it can call EndInvoke on the
            // same instance.
            processingAction.BeginInvoke(new AsyncCallback(ProcessingReady), processingAction);
        }

        private void UpdateJobProgressList(SortedList<string, BaseProgressObject> newList)
        {
            lock (jobProgressObjects)
            {
                // Cleared and refilled on every successful poll. Progress for jobs missing from the
                // latest snapshot disappears, and the "GROUP" entry is never kept for any job.
                jobProgressObjects.Clear();

                foreach (KeyValuePair<string, BaseProgressObject> newObject in newList)
                {
                    if (newObject.Key != "GROUP")
                    {
                        Job originalJobInstance = GetOriginalJobInstance(newObject.Key);
                        if (originalJobInstance != null)
                        {
                            jobProgressObjects.Add(originalJobInstance, newObject.Value);
                        }
                    }
                }
            }   
        }

        /// <summary>
        /// The job's result, parameters and retrospective are copied onto the instance held in
        /// JobGroup, so references held by callers see the remote outcome. An unknown ID throws.
        /// </summary>
        private void UpdateJobList(Job updatedJob)
        {
            Job originalJob = GetOriginalJobInstance(updatedJob);
            if (originalJob == null)
            {
                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012"); //Cant find updated job in original list
            }
            originalJob.OperationResult = updatedJob.OperationResult;
            originalJob.OperationParameters = updatedJob.OperationParameters;
            originalJob.OperationRetrospective = updatedJob.OperationRetrospective;
        }

        /// <summary>
        /// Replaces any earlier error list for the job instead of appending to it.
        /// </summary>
        private void UpdateJobErrorList(Job updatedJob, IEnumerable<ErrorMessage> errorList)
        {
            lock (jobErrorMessages)
            {
                Job originalJob = GetOriginalJobInstance(updatedJob);
                if (originalJob == null)
                {
                    throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013"); //Cant find updated job in original list
                }

                if (jobErrorMessages.ContainsKey(originalJob))
                {
                    jobErrorMessages.Remove(originalJob);
                }

                jobErrorMessages.Add(originalJob, errorList.ToList());
            }
        }

        /// <summary>
        /// Compares the stored status of each job with the new snapshot. A change from Idle to
        /// anything else raises JobStartedEvent, and a change to Completed triggers result
        /// collection. The stored list is then rebuilt from the snapshot. Jobs missing from the
        /// snapshot drop out of it, and IDs that match no job are ignored.
        /// </summary>
        private void UpdateJobStatusList(SortedList<string, OperationControllerStatus> newJobStatus, bool fireEvents = true)
        {
            List<Job> jobsInProcessing = new List<Job>();
            List<Job> jobsCompleted = new List<Job>();

            /* first find which jobs are moving from being processed to completed */
            lock (jobOperationControllerStatus)
            {
                foreach (KeyValuePair<Job, OperationControllerStatus> originalJobEntry in jobOperationControllerStatus)
                {
                    foreach (KeyValuePair<string, OperationControllerStatus> newJobEntry in newJobStatus)
                    {
                        // Snapshot entries are matched to jobs by ID string. A job absent from the
                        // snapshot takes part in no transition on this pass.
                        if (originalJobEntry.Key.ID == newJobEntry.Key && originalJobEntry.Value != newJobEntry.Value)
                        {
                            if (originalJobEntry.Value == OperationControllerStatus.Idle && newJobEntry.Value != OperationControllerStatus.Idle)
                            {
                                jobsInProcessing.Add(originalJobEntry.Key);
                            }

                            if (originalJobEntry.Value != OperationControllerStatus.Completed && newJobEntry.Value == OperationControllerStatus.Completed)
                            {
                                jobsCompleted.Add(originalJobEntry.Key);
                            }
                        }
                    }
                }

                // The list is cleared and refilled under its own lock, so readers never see it half
                // filled.
                jobOperationControllerStatus.Clear();

                foreach (KeyValuePair<string, OperationControllerStatus> newObject in newJobStatus)
                {
                    Job originalJob = GetOriginalJobInstance(newObject.Key);
                    if (originalJob != null)
                    {
                        jobOperationControllerStatus.Add(originalJob, newObject.Value);
                    }
                }   
            }


            /* now fire events to notify processing is finished and gather results as needed*/
            if (fireEvents)
            {
                foreach (Job job in jobsInProcessing)
                {
                    if (JobStartedEvent != null)
                        JobStartedEvent(this, new JobEventArgs(job));
                }

                foreach (Job job in jobsCompleted)
                {
                    ProcessCompletedJob(job);
                }
            }
        }

        /// <summary>
        /// Get the original instance of a job based on the ID of a clone
        /// </summary>
        /// <param name="clonedJob">The clone to srearch for</param>
        /// <returns>THe original to return</returns>
        private Job GetOriginalJobInstance(Job clonedJob)
        {
            lock (JobGroup.JobList)
            {
                foreach (Job job in JobGroup.JobList.Where(job => job.ID == clonedJob.ID))
                {
                    return job;
                }   
            }
            
            return null;
        }

        /// <summary>
        /// Get the original instance of job given the job id
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private Job GetOriginalJobInstance(string jobId)
        {
            lock (JobGroup.JobList)
            {
                foreach (Job job in JobGroup.JobList.Where(job => job.ID == jobId))
                {
                    return job;
                }
            }

            return null;
        }

        /// <summary>
        /// Fetches the final state and errors of one job that has moved to Completed and copies
        /// them onto the original Job instance. It then raises MessageEvent when there are errors,
        /// and always raises JobReadyEvent. Each failure is turned into a job error or a log entry,
        /// so JobReadyEvent still fires after a failure.
        /// </summary>
        private void ProcessCompletedJob(Job job)
        {
            List<ErrorMessage> jobErrors = new List<ErrorMessage>();
            try
            {
                // A restore job's temporary share is deleted before the job details are fetched.
                // This uses the restore parameters that the local Job instance holds at that
                // point.
                if (job.JobType.OperationType == JobOperationType.RestoreVm)
                {
                    DeleteTemporaryRestoreShare(job);
                }

                SubAgentServiceReturn res = new SubAgentServiceReturn();
                Job updatedJob = null;
                OperationControllerStatus jobStatus = OperationControllerStatus.Idle;

                // Get job state
                new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                              res = serviceProxy.GetGroupOperationJobDetails(RemoteHost.AuthenticationToken, JobGroup.ID, job.ID, ref updatedJob, ref jobStatus, ref jobErrors),
                                                                    null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

                if (res.ReturnResult == SubAgentServiceReturnResult.Success)
                {
                    // The helper service is expected to report Completed here, because this call
                    // happens only after a poll showed the job as Completed.
                    if (jobStatus != OperationControllerStatus.Completed)
                    {
                        throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014"); //"Status of Job in ProcessCompleteJob should be compelted
                    }

                    UpdateJobList(updatedJob);
                    UpdateJobErrorList(updatedJob, jobErrors);
                }
                else
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Polling remote operation failed"));
                    if (res.ReturnMessage != null)
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                    }

                    throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015"); //"service proxy GetGroupOperationJobDetails returned result != SubAgentServiceReturnResult.Success"
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Exception handling ProcessCompletedJob in Proxy"), ex);
                // Added to the same list that MessageEvent relays. The error reaches listeners but
                // is not stored in jobErrorMessages.
                jobErrors.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, job.ID, ErrorMessageOperationType.Agent, ErrorMessageSeverity.Error));
            }

            try
            {
                if (jobErrors != null && jobErrors.Count > 0 && MessageEvent != null)
                {
                    MessageEvent(this, new ErrorMessageEventArgs(jobErrors));
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Exception handling MessageEvent in Proxy"), ex);
            }

            try
            {
                if (JobReadyEvent != null)
                    JobReadyEvent(this, new JobEventArgs(job));
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Exception handling JobReadyEvent in Proxy"), ex);
            }
        }


        /// <summary>
        /// Method that handles processing the operation (ran in an alternative thread)
        /// </summary>
        protected virtual void Processing()
        {
            try
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Starting Processing");

                //Polling handling data
                bool jobCompleted = false;
                DateTime? lastSuccesfulPollTime = null;
                short pollingFailures = 0;

                /* 0: Open connection to talk to SubAgent */
                SubAgentServiceReturn res = null;

                try
                {
                    GroupProgressOverride.CurrentSubOperationCode = "CONNECTINGTOSUBAGENT";
                    // While ShowGroupProgress is true, GetProgress reports this single override
                    // object for every job that is not cancelled, in place of the progress for
                    // each job.
                    GroupProgressOverride.ShowMarquee = true;
                    GroupProgressOverride.AllowAbort = false;
                    ShowGroupProgress = true;

                    /* 1- Determine if subAgent is available */
                    new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                                  {
                                                                                                      res = serviceProxy.TestConnection();
                                                                                                      if (res.ReturnResult != SubAgentServiceReturnResult.Success)
                                                                                                      {
                                                                                                          // If we can't connect to the subagent we cannot do anything 
                                                                                                          throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001"); //Failed to open connection to the subAgent
                                                                                                      }

                                                                                                      //Verify agent/subagent versions are the same
                                                                                                      string agentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; 
                                                                                                      string subagentVersion;
                                                                                                      res = serviceProxy.GetProtocolVersion(out subagentVersion);
                                                                                                      if (res.ReturnResult != SubAgentServiceReturnResult.Success)
                                                                                                      {
                                                                                                          // If we can't connect to the subagent we cannot do anything 
                                                                                                          throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009" + "|^|" + res.ReturnResult); //Failed to open connection to the subAgent
                                                                                                      }
                                                                                                      // Any difference between the file version of this
                                                                                                      // assembly and the version reported by the helper
                                                                                                      // service fails the start. A result of 0 means the
                                                                                                      // versions are equal.
                                                                                                      int comparisionResult = VersionComparing.CompareTwoClientVersions(agentVersion, subagentVersion);

                                                                                                      //Agent and subagent Different versions
                                                                                                      if (comparisionResult != 0)
                                                                                                      {
                                                                                                          throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010" + "|^|" + agentVersion + "|^|" + subagentVersion); //Failed because of protocol version mismatch between agent and subagent
                                                                                                      }

                                                                                                      /* 2- Remotely start the group operation */
                                                                                                      res = serviceProxy.StartGroupOperation(RemoteHost.AuthenticationToken, JobGroup);
                                                                                                      if (res.ReturnResult != SubAgentServiceReturnResult.Success)
                                                                                                      {
                                                                                                          throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002" + "|^|" + res.ReturnResult); //Failed to remotely start the group operation with the SubAgent
                                                                                                      }
                                                                                                  },
                                                                    null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);
                }
                finally
                {
                    // Always runs, even when the connection or the start fails, so callers stop
                    // seeing the group-level connecting state.
                    GroupProgressOverride.CurrentSubOperationCode = "GROUPIDLE";
                    GroupProgressOverride.ShowMarquee = true;
                    GroupProgressOverride.AllowAbort = false;
                    ShowGroupProgress = false;
                }
                

                /* 3- Poll until the SubAgent confirms the group has completed */

                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Sleeping for {0} ms so SubAgent has time to process the Queue", 2 * 1000));
                // The group is queued asynchronously on the remote side. Polling right away could
                // return no status for this group.
                Thread.Sleep(2 * 1000); //Sleep 2 seconds to ensure subagent had time to Queue the job

                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Start polling for progress"));

                while (!jobCompleted)
                {
                    // The loop ends after five polls in a row fail, or after more than 90 minutes
                    // with no successful poll. The time check applies only once at least one poll
                    // has succeeded. Without a first success, only the failure count ends the
                    // loop, and five failures spaced 30 seconds to one minute apart take roughly
                    // 2.5 to 5 minutes.
                    if (pollingFailures >= 5 || (lastSuccesfulPollTime.HasValue && DateTime.Now.Subtract(lastSuccesfulPollTime.Value).TotalMinutes > 90))
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Aborting operation due to timeout. Max Failures reached. Failures: {0}", pollingFailures));
                        if (lastSuccesfulPollTime.HasValue) Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Seconds passed between now and last poll: {0}", DateTime.Now.Subtract(lastSuccesfulPollTime.Value).TotalSeconds));
                        
                        GroupProgressOverride.CurrentSubOperationCode = "ABORTINGGROUPPROXY";
                        GroupProgressOverride.ShowMarquee = true;
                        ShowGroupProgress = true;
                        
                        // This is thrown out of the loop and caught by the outer catch, which
                        // records it as a global group error. The remote group is not removed
                        // here.
                        throw new OperationCanceledException("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004"); //Aborting operation due to timeout. Max Failures reached
                    }

                    OperationControllerStatus tempOperationControllerStatus = OperationControllerStatus.Idle;

                    try
                    {
                        SortedList<string, OperationControllerStatus> tempJobStatusObjects = new SortedList<string, OperationControllerStatus>();
                        SortedList<string, BaseProgressObject> tempJobProgressObjects = new SortedList<string, BaseProgressObject>();

                        new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                            res = serviceProxy.GetGroupOperationStatus(RemoteHost.AuthenticationToken, JobGroup.ID, ref tempJobStatusObjects, ref tempJobProgressObjects, ref tempOperationControllerStatus),
                                                                                null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

                        // Only a successful poll resets the failure counter and the 90-minute
                        // clock. A failed return and a thrown exception both count toward the
                        // limit of five.
                        if (res.ReturnResult == SubAgentServiceReturnResult.Success)
                        {
                            //clear failures
                            if (pollingFailures > 0)
                            {
                                //do not log this
                                pollingFailures = 0;
                            }

                            //update last successful poll time
                            lastSuccesfulPollTime = DateTime.Now;

                            //save new status/process in list
                            UpdateJobProgressList(tempJobProgressObjects);
                            // The progress list is replaced before the status list is updated.
                            // Completion handling inside UpdateJobStatusList then runs against
                            // progress from the same poll.
                            UpdateJobStatusList(tempJobStatusObjects, true);

                            //start checking for completed jobs
                            switch (tempOperationControllerStatus)
                            {
                                case OperationControllerStatus.Completed:
                                    Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Job Group ID: {0} Completed Remotely. Polling stopped", JobGroup.ID));
                                    // The loop ends on the group status reported by the helper
                                    // service, not on the per-job statuses.
                                    jobCompleted = true;

                                    //Remove group from SubAgent dictionary. Once here we know the group is idle (has completed)
                                    try
                                    {
                                        //let the subagent settle
                                        Thread.Sleep(5 * 1000);

                                        SubAgentServiceReturn res2 = null;
                                        new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                          res2 = serviceProxy.RemoveGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID),
                                                                                          null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

                                        if (res2.ReturnResult != SubAgentServiceReturnResult.Success)
                                        {
                                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely remove operation. Will be aborted after timeout by SubAgent instead");
                                            Logger.Trace(MethodBase.GetCurrentMethod().Name, res2.ReturnMessage);
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        Logger.Trace(MethodBase.GetCurrentMethod().Name, "Exception while remotely removing operation. Will be aborted after timeout by SubAgent instead", ex);
                                    }

                                    break;
                                default:
                                    //no action
                                    break;
                            }
                        }
                        else
                        {
                            //log general error
                            pollingFailures++;
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Polling remote operation failed. Total failures: {0}", pollingFailures));
                            if (res.ReturnMessage != null)
                            {
                                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        pollingFailures++;
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Polling remote operation exception. Total failures: {0}", pollingFailures), ex);
                    }

                    // While the group status is still Idle, or a poll failed before the status was
                    // set, the loop waits a full minute. After a failure the status stays Idle, so
                    // a failed poll also waits one minute, not 30 seconds.
                    if (tempOperationControllerStatus == OperationControllerStatus.Idle) //not started yet
                    {
                        Thread.Sleep(1 * 60000); //sleep a minute
                    }
                    else
                    {
                        // A group that is running is polled every 5 seconds. Once a poll has
                        // failed, the loop slows to 30 seconds until the next success resets the
                        // counter.
                        Thread.Sleep(pollingFailures > 0 ? 30 * 1000 : 5 * 1000); //sleep 30 seconds on failure else 5 seconds
                    }
                }

                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Processing Completed");
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to process operation", ex);
                lock (proxyGlobalErrors)
                {
                    proxyGlobalErrors.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, "", ErrorMessageOperationType.Agent, ErrorMessageSeverity.Error));
                }
            }
        }

        /// <summary>
        /// an extra method to cleanup and stuff in case of error or cancellations
        /// </summary>
        private void ProcessingReady(IAsyncResult ar)
        {
            try
            {
                Action state = (Action)ar.AsyncState;
                // EndInvoke rethrows anything that escaped Processing. Processing catches its own
                // exceptions, so this path mainly covers failures in the asynchronous call itself.
                state.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                // The error is recorded first, and then the call below runs again without an
                // error. After a failure ReadyEvent is therefore raised twice.
                ProcessingReady(ex);
            }

            ProcessingReady();
        }

        private void ProcessingReady(Exception error = null)
        {
            try
            {
                if (error != null)
                {
                    throw error;
                }

                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Starting ProcessingReady");
            }
            catch (Exception ex)
            {
                // something went really wrong
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "ProcessingReady Error", ex);
                lock (proxyGlobalErrors)
                {
                    proxyGlobalErrors.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, "", ErrorMessageOperationType.Agent, ErrorMessageSeverity.Error));
                }
            }
            finally
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "ProcessingReady Completed");
                //safely signal who wants to know that this operation is now completed
                controllerStatus = OperationControllerStatus.Completed;

                if (ReadyEvent != null)
                {
                    ReadyEvent(this, new JobGroupEventArgs(JobGroup, GetJobListWithStatus()));
                }
            }
        }

        /// <summary>
        /// AbortJob given a jobId
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public bool AbortJob(string jobId)
        {
            /* 1 - Remotely tell subagent to abort the job */
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                          res = serviceProxy.AbortOperation(RemoteHost.AuthenticationToken, JobGroup.ID, jobId),
                                                                null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely abort operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Abort the current active JobGroup on the host operations
        /// </summary>
        public void AbortCurrent()
        {
            /* 1 - Remotely tell subagent to abort the current job group */
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                          res = serviceProxy.AbortGroupCurrent(RemoteHost.AuthenticationToken, JobGroup.ID),
                                                                null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely abort current operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);

                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005" + "|^|" + res.ReturnResult); //Failed to remotely abort operation
            }
        }

        /// <summary>
        /// Aborts all the jobs in the job list
        /// </summary>
        public void AbortAll()
        {
            /* 1 - Remotely tell subagent to abort all the jobs in the group  */
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                          res = serviceProxy.AbortGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID),
                                                                null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely abort all group operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);

                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006" + "|^|" + res.ReturnResult); //Failed to remotely abort operation
            }
        }

        /// <summary>
        /// Cancel all the abort and continue processing jobs
        /// </summary>
        public void CancelAbort()
        {
            // The controller would have to know if an abort request was made and wait for the loop for confirmation
            // that processsing has stopped before continuing, so nothing is done here
        }

        /// <summary>
        /// Check if the current processsing has stopped aborted
        /// USED BY USERS TO DETERMINE THE STATUS OF AN ABORT
        /// </summary>
        /// <returns></returns>
        public bool IsAborting()
        {
            // Returns the value the helper service reports, and throws if the call does not
            // succeed.
            bool aborting = false;
            SubAgentServiceReturn res = new SubAgentServiceReturn();

            new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                            res = serviceProxy.IsGroupOperationAborting(RemoteHost.AuthenticationToken, JobGroup.ID, ref aborting),
                                            null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely get when the group operation is aborted");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);

                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016" + "|^|" + res.ReturnResult); //Failed to remotely get value for isgroupoperationabort
            }

            return aborting;
        }

        public void Pause()
        {
            /* 1 - Remotely tell subagent to pause the entire job group */
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                          res = serviceProxy.PauseGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID),
                                                                null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely pause group operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);

                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007" + "|^|" + res.ReturnResult); //Failed to remotely pause group operation
            }
        }

        public void Resume()
        {
            /* 1 - Remotely tell subagent to resume the entire job group */
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(SubAgentConnectionDetails, serviceProxy =>
                                                                                          res = serviceProxy.ResumeGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID),
                                                                null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.InProcess);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely resume group operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);

                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008" + "|^|" + res.ReturnResult); //Failed to remotely resume group operation
            }
        }


        /// <summary>
        /// Thread Safe operation that gets the progress of each job as of now
        /// </summary>
        /// <returns></returns>
        public SortedList<Job, BaseProgressObject> GetProgress()
        {
            SortedList<Job, BaseProgressObject> clone = new SortedList<Job, BaseProgressObject>();
            
            // In the override mode every job that is not cancelled gets its own clone of the
            // shared override, so callers cannot change the shared object.
            if (ShowGroupProgress && GroupProgressOverride != null)
            {
                lock (JobGroup.JobList)
                {
                    foreach (Job job in JobGroup.JobList)
                    {
                        if (!job.Cancelled)
                        {
                            clone.Add(job, GroupProgressOverride.Clone());
                        }
                    }
                }
            }
            else
            {
                // When the cd completes the last run could be cancelled... just copy progress object (usually MISSEDATTEMPT)
                lock (jobProgressObjects)
                {
                    foreach (KeyValuePair<Job, BaseProgressObject> progressObjects in jobProgressObjects)
                    {
                        // Copies the list but not the progress objects, which are the instances
                        // received from the last poll.
                        clone.Add(progressObjects.Key, progressObjects.Value);
                    }   
                }
            }

            return clone;
        }

        /// <summary>
        ///  Thread Safe operation that gets the results of each job as of now
        /// </summary>
        /// <returns></returns>
        public SortedList<Job, BaseOperationResult> GetResults()
        {
            SortedList<Job, BaseOperationResult> clone = new SortedList<Job, BaseOperationResult>();
            lock (JobGroup.JobList)
            {
                foreach (Job job in JobGroup.JobList)
                    clone.Add(job, job.OperationResult.Clone());
            }
            return clone;
        }

        /// <summary>
        /// Thread Safe operation that gets the errors of each job as of now
        /// </summary>
        /// <returns></returns>
        public SortedList<Job, List<ErrorMessage>> GetErrors()
        {
            SortedList<Job, List<ErrorMessage>> results;

            lock (jobErrorMessages)
            {
                results = new SortedList<Job, List<ErrorMessage>>();
                foreach (KeyValuePair<Job, List<ErrorMessage>> k in jobErrorMessages)
                {
                    // Copies the list, but each error list is shared with the stored one.
                    results.Add(k.Key, k.Value);
                }   
            }

            return results;
        }

        /// <summary>
        /// Get a list of Errors not associated with a particular job
        /// </summary>
        /// <returns></returns>
        public List<ErrorMessage> GetGlobalGroupErrors()
        {
            lock (proxyGlobalErrors)
            {
                // Returns a copy so callers can enumerate it while workers add errors.
                return proxyGlobalErrors.ToList();
            }
        }

        /// <summary>
        /// Thread safe operation that gets a SortedList containing the operation status for all jobs in the group
        /// </summary>
        /// <returns></returns>
        public SortedList<Job, OperationControllerStatus> GetJobListWithStatus()
        {
            SortedList<Job, OperationControllerStatus> results;

            lock (jobOperationControllerStatus)
            {
                results = new SortedList<Job, OperationControllerStatus>();

                foreach (KeyValuePair<Job, OperationControllerStatus> entry in jobOperationControllerStatus)
                {
                    results.Add(entry.Key, entry.Value);
                }   
            }
            
            return results;
        }
        
        /// <summary>
        /// Get status of the controller. we are only suppose to use this in the case we didnt ask to be isted for events
        /// its less ideal but we still need some kind of sync in case the events fail for some reason
        /// </summary>
        /// <returns></returns>
        public OperationControllerStatus GetOperationStatus()
        {
            return controllerStatus;
        }
        
        // Single Job Events
        // there is a single event for each job, as soon as it is done
        // no garantees will be made that it will actually occur, but everytime it will a different job in the list will be completed
        public event EventHandler<JobEventArgs> JobReadyEvent;
        public event EventHandler<JobEventArgs> JobStartedEvent;

        /// <summary>
        /// GroupJob Event. This will be fired when the entire list of jobs is completed. This is GARANTEED to happen
        /// </summary>
        public event EventHandler<JobGroupEventArgs> ReadyEvent;

        /// <summary>
        /// Notification that something occured that needs to be brought to the users attention to somewhere
        /// </summary>
        public event EventHandler<ErrorMessageEventArgs> MessageEvent;
        #endregion

        #region Shared Locations Support

        /// <summary>
        /// Handle all locations that have to be shared as per the job type
        /// </summary>
        /// <param name="job"></param>
        private void HandleSharedLocations(Job job)
        {
            if (job.HostType == HostType.LannotoAgent)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Handling shared locations for job " + job.ID);

                List<LocalBackupLocation> backupLocations = ProviderFactory.
                                                                 OperationControllerManager.
                                                                 GetShareableBackupLocations(Logger,
                                                                                             ProviderFactory.
                                                                                                 ShareableLocationProvider,
                                                                                             job).ToList();
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Retrieved {0} shareable locations", backupLocations.Count));

                IHostEnvironmentProvider hypervEnvironmentProvider = ProviderFactory.GetHyperVRemoteEnvironmentProvider(Logger);

                List<LocalBackupLocation> modifiedLocations = new List<LocalBackupLocation>();
                foreach (LocalBackupLocation localBackupLocation in backupLocations)
                {
                    try
                    {
                        // Restore and download jobs reject a location that already has a shared
                        // path.
                        if (job.JobType.OperationType == JobOperationType.RestoreVm || job.JobType.OperationType == JobOperationType.DownloadVm) //only one location allowed
                        {
                            if (!string.IsNullOrEmpty(localBackupLocation.SharedAsPath))
                            {
                                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011");
                            }
                        }

                        /* determine which host contains this location */
                        Host backupLocationHost = null;
                        
                        if (localBackupLocation.ConnectedToHost != null)
                        {
                            backupLocationHost = BackupLocationParentHost.CopyAsHost(localBackupLocation.ConnectedToHost);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Set backupLocationHost to localBackupLocation.ConnectedToHost");
                        }

                        /* determine share username/password */
                        string userName;
                        string password;

                        // When no credentials are set, or both the user name and the password are
                        // empty, the user is resolved against backupLocationHost, which is null
                        // for a local location. The cast assumes that any credentials present are
                        // UserAccountCredential.
                        if (localBackupLocation.SharedAsCredentials == null ||
                            (string.IsNullOrEmpty(((UserAccountCredential)localBackupLocation.SharedAsCredentials).Username) &&
                             string.IsNullOrEmpty(((UserAccountCredential)localBackupLocation.SharedAsCredentials).Password)))
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Construct LannotoUser");
                            LannotoUser lannotoUser = ProviderFactory.LannotoUsersProvider.GetLastUserOrConstructNewIfNecessary(backupLocationHost); //try and use the altarouser that managed
                            UserAccountCredential lannotoUserCredential = (UserAccountCredential)lannotoUser.Credentials;
                            userName = lannotoUserCredential.Username;
                            password = lannotoUserCredential.Password;
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("LannotoUser {0} retrieved", userName));
                        }
                        else // this can only be a hyper-v guest
                        {
                            userName = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Username;
                            password = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Password;
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("SharedAsCredentials user {0} already set", userName));
                        }

                        /* determine if we need to share it locally or remotely(via agent) */
                        if (localBackupLocation.ConnectedToHost == null) //this is a local location
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Shareable location: {0} is connected to the agent. Check for sharing locally", localBackupLocation));
                            if (!ProviderFactory.AgentEnvironmentProvider.IsLocalBackupLocationShared(localBackupLocation))
                            {
                                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Location is not already shared. Will share it"));

                                // The fifth argument is the read-write flag. Cleanup, download and
                                // share-locations jobs share the location read-only. The last
                                // argument is true only for restore.
                                ProviderFactory.AgentEnvironmentProvider.ShareLocalBackupLocation(localBackupLocation, userName, password, string.Empty,
                                                          job.JobType.OperationType != JobOperationType.CleanupAgent &&
                                                          job.JobType.OperationType != JobOperationType.DownloadVm &&
                                                          job.JobType.OperationType != JobOperationType.ShareLocations,
                                                          //Read and write if it is not just cleanup job or download vm or share locations. Otherwise read only
                                                          job.JobType.OperationType == JobOperationType.RestoreVm); // if restoring to a location is restoring to root

                                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Location shared successfully"));
                            }
                        }
                        else // this is remote 
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name,
                                         String.Format(
                                             "Shareable location: {0} is hosted on a different machine than the one running the operation. We need to communicate with {1} and share there",
                                             localBackupLocation, backupLocationHost != null ? backupLocationHost.HostAddress : "NA"));
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "BackupLocationHost: " + backupLocationHost.HostAddress);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation: " + localBackupLocation);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "username: " + userName);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost.HostAddress: " + localBackupLocation.ConnectedToHost.HostAddress);

                            // Unlike the local case, a share-locations job gets read-write access
                            // here.
                            hypervEnvironmentProvider.ShareLocalBackupLocation(backupLocationHost, localBackupLocation, userName, password,
                                                                               localBackupLocation.ConnectedToHost.HostAddress,
                                                                               job.JobType.OperationType !=
                                                                               JobOperationType.CleanupAgent &&
                                                                               job.JobType.OperationType !=
                                                                               JobOperationType.DownloadVm,
                                                                               job.JobType.OperationType ==
                                                                               JobOperationType.RestoreVm);
                            // if restoring to a location is restoring to root (same as local case above)
                        }

                        modifiedLocations.Add(localBackupLocation);
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Failed to handle shared location: {0}", localBackupLocation), ex);
                    }
                }

                if (modifiedLocations.Any())
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Will update {0} locations with their respective shared details", modifiedLocations.Count));
                    ProviderFactory.OperationControllerManager.SetShareableBackupLocations(Logger, job, modifiedLocations);
                }
            }
        }

        /// <summary>
        /// Deletes the share only when the second segment of SharedAsPath starts with
        /// "LannotoTemp-" and ends with "$". For example, \\host\LannotoTemp-x$ splits into "host"
        /// and "LannotoTemp-x$", and that share is deleted. Every error is caught and traced, so a
        /// failure here never stops result collection.
        /// </summary>
        private void DeleteTemporaryRestoreShare(Job job)
        {
            try
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Deleting temporary restore share");
                RestoreParameters restoreParameters = (RestoreParameters)job.OperationParameters;

                if (restoreParameters.RestoreFromLocation is LocalBackupLocation)
                {
                    LocalBackupLocation localBackupLocation = (LocalBackupLocation)restoreParameters.RestoreFromLocation;

                    string sharedAsPath = localBackupLocation.SharedAsPath;
                    // Empty segments are removed, so the leading backslashes of a UNC path produce
                    // no entries and index 1 is the share name.
                    string[] pathParts = sharedAsPath.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);

                    if (pathParts.Length >= 2)
                    {
                        string secondPart = pathParts[1];

                        if (secondPart.StartsWith("LannotoTemp-", StringComparison.OrdinalIgnoreCase) &&
                            secondPart.EndsWith("$", StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name,
                                         "Local location has an LannotoTemp share which must be deleted");
                            
                            ProviderFactory.AgentEnvironmentProvider.DeleteDriveShare(localBackupLocation);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Share deleted");
                        }
                    }
                }
                else
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name,
                                "Location is not a local location so there is no sharing");
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Exception occured while deleting temporary restore share", ex);
            }
        }

        #endregion
    }
}
