/*
 * Runs one job on the offsite server through a client proxy and blocks until the server reports
 * that the retention step is complete. RunJob opens a session, applies the returned token to the
 * context's connection details, starts the job and a keep-alive timer, then polls
 * CheckRetentionStatus and forwards progress to the context's callback. Teardown follows a fixed
 * order: stop the keep-alive timer, end the job and read its result, then end the session. The
 * keep-alive callback runs on timer ticks and shares clientProxy, sessionId and the
 * failure-tracking fields with RunJob.
 */
using System;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Controllers.Common.OffsiteProviders.JobContext;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Ground.Providers.OptionSupport;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
    internal class RemoteJobRunner
    {
        #region Fields
        private readonly RemoteJobContext jobContext;
        private readonly IProviderFactory providerFactory;
        /// <summary>
        /// Created by StartSession. Every later call in RunJob and in the keep-alive callback goes
        /// through it, so it is null until a session has been started.
        /// </summary>
        private Proxy clientProxy;
        private readonly ILogProvider logger;
        /// <summary>
        /// Taken from the StartSession response and sent with every job instruction and with
        /// EndSession.
        /// </summary>
        private string sessionId;
        /// <summary>
        /// Loaded once in the constructor. Only KeepAliveDeafTimeout is read from it here.
        /// </summary>
        private readonly IOBSCommonOptions obsCommonOptions;
        
        /// <summary>
        /// Subscription returned by Observable.Timer. Disposing it stops further keep-alive ticks.
        /// </summary>
        private IDisposable keepAliveTimer;
        /// <summary>
        /// Set while a keep-alive request is in flight, so a tick that arrives in the meantime does
        /// nothing instead of sending a second request.
        /// </summary>
        private bool keepAliveWorking;
        // Flag raised when the KeepAlive timeout expires
        private bool keepAliveFailed;
        /// <summary>
        /// UTC time of the first keep-alive failure in the current run of failures. It is cleared
        /// on the next success and is used to measure how long the server has been unreachable.
        /// </summary>
        private DateTime? keepAliveFirstFailure;
        #endregion

        #region Constructor
        public RemoteJobRunner(RemoteJobContext jobContext, IProviderFactory providerFactory, ILogProvider logger)
        {
            this.jobContext = jobContext;
            this.providerFactory = providerFactory;
            this.logger = logger;
            obsCommonOptions = SblStoreHelper.GetInception().LoadOptions<OBSCommonOptions>();
        }
        #endregion Constructor

        #region RemoteJob

        /// <summary>
        /// Blocks until polling ends and returns the server's result for the job. If StartSession
        /// throws, nothing else runs and EndSession is not attempted, because that call sits
        /// outside the try. Errors from EndSession are only logged, so they never replace the
        /// result or an earlier exception.
        /// </summary>
        public BaseOperationResult RunJob()
        {
            var serverStartSession = StartSession();
            sessionId = serverStartSession.SessionId;
            Tracer.Info("Session ID = " + sessionId, this, "RunJob");
            try
            {
                // The token from the session response must be applied before StartJob, because the
                // job calls use these connection details.
                jobContext.ConnectionDetails.SetAuthenticatedDetails(serverStartSession.Jwt);

                Tracer.Info("Starting job...", this, "RunJob");
                clientProxy.JobsProxy.StartJob(jobContext.ConnectionDetails, jobContext.JobDetails, sessionId, true).ThrowIfError();
                // The timer starts only after StartJob has succeeded, so no keep-alive is sent for
                // a job that failed to start.
                StartKeepAliveTimer();
                Tracer.Info("Job started", this, "RunJob");

                // Counts every failed poll over the whole loop. It is never reset after a
                // successful poll, so three failures in total end polling, not only three in a
                // row.
                var fails = 0;
                BaseOperationResult baseOperationResult = null;
                try
                {
                    while (true)
                    {
                        try
                        {
                            var jobJobProgressResponse = clientProxy.JobsProxy.SendInstruction(
                                jobContext.ConnectionDetails, new Instruction(InstructionType.CheckRetentionStatus), sessionId, false);
                            jobJobProgressResponse.ThrowIfError();

                            var rrst =
                                JsonSerializerHelper
                                    .DeserializeFromString<RemoteSecondaryRetentionStateReturn>(
                                        jobJobProgressResponse.InstructionResponseJsonPayload);

                            // While the step is not completed, each round waits ProgressInterval
                            // before asking again, for example 1 s for the free-space wizard
                            // context. Progress is forwarded only when the server included it.
                            if (!rrst.Completed)
                            {
                                if (rrst.Progress != null)
                                {
                                    jobContext.SetProgressObject?.Invoke(rrst.Progress, false);
                                }
                                Thread.Sleep(jobContext.ProgressInterval);
                            }
                            else
                            {
                                Tracer.Info("Remote retention completed", this, "RunJob");
                                break;
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failed poll is retried after 30 s, whether the call, the error
                            // check or the JSON parse failed. On the third failure the loop stops
                            // without sleeping and falls through to EndJob.
                            Tracer.Error($"Could not retrieve progress - Attempt {++fails}", exception, "RunJob");
                            if (fails >= 3)
                            {
                                Tracer.Warn("Max failed progress attempts reached", this, "RunJob");
                                break;
                            }
                            Thread.Sleep(30000);
                        }
                    }
                }
                finally
                {
                    // The timer is stopped before EndJob, so no keep-alive instruction is sent
                    // while the job is being ended.
                    StopKeepAliveTimer();
                    var endJobResult = clientProxy.JobsProxy.EndJob(jobContext.ConnectionDetails, sessionId, false);

                    endJobResult.ThrowIfError();
                    baseOperationResult = endJobResult.Result;
                    // A successful EndJob that carries no result is turned into an exception, so
                    // callers never receive null.
                    if (baseOperationResult == null)
                    {
                        Tracer.Error("Server Operation Result is NULL", this, "RunJob");
                        throw new NullReferenceException("serverBaseOperationResult");
                    }
                }
                return baseOperationResult;
            }
            finally
            {
                try
                {
                    EndSession();
                }
                catch (Exception exception)
                {
                    Tracer.Warn("Session could not be closed", exception, this, "RunJob");
                }
            }
        }
        #endregion

        
        #region StartSession
        /// <summary>
        /// Builds a new proxy on each call and returns the session response, throwing if the server
        /// reported an error.
        /// </summary>
        private SessionResponse StartSession()
        {
            Tracer.Info("Preparing to connect to server", this, "StartSession");

            clientProxy = new Proxy(providerFactory.ProfileFolderProvider, logger);

            //Start a session with the offsite server
            Tracer.Info("Starting session...", this, "StartSession");
            var serverStartSession = clientProxy.Sessions.StartSession(jobContext.ConnectionDetails, jobContext.SessionDetails);
            serverStartSession.ThrowIfError();
            Tracer.Info("Session started", this, "StartSession");

            return serverStartSession;
        }
        #endregion

        #region End Session
        private void EndSession()
        {
            var endSessionResult = clientProxy.Sessions.EndSession(jobContext.ConnectionDetails, sessionId);
            endSessionResult.ThrowIfError();
        }
        #endregion

        private void StartKeepAliveTimer()
        {
            Tracer.Info("Starting keep alive timer", this, "StartKeepAliveTimer");
            // The first tick comes after one KeepAliveInterval, then one per interval. With a 10 s
            // interval, ticks come at 10 s, 20 s, 30 s and so on.
            keepAliveTimer =
                Observable.Timer(jobContext.KeepAliveInterval, jobContext.KeepAliveInterval)
                      .Subscribe(KeepAliveDoWork);
        }
        
        private void StopKeepAliveTimer()
        {
            Tracer.Info("Stopping keep alive timer", this, "StopKeepAliveTimer");
            // Works whether or not the timer was started. The field is cleared afterwards.
            keepAliveTimer?.Dispose();
            keepAliveTimer = null;
        }

        /// <summary>
        /// Sends one KeepAlive instruction per tick and tracks how long failures have lasted. The
        /// first failure only records the time; later failures wait until more than
        /// KeepAliveDeafTimeout has passed since then. Example with a 10 s interval and a 60 s
        /// timeout, failing from t=10 s: the ticks at 20 to 70 s wait, and the tick at 80 s (70 s
        /// elapsed) sets keepAliveFailed and disposes the timer. A success in between clears the
        /// recorded time.
        /// </summary>
        private void KeepAliveDoWork(long counts) {
            if (!keepAliveWorking) {
                try {
                    keepAliveWorking = true;
                    clientProxy.JobsProxy.SendInstruction(jobContext.ConnectionDetails, new Instruction(InstructionType.KeepAlive), sessionId, false).ThrowIfError();
                    keepAliveFirstFailure = null;
                }
                catch (Exception ex) {
                    logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Keep Alive failed", ex);

                    if (keepAliveFirstFailure != null) {
                        if (DateTime.UtcNow - keepAliveFirstFailure.Value > obsCommonOptions.KeepAliveDeafTimeout) {
                            // keepAliveFailed makes the stop happen once. A further failing tick
                            // only logs.
                            if (!keepAliveFailed) {
                                logger.Trace(this, MethodBase.GetCurrentMethod(), "Aborting job", ex);
                                keepAliveFailed = true;
                                keepAliveTimer?.Dispose();
                                logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer stopped");
                            } else {
                                logger.Trace(this, MethodBase.GetCurrentMethod(), "Job is already being aborted");
                            }
                        } else {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting for reconnect...");
                        }
                    } else {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Recording time");
                        keepAliveFirstFailure = DateTime.UtcNow;
                    }
                }
                finally {
                    // Cleared in every outcome so that the next tick can send again.
                    keepAliveWorking = false;
                }
            }
        }
    }
}
