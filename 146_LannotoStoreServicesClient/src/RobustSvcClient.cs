/*
 * Wraps a WCF service channel in a server-side term, with Polly policies around every call and a
 * background heartbeat. StartTerm stores the credentials and then reads Channel inside
 * RobustExecute. Channel asks the client cache for a client and passes InitClient as its
 * initializer, which starts the term or resumes it by termKey and replaces the heartbeat timer.
 * Each service call goes through RobustExecute, which picks a policy by calling member name and
 * records attempts, duration and failure details. StopTerm and Release move termState forward, and
 * Release also stops a term left running and tears down the heartbeat.
 */
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Services.Contracts;
using static Lannoto.Common.Tracing.Sources.DefaultSources;

namespace Lannoto.Store.Services.Client
{
    public delegate void TracingAction();
    public delegate T TracingFunc<T>();

    internal abstract class RobustSvcClient<WcfSvcT> : Releasable, IHeartBeat where WcfSvcT : class, ITermControl, IHeartBeat
    {
        /// <summary>
        /// Term lifecycle: Init until StartTerm succeeds, then Started, Stopping while a stop call
        /// is in flight or after one has failed, Stopped once the stop has run, and Released after
        /// Release.
        /// </summary>
        protected enum TermStates
        {
            Init,
            Started,
            Stopping,
            Stopped,
            Released
        }

        private readonly WcfRobustClientCache<WcfSvcT> wcfClientCache;
        private readonly PollyRegistry pollyRegistry;
        private readonly ITermClientOptions termClientOptions;
        private HeartbeatInvoker heartbeatInvoker;
        /// <summary>
        /// Null until the first channel has started the term; once it is set, every later channel
        /// resumes this key rather than opening a second term.
        /// </summary>
        private TermKey termKey;
        /// <summary>
        /// Null means no term has been requested, and InitChannel refuses to run in that case.
        /// </summary>
        protected ServiceAuthDetails authDetails;
        protected TermParams startTermParams;
        protected TermStates termState = TermStates.Init;

        public RobustSvcClient(WcfRobustClientCache<WcfSvcT> wcfClientCache, PollyRegistry pollyRegistry,
            ITermClientOptions termClientOptions)
        {
            this.wcfClientCache = wcfClientCache;
            this.pollyRegistry = pollyRegistry;
            this.termClientOptions = termClientOptions;
        }

        private void InitChannel(WcfSvcT channel)
        {
            // A channel obtained before StartTerm, or after a failed StartTerm, has no credentials
            // to start or resume with.
            if (authDetails == null)
            {
                throw new InvalidOperationException("Term was not started/resumed");
            }

            if (termKey == null)
            {
                Tracer.Trace("Starting term");
                termKey = channel.StartTerm(authDetails, startTermParams);
                Tracer.Debug($"Started term {termKey}");
            }
            else
            {
                Tracer.Trace($"Resuming term {termKey}");
                channel.ResumeTerm(authDetails, termKey);
                Tracer.Debug($"Resumed term {termKey}");
            }
        }

        private void InitClient(WcfSblClient<WcfSvcT> client)
        {
            InitChannel(client.Channel);

            // Each client gets its own invoker. The old one is disposed first because an invoker
            // can be started only once (StartTimer throws outside Init), and its timer would
            // otherwise keep firing.
            heartbeatInvoker?.Dispose();
            heartbeatInvoker = new HeartbeatInvoker(this, termClientOptions.HeartbeatInterval);
            heartbeatInvoker.StartTimer(client);
        }

        protected void StartTerm(ServiceAuthDetails authDetails, TermParams startTermParams)
        {
            // Only one start is allowed per instance; a failed start leaves the state at Init, so
            // the caller may try again.
            if (termState != TermStates.Init)
            {
                throw new InvalidOperationException("Session was already started");
            }

            this.authDetails = authDetails;
            this.startTermParams = startTermParams;

            try
            {
                // Reading Channel inside the policy gets a client from the cache with InitClient
                // as its initializer, so starting the term is retried like any other call.
                RobustExecute((context, cancellation) =>
                {
                    var _ = Channel; // Force Channel to initialize
                }, CancellationToken.None);
                termState = TermStates.Started;
            }
            catch
            {
                // Clearing the credentials puts the object back to its pre-start condition, and
                // InitChannel rejects channels until the next StartTerm.
                this.authDetails = null; // Start over on next StartTerm
                startTermParams = null;
                throw;
            }
        }

