/*
 * Runs one pipeline pass and owns everything the stages share: the lifecycle state, the first
 * error, a cancellation token, three event lists and the metrics. Run moves the state from Initial
 * to Prepare to Running and pulls items from the source into an optional sink until the source is
 * empty or the state changes, then closes. Any stage can end the run early by calling SetError.
 * State changes go through one lock, notify handlers, and cancel the token on reaching Closed or
 * Failed. Afterwards Run raises shutdown and then cleanup, clears all handlers, and rethrows the
 * stored error.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using System.Threading;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Tubes
{
    public class TubeSession : IDisposable
    {
        public readonly ITraceSource TraceSource;
        public readonly ITubeOptions Options;
        private readonly IConcurrencyConfig concurrencyConfig;
        /// <summary>
        /// Linked to the caller's token, so it is cancelled either from outside or by this session
        /// on reaching a final state.
        /// </summary>
        private readonly CancellationTokenSource sessionCancellationTokenSource;
        public TubeSession.Status State { get; private set; }

        public Exception Error { get; private set; }

        /// <summary>
        /// Null until SetupTransitControl is called.
        /// </summary>
        public BoundedSimpleSemaphore TransitControl { get; private set; }

        public CancellationToken CancellationToken => sessionCancellationTokenSource.Token;

        public TubeSession(ITubeOptions tubeOptions, IConcurrencyConfig concurrencyConfig, CancellationToken cancellationToken, ITraceSource tracer = null)
        {
            TraceSource = tracer ?? TraceContext.Current.Source;
            Options = tubeOptions;
            this.concurrencyConfig = concurrencyConfig;
            sessionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        public enum SetStateResult
        {
            Success,
            Failed,
            Queued,
        }

        /// <summary>
        /// Allowed moves: Initial to Prepare, Prepare to Running or Failed, Running to Closed or
        /// Failed; Closed and Failed are final.
        /// </summary>
        public enum Status
        {
            Initial,
            Prepare,
            Running,
            Closed,
            Failed,
        }

        public static bool IsFinalState(TubeSession.Status state)
        {
            return state == TubeSession.Status.Closed || state == TubeSession.Status.Failed;
        }

        /// <summary>
        /// The threshold is BufferDegreeOfParallelism times multiplier, e.g. 4 and 2 give 8; each
        /// call replaces the previous semaphore.
        /// </summary>
        public int SetupTransitControl(int multiplier)
        {
            var threshold = concurrencyConfig.BufferDegreeOfParallelism * multiplier;
            TransitControl = new BoundedSimpleSemaphore(threshold);
            return threshold;
        }

        public class StateChangedEventArgs : EventArgs
        {
            public readonly TubeSession Session;
            public readonly TubeSession.Status OldState;
            public readonly TubeSession.Status NewState;

            public StateChangedEventArgs(TubeSession session, TubeSession.Status newState)
            {
                Session = session;
                // OldState is read from the session here, so these args must be built before State
                // is assigned, as TransitionState does.
                OldState = session.State;
                NewState = newState;
            }
        }

        public IEventSource<StateChangedEventArgs> StateChangedEvent => stateChangedEventManager;

        public IEventSource<EventArgs> ShutdownEvent => shutdownEventManager;

        public IEventSource<EventArgs> CleanupEvent => cleanupEventManager;

        private readonly EventManager<StateChangedEventArgs> stateChangedEventManager = new EventManager<StateChangedEventArgs>();
        private readonly EventManager<EventArgs> shutdownEventManager = new EventManager<EventArgs>();
        private readonly EventManager<EventArgs> cleanupEventManager = new EventManager<EventArgs>();

        private static bool CanTransitionState(TubeSession.Status oldState, TubeSession.Status newState)
        {
            switch (oldState)
            {
                // Initial cannot move to Failed, so SetError before Run returns Failed and stores
                // no error.
                case TubeSession.Status.Initial: return newState == TubeSession.Status.Prepare;
                case TubeSession.Status.Prepare: return newState == TubeSession.Status.Running || newState == TubeSession.Status.Failed;
                case TubeSession.Status.Running: return newState == TubeSession.Status.Closed || newState == TubeSession.Status.Failed;
                case TubeSession.Status.Closed: return false;
                case TubeSession.Status.Failed: return false;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        private void TransitionState(TubeSession.Status newState)
        {
            TraceSource.Info($"Transitioning from {State} to {newState}", this);
            var eventArgs = new TubeSession.StateChangedEventArgs(this, newState);
            State = newState;
            // State is already updated when handlers run. Handler errors are swallowed only when
            // entering Closed or Failed; otherwise the AggregateException leaves SetState and,
            // inside Run, turns into SetError.
            stateChangedEventManager.Invoke(this, eventArgs, IsFinalState(newState));
            TraceSource.Info("Done", this);
        }

        private readonly object stateMutex = new object();
        /// <summary>
        /// Set while a transition and its handlers run, so a handler calling SetState on this
        /// thread is queued instead of nesting.
        /// </summary>
        private bool settingState;
        private readonly Queue<Tuple<TubeSession.Status, Exception>> queuedStatuses = new Queue<Tuple<TubeSession.Status, Exception>>();

        private TubeSession.SetStateResult SetState(TubeSession.Status newState, Exception ex = null)
        {
            if (newState == TubeSession.Status.Failed)
            {
                if (ex == null)
                    throw new ArgumentNullException("Exception must be set");
            }
            else
            {
                if (ex != null)
                    throw new ArgumentException("Exception cannot be set");
            }
            lock (stateMutex)
            {
                // The lock is reentrant, so only calls made on this thread from inside a handler
                // get here; calls from other threads wait on the lock.
                if (settingState)
                {
                    TraceSource.Info($"Enqueing SetState({newState})", this);
                    queuedStatuses.Enqueue(Tuple.Create(newState, ex));
                    return TubeSession.SetStateResult.Queued;
                }
                settingState = true;
                TubeSession.SetStateResult result;
                try
                {
                    if (CanTransitionState(State, newState))
                    {
                        if (newState == TubeSession.Status.Failed)
                        {
                            Error = ex;
                            TraceSource.Error("Setting error", ex, this);
                        }
                        TransitionState(newState);
                        if (IsFinalState(newState))
                        {
                            TraceSource.Error("Canceling any pending operations", this);
                            // Cancelling makes TubeQueue waits, and Pump workers still waiting for
                            // Running, throw OperationCanceledException.
                            sessionCancellationTokenSource.Cancel();
                        }
                        result = TubeSession.SetStateResult.Success;
                    }
                    else
                    {
                        TraceSource.Warn($"Ignoring SetState({newState}) in state {State}", this);
                        result = TubeSession.SetStateResult.Failed;
                    }
                }
                finally
                {
                    settingState = false;
                }
                // Queued changes are applied after the first one, in order, and their results are
                // discarded. For example, a Prepare handler calling SetError is queued, Prepare
                // still returns Success, the session then fails, and Run's move to Running is
                // refused.
                while (queuedStatuses.Count > 0)
                {
                    var newStateException = queuedStatuses.Dequeue();
                    TraceSource.Info($"Applying queued SetState({newStateException.Item1})", this);
                    SetState(newStateException.Item1, newStateException.Item2);
                }
                return result;
            }
        }

        public TubeSession.SetStateResult SetError(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }
            return SetState(TubeSession.Status.Failed, ex);
        }

        /// <summary>
        /// Reads Error under the state lock, so it sees an error stored by SetState on another
        /// thread.
        /// </summary>
        public void ThrowIfError()
        {
            lock (stateMutex)
            {
                if (Error != null)
                {
                    TraceSource.Info($"Propagating {Error.GetType()}: {Error.Message}", this);
                    throw Error;
                }
            }
        }


        /// <summary>
        /// Tubes add their metrics here from shutdown handlers.
        /// </summary>
        public Lannoto.Common.Utils.Measurements.MetricCollection Statistics = new MetricCollection();

        /// <summary>
        ///  Main loop
        /// </summary>
        public void Run<TItem>(ITubeSource<TItem> tubeSource, ITubeSink<TItem> sink = null)
        {
            try
            {
                // Prepare comes first because stages such as Pump start their tasks in the Prepare
                // handler, and those workers wait until Running.
                var setStateResult = SetState(TubeSession.Status.Prepare);
                if (setStateResult != TubeSession.SetStateResult.Success)
                {
                    TraceSource.Info($"Failed to Prepare (state is {State})", this);
                    return;
                }
                setStateResult = SetState(TubeSession.Status.Running);
                if (setStateResult != TubeSession.SetStateResult.Success)
                {
                    TraceSource.Info($"Failed to Run (state is {State})", this);
                    return;
                }
                // Stops when the source returns false or another thread moves the state away from
                // Running, for example a worker calling SetError.
                while (State == TubeSession.Status.Running)
                {
                    if (!tubeSource.Fetch(out TItem item)) break;
                    sink?.Put(item);
                }
                // The sink is completed and the session closed only if nothing failed meanwhile.
                if (State == TubeSession.Status.Running)
                {
                    sink?.CompletePut();
                    SetState(TubeSession.Status.Closed);
                }
            }
            catch (Exception ex)
            {
                // Success means this exception became the session error and is rethrown at once.
                // Otherwise the session was already final or still Initial, and the exception
                // gives way to any stored error.
                if (SetError(ex) == TubeSession.SetStateResult.Success)
                {
                    throw;
                }
            }
            finally
            {
                TraceSource.Info("Shutting down", this);
                // Shutdown comes before cleanup, so Pump workers are joined and metrics recorded
                // before the queues are disposed; errors from either are only logged.
                shutdownEventManager.Invoke(this, EventArgs.Empty, true);
                TraceSource.Info("Cleaning up", this);
                cleanupEventManager.Invoke(this, EventArgs.Empty, true);
                TraceSource.Info("Clearing handlers", this);
                // Clearing handlers stops tubes built for this run from reacting to later state
                // changes.
                stateChangedEventManager.Clear();
                shutdownEventManager.Clear();
                cleanupEventManager.Clear();
                TraceSource.Info("Done", this);
            }
            // Reached only if nothing was rethrown above; throws the stored error, e.g. one set by
            // a worker thread.
            ThrowIfError();
        }

        public void TraceStatistics(string message = null)
        {
            try
            {
                // Any formatting or tracing error is ignored, so reporting statistics never fails
                // the caller.
                new TableFormatter().Trace(TraceLevel.Verbose, message ?? "Statistics", Statistics, this);
            }
            catch
            {
                // ignore
            }
        }

        public void Dispose()
        {
            // After this, reading CancellationToken throws ObjectDisposedException.
            sessionCancellationTokenSource?.Dispose();
        }
    }
}
