/*
 * Runs a group of jobs on a remote SubAgent service and presents the result locally through
 * IGroupOperationController. Start preloads configuration and shares backup locations for each
 * job, then hands Processing to a thread-pool thread. Processing tests the connection, requires
 * matching protocol versions, starts the group remotely and polls until the group reports Ready or
 * the failure limits are hit. Each successful poll rebuilds the cached per-job progress and status
 * lists and raises JobStartedEvent for jobs that leave Unknown; for each job that reaches Ready it
 * fetches final details into the original Job instance, then raises MessageEvent and
 * JobReadyEvent. ProcessingReady then marks the controller Ready and raises ReadyEvent. Shared
 * SortedLists keyed by Job are guarded by locking the list itself, and the getters return new
 * lists built under those locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Proxy;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.Comparers;

namespace Lannoto.Providers.ControllersV5
{
    /// <summary>
    /// Base proxy class that hosts whatever logic is shared across all proxy classes.
    /// </summary>
    public class BaseGroupOperationControllerProxy : IGroupOperationController
    {
        protected readonly ILogProvider Logger;
        protected readonly IProviderFactory ProviderFactory;
        /// <summary>
        /// Filled in by the constructor and passed to every ProxyHelper connection. Agent hosts
        /// supply both address and token. For other host types only a password, read from disk, is
        /// set.
        /// </summary>
        protected SubAgentServiceConnectionDetails SubAgentConnectionDetails;
        protected readonly Host RemoteHost;

        private DateTime? lastErrorMessageRelayedTime;

        /// <summary>
        /// JobList holds the Job instances that callers keep. Every reply from the service is
        /// mapped back onto them by ID, and the list is locked whenever it is walked.
        /// </summary>
        public JobGroup JobGroup { get; private set; }
        public bool SupportsAbort { get; private set; }
        public bool SupportsProgress { get; private set; }
        public bool SuportsPause { get; private set; }
        public bool IsBusy { get; private set; }
        public bool IsReady { get; private set; }

        private SortedList<Job, BaseProgressObject> jobProgressObjects = new SortedList<Job, BaseProgressObject>(); //Object used to hold the individual progress objects of jobs
        private SortedList<Job, List<ErrorMessage>> jobErrorMessages = new SortedList<Job, List<ErrorMessage>>();//Object used to hold the individual error messages of jobs
        /// <summary>
        /// Errors that belong to no single job, built with an empty job ID by Processing and
        /// ProcessingReady and returned by GetGlobalGroupErrors.
        /// </summary>
        private List<ErrorMessage> proxyGlobalErrors = new List<ErrorMessage>();
        /// <summary>
        /// Starts with every job set to Unknown. UpdateJobStatusList treats a move away from
        /// Unknown as a job start and a move to Ready as a job completion.
        /// </summary>
        private SortedList<Job, OperationControllerStatus> jobOperationControllerStatus = new SortedList<Job, OperationControllerStatus>();
        /// <summary>
        /// A single progress object that GetProgress clones for every job while ShowGroupProgress
        /// is true. Processing sets its sub-operation code during connecting, idling and aborting.
        /// </summary>
        protected readonly BaseProgressObject GroupProgressOverride = new BaseProgressObject();

        /// <summary>
        /// Switches GetProgress between the group override and the per-job progress list. It is
        /// written by the processing thread and read without a lock.
        /// </summary>
        protected bool ShowGroupProgress;

        /// <summary>
        /// Set to Busy by Start and to Ready in ProcessingReady's finally block. GetOperationStatus
        /// returns it without locking.
        /// </summary>
        private OperationControllerStatus controllerStatus;

        /// <summary>
        /// Only stores its arguments and builds the connection details. No remote call is made
        /// until Start.
        /// </summary>
        public BaseGroupOperationControllerProxy(Host remotehost, JobGroup jobGroup, IProviderFactory providerFactory, ILogProvider logger)
        {
            RemoteHost = remotehost;
            JobGroup = jobGroup;
            Logger = logger;
            ProviderFactory = providerFactory;

            // Marks the override as group-level progress that offers neither pause nor abort,
            // whatever phase it currently shows.
            GroupProgressOverride.GroupProgress = true;
            GroupProgressOverride.AllowPause = false;
            GroupProgressOverride.AllowAbort = false;

            // For an agent host, the connection uses the host's own address and its authentication
            // token as the password.
            if (RemoteHost.HostType == HostType.Agent)
            {
                SubAgentConnectionDetails = new SubAgentServiceConnectionDetails()
                {
                    ServerAddress = RemoteHost.HostAddress,
                    Password = remotehost.AuthenticationToken
                };
            }
            else
            {
                // For other host types, the password comes from the token stored on disk and no
                // server address is set.
                SubAgentConnectionDetails = new SubAgentServiceConnectionDetails()
                {
                    Password = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk()
                };
            }

            lock (jobGroup.JobList)
            {
                foreach (Job job in jobGroup.JobList)
                {
                    lock (jobOperationControllerStatus)
                    {
                        // Seeds each job as Unknown so that the first polled non-Unknown status
                        // counts as a start. SortedList.Add throws if two jobs compare equal under
                        // Job's ordering.
                        jobOperationControllerStatus.Add(job, OperationControllerStatus.Unknown);
                    }
                }
            }
        }

        /// <summary>
        /// Always returns true, so callers may start this controller at any time.
        /// </summary>
        public bool CanStartNow()
        {
            return true;
        }

        /// <summary>
        /// Must be called once to begin the remote run. It returns as soon as the background
        /// processing is queued, and completion is signalled by ReadyEvent.
        /// </summary>
        public virtual void Start()
        {
            lock (JobGroup.JobList)
            {
                foreach (Job job in JobGroup.JobList)
                {
                    // Each job is wrapped in its own try block. A failure to preload or share is
                    // only traced, the remaining jobs are still prepared, and the whole group is
                    // still sent.
                    try
                    {
                        // An existing PreloadedConfig is kept. Only a missing one is fetched from
                        // the OperationControllerManager.
                        if (job.PreloadedConfig == null)
                        {
                            //Starting with 7.1 we preload config so the SubAgent doesn't have to
                            job.PreloadedConfig = ProviderFactory.OperationControllerManager.GetControllerConfiguration(Logger, job);
                        }

                        // Runs after the preload because HandleSharedLocations casts
                        // PreloadedConfig to read the backup version format.
                        HandleSharedLocations(job);
                    }
                    catch (Exception e)
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Failed to preload config for JobId {0}", job.ID), e);
                    }
                }
            }

            // Set before the asynchronous start so that GetOperationStatus already reports Busy
            // while Processing is queued.
            controllerStatus = OperationControllerStatus.Busy;

            // BeginInvoke runs Processing on a thread-pool thread. The delegate is passed as the
            // state so that ProcessingReady can call EndInvoke on it.
            Action startProcessing = Processing;
            startProcessing.BeginInvoke(ProcessingReady, startProcessing);
        }

        //Helper method to update the list to the latest
        private void UpdateJobProgressList(SortedList<string, BaseProgressObject> newList)
        {
            // The list is cleared and refilled on every poll, so a job the agent no longer
            // reports disappears from progress. Readers copy it while holding this lock.
            lock (jobProgressObjects)
            {
                jobProgressObjects.Clear();

                foreach (KeyValuePair<string, BaseProgressObject> currentItem in newList)
                {
                    // The entry keyed GROUP is skipped, so only per-job entries are mapped onto
                    // jobs.
                    if (currentItem.Key == "GROUP")
                    {
                        continue;
                    }

                    // Replies carry job IDs as strings. IDs that match no job in JobList are
                    // dropped from progress.
                    Job curremtJob = GetOriginalJobInstance(currentItem.Key);
                    if (curremtJob != null)
                    {
                        jobProgressObjects.Add(curremtJob, currentItem.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the result-related fields of the service's returned job into the caller's
        /// original instance, so anyone holding JobGroup sees the outcome. Other fields of the
        /// original are left unchanged.
        /// </summary>
        private void UpdateJobList(Job updatedJob)
        {
            Job replacementJob = GetOriginalJobInstance(updatedJob);
            if (replacementJob == null)
            {
                // Thrown when the returned ID matches no local job. ProcessCompletedJob catches it
                // and reports it as a job error.
                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012");
            }

            replacementJob.OperationResult = updatedJob.OperationResult;
            replacementJob.OperationParameters = updatedJob.OperationParameters;
            replacementJob.OperationRetrospective = updatedJob.OperationRetrospective;
            replacementJob.FollowUpJob = updatedJob.FollowUpJob;
            replacementJob.JobFollowUpBehavior = updatedJob.JobFollowUpBehavior;
        }

        //Helper method to update the list to the latest
        private void UpdateJobErrorList(Job updatedJob, IEnumerable<ErrorMessage> errorList)
        {
            // The lock covers the lookup and the replace, so GetErrors never sees a job with its
            // old list removed but no new one added.
            lock (jobErrorMessages)
            {
                Job replacementJob = GetOriginalJobInstance(updatedJob);
                if (replacementJob == null)
                {
                    throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013");
                }

                // The old entry is removed first because SortedList.Add throws on a key that
                // already exists. A job's errors are replaced, not appended.
                if (jobErrorMessages.ContainsKey(replacementJob))
                {
                    jobErrorMessages.Remove(replacementJob);
                }

                // ToList takes a snapshot, so later changes to the service's list do not reach the
                // stored errors.
                jobErrorMessages.Add(replacementJob, errorList.ToList());
            }
        }

        //Helper method to update the list to the latest
        private void UpdateJobStatusList(SortedList<string, OperationControllerStatus> newJobStatus, bool fireEvents = true)
        {
            List<Job> startedJobs = new List<Job>();
            List<Job> completedJobs = new List<Job>();

            lock (jobOperationControllerStatus)
            {
                foreach (KeyValuePair<Job, OperationControllerStatus> oldJobStatusPair in jobOperationControllerStatus)
                {
                    foreach (KeyValuePair<string, OperationControllerStatus> newJobStatusPair in newJobStatus)
                    {
                        // Only jobs present both locally and in the reply with a changed value are
                        // checked. For example, Unknown→Busy counts as a start only, Busy→Ready as
                        // a completion only, and Unknown→Ready as both.
                        if (oldJobStatusPair.Key.ID == newJobStatusPair.Key && oldJobStatusPair.Value != newJobStatusPair.Value)
                        {
                            if (oldJobStatusPair.Value == OperationControllerStatus.Unknown
                                && newJobStatusPair.Value != OperationControllerStatus.Unknown)
                            {
                                startedJobs.Add(oldJobStatusPair.Key);
                            }

                            if (oldJobStatusPair.Value != OperationControllerStatus.Ready
                                && newJobStatusPair.Value == OperationControllerStatus.Ready)
                            {
                                completedJobs.Add(oldJobStatusPair.Key);
                            }
                        }
                    }
                }

                // The list is rebuilt from the reply alone. A job missing from this poll drops out
                // of GetJobListWithStatus, and it will count as started again if it reappears
                // after being Unknown before.
                jobOperationControllerStatus.Clear();

                foreach (KeyValuePair<string, OperationControllerStatus> currentItem in newJobStatus)
                {
                    Job currentJob = GetOriginalJobInstance(currentItem.Key);
                    if (currentJob != null)
                    {
                        jobOperationControllerStatus.Add(currentJob, currentItem.Value);
                    }
                }
            }

            if (fireEvents)
            {
                // All start events are raised before any completion is processed. A job that went
                // Unknown→Ready in one poll therefore gets JobStartedEvent before its
                // JobReadyEvent.
                foreach (Job startedJob in startedJobs)
                {
                    if (JobStartedEvent != null)
                    {
                        JobStartedEvent(this, new JobEventArgs(startedJob));
                    }
                }

                foreach (Job completedJob in completedJobs)
                {
                    // ProcessCompletedJob makes another remote call for each completed job, so
                    // this poll iteration takes longer when many jobs finish at once.
                    ProcessCompletedJob(completedJob);
                }
            }
        }

        //Defensive method used to retrieve the true instance of a job
        private Job GetOriginalJobInstance(Job clonedJob)
        {
            // Matching is by ID only. The first match in JobList is returned, and null is returned
            // if there is none.
            lock (JobGroup.JobList)
            {
                foreach (Job job in JobGroup.JobList.Where(job => job.ID == clonedJob.ID))
                {
                    return job;
                }
            }

            //Return empty object if no job in JobList matches what is being requested
            return null;
        }

        //Overloaded version of ^ that accepts the jobID as a string
        private Job GetOriginalJobInstance(string jobId)
        {
            // Same lookup as the Job overload, used when the service keys its replies by ID
            // string.
            lock (JobGroup.JobList)
            {
                foreach (Job job in JobGroup.JobList.Where(job => job.ID == jobId))
                {
                    return job;
                }
            }

            //Return empty object if no job in JobList matches what is being requested
            return null;
        }

        /// <summary>
        /// Finalises one job that the poll saw reach Ready. It deletes any temporary restore share,
        /// fetches the job's final details and errors, and merges them. Any failure becomes an
        /// error for that job, and JobReadyEvent is still raised.
        /// </summary>
        private void ProcessCompletedJob(Job job)
        {
            List<ErrorMessage> jobErrors = new List<ErrorMessage>();

            try
            {
                // Only restore-type jobs can have a temporary share to remove, and that step runs
                // before the final details are fetched.
                if (job.JobType.OperationType == JobOperationType.RestoreVM
                    || job.JobType.OperationType == JobOperationType.PartialRestore)
                {
                    DeleteTemporaryRestoreShare(job);
                }

                SubAgentServiceReturn res = new SubAgentServiceReturn();
                Job updatedJob = null;
                OperationControllerStatus jobStatus = OperationControllerStatus.Unknown;
                // The service fills updatedJob, jobStatus and jobErrors through ref parameters
                // inside the connection callback.
                new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
                    serviceProxy =>
                    {
                        res = serviceProxy.GetGroupOperationJobDetails(RemoteHost.AuthenticationToken, JobGroup.ID, job.ID, ref updatedJob, ref jobStatus, ref jobErrors);
                    },
                    null,
                    SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

                if (res.ReturnResult == SubAgentServiceReturnResult.Success)
                {
                    // The service must confirm Ready. Any other status is turned into an exception
                    // and reported as an error for this job.
                    if (jobStatus != OperationControllerStatus.Ready)
                    {
                        throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014");
                    }

                    // The fields are merged before the errors are stored. Both helpers throw if
                    // the returned ID matches no local job, and the catch below handles that.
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

                    throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015");
                }
            }
            catch (Exception e)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Exception handling ProcessCompletedJob in Proxy"), e);
                // The exception becomes an error message tagged with this job's ID and is added to
                // whatever errors the service had already returned, so one failed job does not
                // stop the poll loop.
                jobErrors.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, e, job.ID, ErrorMessageOperationType.None, ErrorMessageSeverity.Error, false));
            }

            //We now know if there were any errors along the way, let's throw them to whatever might be using this object
            try
            {
                // The null check covers the case where the service call assigned null through the
                // ref parameter. No event is raised for an empty list.
                if (jobErrors != null && jobErrors.Count > 0 && MessageEvent != null)
                {
                    MessageEvent(this, new ErrorMessageEventArgs(jobErrors));
                }
            }
            catch (Exception e)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Exception handling MessageEvent in Proxy"), e);
            }

            // This sits in its own try block, so an exception in a MessageEvent handler cannot
            // stop JobReadyEvent from firing, and JobReadyEvent fires even after a failed fetch.
            try
            {
                if (JobReadyEvent != null)
                {
                    JobReadyEvent(this, new JobEventArgs(job));
                }
            }
            catch (Exception e)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Exception handling JobReadyEvent in Proxy"), e);
            }
        }

        //Asynchronous operation that handles the actual action of telling the sub agent
        //To do something and keeps polling it for operation status
        protected virtual void Processing()
        {
            try
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Starting Processing"));
                bool remoteOperationCompleted = false;
                DateTime? lastSuccessfulPoll = null;

                SubAgentServiceReturn res = null;
                try
                {
                    // While the first connection is open, every job shows the group override with
                    // a marquee and the connecting code.
                    GroupProgressOverride.CurrentSubOperationCode = "CONNECTINGTOSUBAGENT";
                    GroupProgressOverride.ShowMarquee = true;
                    GroupProgressOverride.AllowAbort = false;
                    ShowGroupProgress = true;

                    new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
                        serviceProxy =>
                        {
                            // All four steps share one connection. Each failed step throws, which
                            // skips the remaining steps and ends Processing through the outer
                            // catch.
                            res = serviceProxy.TestConnection();

                            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
                            {
                                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001");
                            }

                            // The local version is the file version of the assembly that contains
                            // this class.
                            string localProxyVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                            
                            string remoteSubAgentVersion;
							res = serviceProxy.GetProtocolVersion(out remoteSubAgentVersion);
                            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
                            {
                                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009|^|"
                                    + res.ReturnResult);
                            }

                            // The versions must compare equal. Any difference aborts before the
                            // group is started, and the error code carries both versions separated
                            // by "|^|".
                            if (VersionComparing.CompareTwoClientVersions(localProxyVersion, remoteSubAgentVersion) != 0)
                            {
                                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010|^|"
                                    + localProxyVersion
									+ "|^|"
									+ remoteSubAgentVersion);
                            }

                            res = serviceProxy.StartGroupOperation(RemoteHost.AuthenticationToken, JobGroup);
                            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
                            {
                                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002|^|"
                                    + res.ReturnResult);
                            }
                        },
                        null,
                        SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);                
                }
                finally
                {
                    GroupProgressOverride.CurrentSubOperationCode = "GROUPIDLE";
                    GroupProgressOverride.ShowMarquee = true;
                    GroupProgressOverride.AllowAbort = false;
                    ShowGroupProgress = false;
                }

                short failCounter = 0;

                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Sleeping for {0} ms so SubAgent has time to process the Queue", 2000));
                // A fixed two-second pause comes before the first poll.
                Thread.Sleep(2000);

                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Start polling for progress"));
                while (!remoteOperationCompleted)
                {
                    //Timeout the proxy operation too if it never comes back...
                    int maximumNumberOfFailuresPossibleDeterminedByTimeout = Constants.PollTimeoutInMilliseconds / 30000;
                    // There are two limits. One is consecutive failures; the other is time since
                    // the last successful poll, which applies only after at least one poll has
                    // succeeded.
                    if (failCounter >= maximumNumberOfFailuresPossibleDeterminedByTimeout
                        || (lastSuccessfulPoll.HasValue && DateTime.Now.Subtract(lastSuccessfulPoll.Value).TotalSeconds > Constants.PollTimeoutInSeconds))
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Aborting operation due to timeout. Max Failures reached. Failures: {0}", failCounter));

                        if (lastSuccessfulPoll.HasValue)
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Seconds passed between now and last poll: {0}", DateTime.Now.Subtract(lastSuccessfulPoll.Value).TotalSeconds));
                        }

                        GroupProgressOverride.CurrentSubOperationCode = "ABORTINGGROUPPROXY";
                        GroupProgressOverride.ShowMarquee = true;
                        ShowGroupProgress = true;

                        // The abort code is shown to the GUI through the override. The exception
                        // is caught by the outer catch, and the remote group is not removed on
                        // this path.
                        throw new OperationCanceledException("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004");
                    }

                    // This stays Unknown if the call throws or fails, and that value later selects
                    // the longest sleep.
                    OperationControllerStatus tempOperationControllerStatus = OperationControllerStatus.Unknown;
                    try
                    {
                        SortedList<string, OperationControllerStatus> tempJobStatusObjects = new SortedList<string, OperationControllerStatus>();
                        SortedList<string, BaseProgressObject> tempJobProgressObjects = new SortedList<string, BaseProgressObject>();

                        new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
                        serviceProxy =>
                        {
                            res = serviceProxy.GetGroupOperationStatus(RemoteHost.AuthenticationToken,
                                    JobGroup.ID, ref tempJobStatusObjects, ref tempJobProgressObjects,
                                    ref tempOperationControllerStatus);
                        },
                        null,
                        SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

                        // A non-success result counts as a failure just like an exception does,
                        // but no error is recorded until the limits are reached.
                        if (res.ReturnResult == SubAgentServiceReturnResult.Success)
                        {
                            //It worked, we reset the fail counter
                            if (failCounter > 0)
                            {
                                failCounter = 0;
                            }

                            // Only successful polls refresh the time-based limit. A run of
                            // failures does not reset it.
                            lastSuccessfulPoll = DateTime.Now;

                            // Progress is stored before statuses, so completion events raised from
                            // UpdateJobStatusList come after this poll's progress is already
                            // visible.
                            UpdateJobProgressList(tempJobProgressObjects);
                            UpdateJobStatusList(tempJobStatusObjects);

                            OperationControllerStatus groupStatus = tempOperationControllerStatus;

                            // Only the group status ends the loop. Individual jobs reaching Ready
                            // do not.
                            if (groupStatus == OperationControllerStatus.Ready)
                            {
                                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Job Group ID: {0} Completed Remotely. Polling stopped", JobGroup.ID));
                                remoteOperationCompleted = true;

                                try
                                {
                                    //If the proxy side of things has completed and set whatever it needs to set to finish the operation
                                    //But the Operation Controller doesn't finish it stalls, and we can't know if the service finished or not
                                    //So we kill it manually "just in case"...
                                    Thread.Sleep(5000);

                                    SubAgentServiceReturn res2 = null;
                                    new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
                                    serviceProxy =>
                                    {
                                        res2 = serviceProxy.RemoveGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID);
                                    },
                                    null,
                                    SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

                                    // res2 is checked after the connection returns. If
                                    // OpenConnection throws before the callback runs, the catch
                                    // below traces it instead.
                                    if (res2.ReturnResult != SubAgentServiceReturnResult.Success)
                                    {
                                        Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely remove operation. Will be aborted after timeout by SubAgent instead");
                                        Logger.Trace(MethodBase.GetCurrentMethod().Name, res2.ReturnMessage);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Exception while remotely removing operation. Will be aborted after timeout by SubAgent instead", e);
                                }                                 
                            }
                        }
                        else
                        {
                            failCounter++;
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Polling remote operation failed. Total failures: {0}", failCounter));
                            if (res.ReturnMessage != null)
                            {
                                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                            }
                        }
                        
                    }
                    catch (Exception e)
                    {
                        // Exceptions raised by the connection or by the update helpers count
                        // toward the same failure limit as unsuccessful results.
                        failCounter++;
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Polling remote operation exception. Total failures: {0}", failCounter), e);
                    }

                    // An Unknown group status waits 60 s. Otherwise the wait is 30 s after a
                    // failure and 5 s when healthy. Even after Ready, one more 5 s sleep comes
                    // before the loop ends.
                    if (tempOperationControllerStatus == OperationControllerStatus.Unknown)
                    {
                        Thread.Sleep(60000);
                    }
                    else
                    {
                        Thread.Sleep(failCounter > 0 ? 30000 : 5000);
                    }
                }

                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Processing Completed"));
            }
            catch (Exception e)
            {
                // The error is not linked to a job. Callers see it only through
                // GetGlobalGroupErrors, since no MessageEvent is raised here.
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to process operation", e);

                lock (proxyGlobalErrors)
                {
                    proxyGlobalErrors.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, e, "", ErrorMessageOperationType.None, ErrorMessageSeverity.Error, false));
                }
            }
        }

        /// <summary>
        /// The AsyncCallback for the BeginInvoke in Start. EndInvoke rethrows anything Processing
        /// let escape, and such errors are routed to the overload that records them.
        /// </summary>
        private void ProcessingReady(IAsyncResult ar)
        {
            try
            {
                Action startProcessing = (Action)(ar.AsyncState);
                startProcessing.EndInvoke(ar);
            }
            catch (Exception e)
            {
                ProcessingReady(e);
            }

            ProcessingReady();
        }

        /// <summary>
        /// Recording an error and finishing share one path. A passed exception is rethrown into the
        /// catch so it is stored like other global errors.
        /// </summary>
        private void ProcessingReady(Exception error = null)
        {
            try
            {
                if (error != null)
                {
                    throw error;
                }

                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Starting ProcessingReady"));
            }
            catch (Exception e)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("ProcessingReady Error"), e);

                lock (proxyGlobalErrors)
                {
                    proxyGlobalErrors.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, e, "", ErrorMessageOperationType.None, ErrorMessageSeverity.Error, false));
                }
            }
            finally
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("ProcessingReady Completed"));

                // The finally block sets Ready and raises ReadyEvent with a status snapshot, so
                // completion is signalled even when processing failed.
                controllerStatus = OperationControllerStatus.Ready;
                if (ReadyEvent != null)
                {
                    ReadyEvent(this, new JobGroupEventArgs(JobGroup, GetJobListWithStatus()));
                }
            }
        }

        /// <summary>
        /// Asks the service to abort one job. A refused request is traced and returned as false,
        /// but an exception from the connection itself still propagates.
        /// </summary>
        public bool AbortJob(string jobId)
        {
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
            serviceProxy =>
            {
                res = serviceProxy.AbortOperation(RemoteHost.AuthenticationToken, JobGroup.ID, jobId);
            },
            null,
            SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely abort operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the service to abort the group's current work. Unlike AbortJob, a refused request
        /// throws with the service result appended to the error code.
        /// </summary>
        public void AbortCurrent()
        {
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
            serviceProxy =>
            {
                res = serviceProxy.AbortGroupCurrent(RemoteHost.AuthenticationToken, JobGroup.ID);
            },
            null,
            SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely abort current operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005|^|" + res.ReturnResult);
            }
        }

        /// <summary>
        /// Asks the service to abort the whole group. A refused request throws, and the local
        /// polling is left to observe the outcome.
        /// </summary>
        public void AbortAll()
        {
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
            serviceProxy =>
            {
                res = serviceProxy.AbortGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID);
            },
            null,
            SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely abort all group operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006|^|" + res.ReturnResult);
            }
        }

        /// <summary>
        /// Does nothing, so cancelling an abort has no effect on the remote group.
        /// </summary>
        public void CancelAbort()
        {
        }

        /// <summary>
        /// Asks the service each time rather than caching. The result defaults to false until the
        /// service sets it through the ref parameter.
        /// </summary>
        public bool IsAborting()
        {
            bool aborting = false;
            SubAgentServiceReturn res = new SubAgentServiceReturn();

            new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
            serviceProxy =>
            {
                res = serviceProxy.IsGroupOperationAborting(RemoteHost.AuthenticationToken, JobGroup.ID, ref aborting);
            },
            null,
            SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely get when the group operation is aborted");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016|^|" + res.ReturnResult);
            }

            return aborting;
        }


        /// <summary>
        /// Throttling is not offered by this proxy, and both throttle calls throw
        /// NotSupportedException.
        /// </summary>
        public void ThrottleAll(long bytesPerSecond)
        {
            throw new NotSupportedException();
        }

        public void ThrottleJob(string jobId, long bytesPerSecond)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Pause and Resume forward to the service for the whole group and throw with the service
        /// result when refused.
        /// </summary>
        public void Pause()
        {
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
            serviceProxy =>
            {
                res = serviceProxy.PauseGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID);
            },
            null,
            SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely pause group operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007|^|" + res.ReturnResult);
            }
        }

        public void Resume()
        {
            SubAgentServiceReturn res = new SubAgentServiceReturn();
            new ProxyHelper<ISubAgentService>().OpenConnection(this.SubAgentConnectionDetails,
            serviceProxy =>
            {
                res = serviceProxy.ResumeGroupOperation(RemoteHost.AuthenticationToken, JobGroup.ID);
            },
            null,
            SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

            if (res.ReturnResult != SubAgentServiceReturnResult.Success)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to remotely resume group operation");
                Logger.Trace(MethodBase.GetCurrentMethod().Name, res.ReturnMessage);
                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008|^|" + res.ReturnResult);
            }
        }

        //helper methods so we don't risk messing with any lists used by the GUI
        public SortedList<Job, BaseProgressObject> GetProgress()
        {
            SortedList<Job, BaseProgressObject> returnList = new SortedList<Job, BaseProgressObject>();

            if (ShowGroupProgress && GroupProgressOverride != null)
            {
                lock (JobGroup.JobList)
                {
                    foreach (Job j in JobGroup.JobList)
                    {
                        if (j.Cancelled)
                        {
                            continue;
                        }

                        returnList.Add(j, GroupProgressOverride.Clone());
                    }

                    return returnList;
                }
            }

            lock (jobProgressObjects)
            {
                foreach (KeyValuePair<Job, BaseProgressObject> currentJobProgress in jobProgressObjects)
                {
                    returnList.Add(currentJobProgress.Key, currentJobProgress.Value);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Each job's OperationResult is cloned, so callers cannot change the results held in
        /// JobGroup.
        /// </summary>
        public SortedList<Job, BaseOperationResult> GetResults()
        {
            SortedList<Job, BaseOperationResult> returnList = new SortedList<Job, BaseOperationResult>();

            lock (JobGroup.JobList)
            {
                foreach (Job j in JobGroup.JobList)
                {
                    returnList.Add(j, j.OperationResult.Clone());
                }
            }

            return returnList;
        }

        /// <summary>
        /// The returned list is new, but each job's inner error list is the same instance that
        /// UpdateJobErrorList stored.
        /// </summary>
        public SortedList<Job, List<ErrorMessage>> GetErrors()
        {
            lock (jobErrorMessages)
            {
                SortedList<Job, List<ErrorMessage>> returnList = new SortedList<Job, List<ErrorMessage>>();

                foreach (KeyValuePair<Job, List<ErrorMessage>> currentJobErrors in jobErrorMessages)
                {
                    returnList.Add(currentJobErrors.Key, currentJobErrors.Value);
                }

                return returnList;
            }
        }

        //This adds a spot for "global" errors encountered by the proxy
        //additionally if there are more used by the other proxies this is a good place to merge it
        public List<ErrorMessage> GetGlobalGroupErrors()
        {
            lock (proxyGlobalErrors)
            {
                return proxyGlobalErrors.ToList();
            }
        }

        /// <summary>
        /// The snapshot reflects only the last successful poll, or every job as Unknown if no poll
        /// has succeeded yet.
        /// </summary>
        public SortedList<Job, OperationControllerStatus> GetJobListWithStatus()
        {
            lock (jobOperationControllerStatus)
            {
                SortedList<Job, OperationControllerStatus> returnList = new SortedList<Job, OperationControllerStatus>();

                foreach (KeyValuePair<Job, OperationControllerStatus> currentOperationController in jobOperationControllerStatus)
                {
                    returnList.Add(currentOperationController.Key, currentOperationController.Value);
                }

                return returnList;
            }
        }

        public OperationControllerStatus GetOperationStatus()
        {
            return controllerStatus;
        }


        //Events
        public event EventHandler<JobEventArgs> JobReadyEvent;
        /// <summary>
        /// These events are raised on the processing thread, not on the thread that called Start.
        /// Handlers that touch UI must marshal the call themselves.
        /// </summary>
        public event EventHandler<JobEventArgs> JobStartedEvent;
        public event EventHandler<JobGroupEventArgs> ReadyEvent;
        public event EventHandler<ErrorMessageEventArgs> MessageEvent;

        /// <summary>
        /// Shares the backup locations used by an agent job and stores the updated shared details.
        /// </summary>
        private void HandleSharedLocations(Job job)
        {
            // Only agent-hosted jobs are processed. For other host types this method does nothing.
            if (job.HostType == HostType.Agent)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Handling shared locations for job " + job.ID);
                List<BackupLocationIsPrimary> shareableBackupLocations = ProviderFactory.OperationControllerManager.GetShareableBackupLocations(Logger, 
                    ProviderFactory.ShareableLocationProvider,
                    job).ToList();

                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Retrieved {0} shareable locations", shareableBackupLocations.Count));

                // The Hyper-V remote environment provider is obtained once and is used only for
                // locations attached to another host.
                IHostEnvironmentProvider hostEnivronmentProvider = ProviderFactory.GetHyperVRemoteEnvironmentProvider(Logger);

                List<LocalBackupLocation> updatedBackupLocations = new List<LocalBackupLocation>();
                foreach (BackupLocationIsPrimary b in shareableBackupLocations)
                {
                    // Each location has its own try block. A location that throws is traced and
                    // skipped, and only the locations that succeed are saved back.
                    try
                    {
                        if (job.JobType.OperationType == JobOperationType.RestoreVM
                            || job.JobType.OperationType == JobOperationType.BootFromBackup
                            || job.JobType.OperationType == JobOperationType.PartialRestore)
                        {
                            // For restore and boot jobs, a location that already has a
                            // SharedAsPath is rejected, and that location is skipped.
                            if (!String.IsNullOrEmpty(b.BackupLocation.SharedAsPath))
                            {
                                throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011");
                            }
                        }

                        Host backupLocationHost = null;
                        // A location with ConnectedToHost lives on another machine. That host is
                        // copied into a Host for the credential lookup and the remote share call,
                        // and it stays null for locations on the agent itself.
                        if (b.BackupLocation.ConnectedToHost != null)
                        {
                            backupLocationHost = BackupLocationParentHost.CopyAsHost(b.BackupLocation.ConnectedToHost);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Set backupLocationHost to localBackupLocation.ConnectedToHost");
                        }

                        string secondaryCredentialsUsername;
                        string secondaryCredentialsPassword;

                        // If credentials are missing, or both username and password are empty, an
                        // account is obtained from the users provider for the location's host,
                        // with a null host meaning the agent.
                        if (b.BackupLocation.SharedAsCredentials == null
                            || (String.IsNullOrEmpty(b.BackupLocation.SharedAsCredentials.Username)
                                && String.IsNullOrEmpty(b.BackupLocation.SharedAsCredentials.Password)))
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Construct LannotoUser");
                            UserAccountCredential userAlCred = ProviderFactory.LannotoUsersProvider.GetLastUserOrConstructNewIfNecessary(backupLocationHost).Credentials;
                            secondaryCredentialsUsername = userAlCred.Username;
                            secondaryCredentialsPassword = userAlCred.Password;
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("LannotoUser {0} retrieved", secondaryCredentialsUsername));
                        }
                        else
                        {
                            secondaryCredentialsUsername = b.BackupLocation.SharedAsCredentials.Username;
                            secondaryCredentialsPassword = b.BackupLocation.SharedAsCredentials.Password;

                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("SharedAsCredentials user {0} already set", secondaryCredentialsUsername));
                        }

                        // Version5 is the default. Backup jobs read the format from
                        // BackupPreloadedConfig, ImmediateBackup and OffsiteCopy jobs from
                        // OffsiteCopyPreloadedConfig, and restores from RestoreParameters. A
                        // failed cast throws and skips the location.
                        BackupVersionFormat backupVersionFormat = BackupVersionFormat.Version5;
                        bool hasBackupSettings = false;

                        if (job.JobType.OperationType == JobOperationType.Backup)
                        {
                            backupVersionFormat = ((BackupPreloadedConfig)job.PreloadedConfig).VirtualMachine.BackupSettings.BackupVersionFormat;
                            hasBackupSettings = true;
                        }
                        else if (job.JobType.OperationType == JobOperationType.ImmediateBackup
                            || job.JobType.OperationType == JobOperationType.OffsiteCopy)
                        {
                            backupVersionFormat = ((OffsiteCopyPreloadedConfig)job.PreloadedConfig).VirtualMachine.BackupSettings.BackupVersionFormat;
                            hasBackupSettings = true;
                        }
                        else if (job.JobType.OperationType == JobOperationType.RestoreVM
                            || job.JobType.OperationType == JobOperationType.PartialRestore)
                        {
                            backupVersionFormat = ((RestoreParameters)job.OperationParameters).BackupVersionFormat;
                        }

                        // Version5 is accepted only for restores. For example, a BootFromBackup
                        // job keeps the Version5 default and so reaches this exception for each
                        // location.
                        if (backupVersionFormat == BackupVersionFormat.Version5
                            && job.JobType.OperationType != JobOperationType.RestoreVM
                            && job.JobType.OperationType != JobOperationType.PartialRestore)
                        {
                            //SENDING V5 STORE KEY/KEY MANAGER NOT SUPPORTED ANYMORE BECAUSE SHARING OF V5 COVBS/COVMs NOT SUPPORTED!
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "V5 format detected. Sharing of V5 backup folders not supported anymore");
                            throw new Exception("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_017");
                        }

                        if (b.BackupLocation.ConnectedToHost == null)
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Shareable location: {0} is connected to the agent. Check for sharing locally", b));

                            // The share is created only if the agent reports it does not exist
                            // yet, so a location that is already shared is still added to the
                            // update list.
                            if (!ProviderFactory.AgentEnvironmentProvider.IsLocalBackupLocationShared(b.BackupLocation))
                            {
                                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Location is not already shared. Will share it"));

                                // The arguments in order are credentials, an empty host address
                                // for a local share, the primary flag, whether the job is a
                                // restore, whether the format is Version6, and whether backup
                                // settings were read.
                                ProviderFactory.AgentEnvironmentProvider.ShareLocalBackupLocation(b.BackupLocation,
                                    secondaryCredentialsUsername,
                                    secondaryCredentialsPassword,
                                    string.Empty,
                                    b.IsPrimary,
                                    job.JobType.OperationType == JobOperationType.RestoreVM
                                        || job.JobType.OperationType == JobOperationType.PartialRestore,
                                    backupVersionFormat == BackupVersionFormat.Version6,
                                    hasBackupSettings);

                                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Location shared successfully"));
                            }
                        }
                        else
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Shareable location: {0} is hosted on a different machine than the one running the operation. We need to communicate with {1} and share there", b, backupLocationHost != null ? backupLocationHost.HostAddress : "NA"));
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "BackupLocationHost: " + backupLocationHost.HostAddress);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation: " + b);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "username: " + secondaryCredentialsUsername);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost.HostAddress: " + b.BackupLocation.ConnectedToHost.HostAddress);

                            // The remote share call gets the location's host and also passes that
                            // host's address explicitly.
                            hostEnivronmentProvider.ShareLocalBackupLocation(backupLocationHost,
                                b.BackupLocation,
                                secondaryCredentialsUsername,
                                secondaryCredentialsPassword,
                                b.BackupLocation.ConnectedToHost.HostAddress,
                                b.IsPrimary,
                                job.JobType.OperationType == JobOperationType.RestoreVM
                                    || job.JobType.OperationType == JobOperationType.PartialRestore,
                                backupVersionFormat == BackupVersionFormat.Version6,
                                hasBackupSettings);
                        }

                        // The location object is added after sharing, so whatever the share calls
                        // set on it is what SetShareableBackupLocations receives.
                        updatedBackupLocations.Add(b.BackupLocation);
                    }
                    catch (Exception e)
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Failed to handle shared location: {0}", b.BackupLocation), e);
                    }
                }

                // Nothing is written back when every location failed or none were shareable.
                if (updatedBackupLocations.Any())
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Will update {0} locations with their respective shared details", updatedBackupLocations.Count));
                    ProviderFactory.OperationControllerManager.SetShareableBackupLocations(Logger,
                        job,
                        updatedBackupLocations);
                }
            }
        }

        /// <summary>
        /// Deletes the share only when the second segment of the path (for example, the share name
        /// in \\host\LannotoTemp-x$\dir) starts with "LannotoTemp-" and ends with "$". Other shares
        /// are left alone. Errors are only traced.
        /// </summary>
        private void DeleteTemporaryRestoreShare(Job job)
        {
            try
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Deleting temporary restore share");

                // The cast assumes restore jobs carry RestoreParameters. If it fails, the
                // exception is caught below and only traced.
                RestoreParameters restoreParams = (RestoreParameters) job.OperationParameters;

                if (restoreParams.RestoreFromLocation is LocalBackupLocation)
                {
                    LocalBackupLocation l = (LocalBackupLocation)restoreParams.RestoreFromLocation;

                    // Splitting on backslashes with empty entries removed gives, for example,
                    // \\srv\Backups\dir → ["srv","Backups","dir"]. "Backups" does not start with
                    // the temporary prefix, so that share is kept.
                    string[] splitted = l.SharedAsPath.Split(new[] {@"\"}, StringSplitOptions.RemoveEmptyEntries);

                    // Paths with fewer than two segments, such as a bare drive path, are left
                    // untouched.
                    if (splitted.Length >= 2)
                    {
                        string shareName = splitted[1];

                        if (shareName.StartsWith("LannotoTemp-", StringComparison.OrdinalIgnoreCase)
                            && shareName.EndsWith("$", StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Local location has an LannotoTemp share which must be deleted");
                            ProviderFactory.AgentEnvironmentProvider.DeleteDriveShare(l);
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Share deleted");
                        }
                    }
                }
                else
                {
                    // Locations that are not LocalBackupLocation have no agent share to remove.
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Location is not a local location so there is no sharing");
                }
            }
            catch (Exception e)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Exception occured while deleting temporary restore share", e);
            }
        }
    }
}