        protected void StopTerm(TermParams stopTermParams)
        {
            // Stopping is accepted as well, so a stop that threw earlier can be retried; Init,
            // Stopped and Released are ignored with a debug trace.
            if (termState == TermStates.Started || termState == TermStates.Stopping)
            {
                // The state is set before the call. If the call throws, it stays Stopping, the
                // heartbeat keeps running, and Release will report the failed stop.
                termState = TermStates.Stopping;
                RobustExecute((context, cancellation) => Channel.StopTerm(stopTermParams), CancellationToken.None);
                termState = TermStates.Stopped;
                heartbeatInvoker?.Dispose();
            }
            else
            {
                Tracer.Debug($"Ignoring StopTerm called in state {termState}");
            }
        }

        /// <summary>
        /// Parameters sent when Release has to stop a term the owner left running; a subclass may
        /// override this, and the default sends null.
        /// </summary>
        protected virtual TermParams GetReleaseStopTermParams()
        {
            return null;
        }

        public override void Release()
        {
            List<ExceptionDispatchInfo> errors = null;
            // A Started term at Release means StopTerm was skipped, so the term is stopped here
            // once, without the policy. A term stuck in Stopping is only reported.
            if (termState == TermStates.Started)
            {
                Tracer.Error("StopTerm was not called");
                try
                {
                    TryStopTerm();
                }
                catch (Exception ex)
                {
                    CaptureAndSwallow(ex);
                }
            }
            else if (termState == TermStates.Stopping)
            {
                Tracer.Error("StopTerm was called but did not succeed");

            }

            // The heartbeat is released even when stopping the term failed, and the field is
            // cleared in any case so a second Release leaves it alone.
            try
            {
                heartbeatInvoker?.Release();
            }
            catch (Exception ex)
            {
                CaptureAndSwallow(ex);
            }
            finally
            {
                heartbeatInvoker = null;
            }

            // The state becomes Released before any captured error is rethrown, so a throwing
            // Release does not leave the object half-released.
            termState = TermStates.Released;
            if (errors != null)
            {
                // A single error is rethrown through ExceptionDispatchInfo, which keeps its
                // original stack trace; two errors (stop and heartbeat) are wrapped in an
                // AggregateException.
                if (errors.Count == 1)
                {
                    errors[0].Throw();
                }
                else
                {
                    throw new AggregateException(errors.Select(edi => edi.SourceException));
                }
            }

            void CaptureAndSwallow(Exception ex)
            {
                errors = errors ?? new List<ExceptionDispatchInfo>();
                errors.Add(ExceptionDispatchInfo.Capture(ex));
            }
        }

        private void TryStopTerm()
        {
            // Uses the cache's TryGetChannel rather than Channel, so no InitClient initializer is
            // handed over, and a null result just skips the stop.
            var channel = TryGetChannel();
            if (channel == null)
            {
                Tracer.Warn("Channel is not available");
            }
            else
            {
                try
                {
                    Tracer.Debug("Trying to stop term");
                    channel.StopTerm(GetReleaseStopTermParams());
                    Tracer.Debug("Term stopped");
                }
                finally
                {
                    // The term is marked Stopped even if the call throws, so Release does not try
                    // again while the error still reaches Release's capture.
                    termState = TermStates.Stopped;
                }
            }
        }

        private WcfSblClient<WcfSvcT> Client
        {
            get
            {
                // This is the only place InitClient is passed on, and so the only path by which a
                // term gets started or resumed.
                return wcfClientCache.GetClient(InitClient);
            }
        }

        protected WcfSvcT Channel
        {
            get
            {
                return Client.Channel;
            }
        }

        protected WcfSvcT TryGetChannel()
        {
            return wcfClientCache.TryGetChannel();
        }

