/*
 * Holds one running operation's ID, type, parameters, start time and status, plus a trace source
 * created for it. Status starts at InProgress and can leave that state only once, under a lock.
 * The change is traced, and StateChanged subscribers are notified; their exceptions are logged
 * rather than propagated. EnsureInProgress lets callers fail once the operation has moved on.
 * RenderTo feeds trace properties, and Dispose switches tracing back to the service tracer and
 * disposes the per-operation source.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Kernel.Tracing;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Services.Server.Operations
{
    public class OperationData : IOperationTraits, IDisposable
    {
        /// <summary>
        /// Describes one status transition; FromState is always InProgress because that is the only
        /// state a change can start from.
        /// </summary>
        public class StateChangeEventArgs : EventArgs
        {
            public readonly OperationStatusTraits FromState;
            public readonly OperationStatusTraits ToState;

            public StateChangeEventArgs(OperationStatusTraits fromState, OperationStatusTraits toState)
            {
                this.FromState = fromState;
                this.ToState = toState;
            }
        }

        readonly OperationTypeTraits _operationType;
        readonly Guid _operationId;
        readonly DateTimeOffset _startTime;
        /// <summary>
        /// Fallback tracer that Dispose installs in place of the per-operation source.
        /// </summary>
        readonly ITraceSource _serviceTracer;
        /// <summary>
        /// May be null; RenderTo skips it in that case.
        /// </summary>
        public readonly IOperationParameters Parameters;
        OperationStatusTraits _status;

        public OperationData(Guid operationId, OperationTypeTraits operationType, IOperationParameters operationParameters, DateTimeOffset startTime, ITraceSource serviceTracer)
        {
            if (operationId==Guid.Empty)
            {
                throw new ArgumentException("Invalid operation ID", "operationId");
            }
            // Enum.IsDefined rejects cast integers that match no named member, e.g.
            // (OperationTypeTraits)999.
            if (!Enum.IsDefined(typeof(OperationTypeTraits), operationType))
            {
                throw new ArgumentException("Invalid operation type", "operationType");
            }
            this._serviceTracer = serviceTracer;
            this._operationId = operationId;
            this._operationType = operationType;
            this.Parameters = operationParameters;
            this._startTime = startTime;
            this._status = OperationStatusTraits.InProgress;
            // The source is created from this instance; Dispose later checks that the source's
            // "Traits" property is this object before disposing it.
            this.TraceSource = TraceManager.CreateSource(this);
        }

        public CategoryTraits Category
        {
            get
            {
                // Every instance reports the RunnerProcess category, whatever its operation type.
                return CategoryTraits.RunnerProcess; 
            }
        }

        public OperationTypeTraits OperationType
        {
            get
            {
                return this._operationType;
            }
        }

        public Guid OperationId
        {
            get
            {
                return this._operationId;
            }
        }

        public DateTimeOffset StartTime
        {
            get
            {
                return this._startTime;
            }
        }

        public OperationStatusTraits Status
        {
            get
            {
                return this._status;
            }
            set
            {
                // The lock serialises setters, so when two threads race to finish the operation,
                // only the first one changes the state. The getter reads without the lock.
                lock(this)
                {
                    // A change is accepted only from InProgress to a different value. Once the
                    // status has left InProgress, every later set is ignored with a warning,
                    // including a set back to InProgress or a repeat of the same value.
                    if (value!=this._status && this._status == OperationStatusTraits.InProgress)
                    {
                        this.TraceSource.Info($"Setting operation state from {this._status} to {value}");
                        this._status = value;
                        // Handlers run inside the lock, so a handler that sets Status on another
                        // thread and waits for it would block.
                        this.RaiseStateChange(OperationStatusTraits.InProgress, value);
                    }
                    else
                    {
                        this.TraceSource.Warn($"Ignoring set operation state from {this._status} to {value}");
                    }
                }
            }
        }

        public event EventHandler<StateChangeEventArgs> StateChanged;

        public void EnsureInProgress()
        {
            // The state is read once into a local, so the message reports the same value that
            // failed the check.
            var state = this.Status;
            if (state != OperationStatusTraits.InProgress)
            {
                throw new InvalidStateException($"Operation state is {state} instead of {nameof(OperationStatusTraits.InProgress)}");
            }
        }

        void RaiseStateChange(OperationStatusTraits fromState, OperationStatusTraits toState)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            var stateChange = this.StateChanged;
            if (stateChange != null)
            {
                try
                {
                    var stateChangeEventArgs = new StateChangeEventArgs(fromState, toState);
                    stateChange(this, stateChangeEventArgs);
                }
                catch (Exception ex)
                {
                    // A failing handler is only logged; the status change already made stays in
                    // place.
                    this.TraceSource.Warn("State change handler failed", ex);
                }
            }
        }

        public ITraceSource TraceSource { get; private set; }

        public void RenderTo(IDictionary<string, object> props)
        {
            // Add throws if a key already exists, so props must not yet hold these four keys;
            // Parameters then adds its own entries.
            props.Add("_operationType", _operationType);
            props.Add("_operationId", _operationId.ToString("N"));
            // Round-trips to second precision with the offset (K), e.g. 2000-01-02T03:04:05+01:00.
            props.Add("_startTime", _startTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
            props.Add("Status", this.Status);
            Parameters?.RenderTo(props);
        }

        public override string ToString()
        {
            return $"{_operationType} {_operationId:N}";
        }

        public void Dispose()
        {
            try
            {
                ITraceSource traceSource = this.TraceSource;
                // The source is disposed only if it was created for this operation (its Traits
                // property is this) and is not the service tracer. Swapping TraceSource first
                // means later traces go to the service tracer, and a second Dispose finds nothing
                // to do.
                if (traceSource.HasProperties && traceSource.Properties.TryGetValue("Traits", out object properties) && properties == this && !object.ReferenceEquals(traceSource, this._serviceTracer))
                {
                    this.TraceSource = _serviceTracer;
                    traceSource.Dispose();
                }
            }
            catch
            {
                // Ignore all exceptions;
            }
        }
    }
}