        /// <summary>
        /// Helper method to create a polly context with caller and time capabilities
        /// </summary>
        protected Context CreateContext(string memberName)
        {
            // The member name becomes Polly's operation key. WithCaller and WithStartTimeNow
            // attach this client and the start time, which the success and failure handlers later
            // read back.
            return new Context(memberName).WithCaller(this).WithStartTimeNow();
        }

        private void OnFailedExecute(string memberName, Context context, Exception ex)
        {
            Tracer.Warn($"{{Resilient:Fail}} Call {context.CorrelationId} failed: {ex.GetType().FullName} {ex.Message}", memberName);
            // Diagnostics go into the exception's Data, so code higher up can log the duration,
            // attempt count, concrete client type and correlation id without the context.
            ex.Data["CallDuration"] = DateTimeOffset.Now - context.GetStartTime();
            ex.Data["Attempts"] = context.GetAttempts();
            ex.Data["ServiceName"] = GetType().FullName;
            ex.Data["CallId"] = context.CorrelationId;
            if (memberName != null)
            {
                ex.Data["CallerMemberName"] = memberName;
            }
        }

        private void OnSuccessfulExecute(string memberName, Context context)
        {
            var callDuration = DateTimeOffset.Now - context.GetStartTime();
            var attempts = context.GetAttempts();
            // Example: a call that needed 2 attempts is logged as a recovery whatever its
            // duration; a first-try call of 4.2 s gets a Slow warning; a first-try call of 1 s
            // logs nothing.
            if (attempts > 0) {
                Tracer.Debug($"{{Resilient:Recovery}} Call {context.CorrelationId} succeeded after {attempts} attempt(s), duration: {callDuration}", memberName);
            }
            else if (callDuration > TimeSpan.FromSeconds(3)) {
                // Log any call slower than 3 sec
                Tracer.Warn($"{{Resilient:Slow}} Slow call: {callDuration}", memberName);
            }
        }

        protected void RobustExecute(Context context, Action<Context, CancellationToken> action,
            CancellationToken cancellation,
            [CallerMemberName] string memberName = null)
        {
            try
            {
                ((ISyncPolicy)pollyRegistry.GetPolicyForSblClient<WcfSvcT>(memberName)).Execute(action, context, cancellation);
                OnSuccessfulExecute(memberName, context);
            }
            catch (Exception ex)
            {
                OnFailedExecute(memberName, context, ex);
                throw;
            }
        }

        protected void RobustExecute(Action<Context, CancellationToken> action, CancellationToken cancellation,
            [CallerMemberName] string memberName = null)
        {
            var context = CreateContext(memberName);
            RobustExecute(context, action, cancellation, memberName);
        }

        protected TResult RobustExecute<TResult>(Context context, Func<Context, CancellationToken, TResult> func, CancellationToken cancellation,
            [CallerMemberName] string memberName = null)
        {
            try
            {
                TResult result;
                var policy = pollyRegistry.GetPolicyForSblClient<WcfSvcT>(memberName);
                // A non-generic policy can run any result type. Otherwise the registry must have
                // returned an ISyncPolicy of exactly TResult, or the cast throws
                // InvalidCastException, which is logged and rethrown.
                if (policy is ISyncPolicy syncPolicy)
                {
                    result = syncPolicy.Execute(func, context, cancellation);
                }
                else
                {
                    result = ((ISyncPolicy<TResult>)policy).Execute(func, context, cancellation);
                }
                OnSuccessfulExecute(memberName, context);
                return result;
            }
            catch (Exception ex)
            {
                OnFailedExecute(memberName, context, ex);
                throw;
            }
        }

        protected TResult RobustExecute<TResult>(Func<Context, CancellationToken, TResult> func, CancellationToken cancellation,
            [CallerMemberName] string memberName = null)
        {
            var context = CreateContext(memberName);
            return RobustExecute(context, func, cancellation, memberName);
        }

        public void HeartBeat()
        {
            // Implements IHeartBeat through the policy, keyed by the member name "HeartBeat"; the
            // timer below uses its own key instead.
            RobustExecute((context, cancellation) => Channel.HeartBeat(), CancellationToken.None);
        }

        /// <summary>
        /// Sends a heartbeat every interval, with the first one interval after StartTimer.
        /// SyncStates stops ticks from overlapping and lets Release end them; the lock guards only
        /// state changes and not the remote call.
        /// </summary>
        public sealed class HeartbeatInvoker : Releasable
        {
            private enum SyncStates : long
            {
                Init         = 0,
                Idle         = 1,
                InACall      = 2,
                Disposed     = 3
            }

            private readonly RobustSvcClient<WcfSvcT> robustSvc;
            public readonly TimeSpan heartbeatInterval;
            private Timer Timer;
            private string clientName;
            readonly object syncLock = new object();
            SyncStates syncState = SyncStates.Init;
            /// <summary>
            /// Starts as the Main source. StartTimer replaces it with the source current on the
            /// starting thread, so thread-pool ticks log to that source.
            /// </summary>
            private ITraceSource Tracer = Main;

            public HeartbeatInvoker(RobustSvcClient<WcfSvcT> robustSvc, TimeSpan heartbeatInterval)
            {
                this.robustSvc = robustSvc;
                this.heartbeatInterval = heartbeatInterval;
            }


            public void StartTimer(WcfClient<WcfSvcT> client)
            {
                if (client?.Name == null) throw new ArgumentNullException(nameof(client));

                lock (syncLock)
                {
                    // An invoker starts only once; a second StartTimer, or one after Release,
                    // throws.
                    if (syncState != SyncStates.Init) throw new InvalidOperationException($"Heartbeat timer for {client.Name} cannot be started in state {syncState}");

                    clientName = client.Name;
                    this.Tracer = TraceContext.Current.Source;
                    Tracer.Info($"Starting heartbeat timer for {client.Name}. Interval={heartbeatInterval}");
                    // Due time and period are both the interval: with 30 s, the first heartbeat
                    // comes 30 s after the start and then one every 30 s.
                    Timer = new Timer(OnTimer, null, heartbeatInterval, heartbeatInterval);
                    syncState = SyncStates.Idle;
                }
            }


            private void OnTimer(object state)
            {
                lock (syncLock)
                {
                    // The tick is skipped while the previous heartbeat is still running (InACall),
                    // after Release (Disposed) or before the start, so missed ticks are dropped,
                    // not queued.
                    if (syncState != SyncStates.Idle)
                    {
                        Tracer.Verbose($"Invalid state {syncState} to send heartbeat for {clientName}");
                        return;
                    }
                    syncState = SyncStates.InACall;
                }

                // The remote call runs outside the lock, so a slow heartbeat never makes Release
                // or StartTimer wait for it.
                try
                {
                    Tracer.Verbose("Sending heartbeat for " + clientName);
                    using (new ScopedTraceSource(Tracer))
                    {
                        // The explicit member name replaces CallerMemberName, so the registry
                        // looks up the heartbeat-timer key and the logs carry that label.
                        robustSvc.RobustExecute((context, cancellation) => robustSvc.Channel.HeartBeat(), CancellationToken.None, "{HeatbeatTimer}");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only traced and swallowed, because an exception escaping a
                    // timer callback would end the process; the next tick simply tries again.
                    Tracer.Verbose($"Failed sending heartbeat for {clientName}, due to {ex.GetType()} ({ex.Message})");
                }
                finally
                {
                    // The state returns to Idle only from InACall, so a Release that set Disposed
                    // during the call is not undone.
                    lock (syncLock)
                        if (syncState == SyncStates.InACall)
                            syncState = SyncStates.Idle;
                }
            }

            public override void Release()
            {
                lock (syncLock)
                {
                    // Disposed is set under the lock, so any tick that checks the state after this
                    // point exits; a call already under way finishes without going back to Idle.
                    syncState = SyncStates.Disposed;
                    if (Timer != null)
                    {
                        Timer.Dispose();
                        Timer = null;
                        Tracer.Debug("Disposed heartbeat timer for " + clientName);
                    }
                }
            }
        }

    }


}
