/*
 * Keeps the registry of running operations and the per-realm PPF restriction bookkeeping that
 * restore and backup sessions coordinate through. AddOperation time-stamps a new operation and
 * asks a type-specific IOperationSupport whether it may start, then registers it. The conflict
 * check and the insert both happen under one mutex, so two starts cannot both pass the check.
 * EndOperation removes the operation and disposes it. PPF restrictions live in a separate
 * concurrent dictionary, allowing at most one per realm. WaitPpfRestrictedForRealm blocks a
 * restore until every target backup in the realm that started at or before the restriction time
 * has left the Pending state, or until a deadline passes.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Kernel;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Clocks;
using Lannoto.Store.Services.Server.Terms;
using Castle.Core;
using Castle.Core.Internal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Store.Services.Server.Operations
{
    public class RealmOperationParameters :
        IOperationParameters, IRenderableAsProperties
    {
        public readonly Guid RealmId;

        public RealmOperationParameters(
            Guid realmId
            )
        {
            // An empty realm GUID is rejected with ArgumentNullException, the same exception type
            // used for a null argument.
            if (realmId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(realmId));
            }

            RealmId = realmId;
        }

        public RealmOperationParameters(
            TermRealmOperationParams termParams
            ) : this(
            termParams.RealmId
            )
        {
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(RealmId)] = RealmId;
        }
    }

    public sealed class TargetEntityWriteOperationParameters :
        RealmOperationParameters
    {
        public readonly EntityIdentifier EntityIdentifier;

        public TargetEntityWriteOperationParameters(
            EntityIdentifier entityIdentifier,
            Guid realmId
            ) : base(
                realmId
                )
        {
            if (entityIdentifier == null)
            {
                throw new ArgumentNullException(nameof(entityIdentifier));
            }
            EntityIdentifier = entityIdentifier;
        }

        public TargetEntityWriteOperationParameters(
            TermEntityOperationParams termParams
            ) : this(
                termParams.Entity,
                termParams.RealmId
                )
        {
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            EntityIdentifier.RenderTo(props);
        }
    }

    /// <summary>
    /// Start check for operations whose parameters are TargetEntityWriteOperationParameters. It
    /// runs while AddOperation holds its mutex, so the operations dictionary cannot change during
    /// the check.
    /// </summary>
    public class TargetEntityOperationSupport : IOperationSupport
    {
        public void CheckOperationCanStart(
            OperationData operationData,
            IDictionary<Guid, OperationData> operations
            )
        {
            // Both the new operation and every running TargetBackup or EntityRetention operation
            // must carry TargetEntityWriteOperationParameters; otherwise a cast throws
            // InvalidCastException.
            TargetEntityWriteOperationParameters operationParameters = (TargetEntityWriteOperationParameters)(operationData.Parameters);

            OperationData operation;
            // A reused operation ID is rejected here with ConflictingOperationException, before
            // AddOperation's own duplicate-key guard is reached.
            if (operations.TryGetValue(operationData.OperationId, out operation))
            {
                Tracer.Error(
                    $"Conflicting operation: ID {operationData.OperationId:N}",
                    operation.Parameters,
                    this
                    );
                throw new ConflictingOperationException(
                    "An operation with the same ID is running"
                    );
            }


            // Lazy query: a conflict is any running backup or retention on the same entity
            // (compared with object.Equals) in the same realm. The query is enumerated once by Any
            // and again by the foreach loop.
            var conflictingOperations = operations.Where(
                kvp => kvp.Value.OperationType == OperationTypeTraits.TargetBackup || kvp.Value.OperationType == OperationTypeTraits.EntityRetention
                ).Select(
                kvp => new
                {
                    Id = kvp.Key,
                    Parameters = (TargetEntityWriteOperationParameters)(kvp.Value.Parameters)
                }
                ).Where(
                kvp => object.Equals(operationParameters.EntityIdentifier, kvp.Parameters.EntityIdentifier) &&
                operationParameters.RealmId == kvp.Parameters.RealmId
                );


            if (conflictingOperations.Any())
            {
                foreach (var conflict in conflictingOperations)
                {
                    Tracer.Error(
                        $"Conflicting backup operation: ID {conflict.Id:N}",
                        conflict.Parameters,
                        this
                        );
                }
                throw new ConflictingOperationException(
                    "The operation cannot run at this time as a conflicting operation is running"
                    );
            }
        }
    }

    /// <summary>
    /// Runs as a TermPurgeManager of OpServiceTermData. Its own state is the operations dictionary,
    /// guarded by mutex, and the restrictedPpfs dictionary, which is concurrent and not guarded by
    /// mutex.
    /// </summary>
    public sealed class OperationManager : TermPurgeManager<OpServiceTermData>
    {
        private readonly IDictionary<Guid, OperationData> operations = new Dictionary<Guid, OperationData>();
        private readonly object mutex = new object();
        private readonly IOperationServiceOptions operationServiceOptions;
        private readonly IOperationSupportFactory operationSupportFactory;
        private readonly IClock clock;
        /// <summary>
        /// Maps a realm ID to the single PPF restriction booked in that realm; TryAdd enforces one
        /// restriction per realm.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PpfRestrictionInfo> restrictedPpfs = new ConcurrentDictionary<Guid, PpfRestrictionInfo>();
        /// <summary>
        /// The operationServiceOptions parameter supplies the clock leeway here; the separately
        /// injected serviceOptions goes only to the base class.
        /// </summary>
        private readonly ITraceSource ServiceTracer;

        public OperationManager(
            IOperationServiceOptions operationServiceOptions,
            IOperationSupportFactory operationSupportFactory,
            IClock clock,
            TermManager<OpServiceTermData> termManager,
            IPeriodically periodically,
            IOperationServiceOptions serviceOptions,
            ITraceSource serviceTracer
            ) : base(periodically, termManager, serviceOptions)
        {
            ServiceTracer = serviceTracer;
            this.operationServiceOptions = operationServiceOptions;
            this.operationSupportFactory = operationSupportFactory;
            this.clock = clock;
        }

        /// <summary>
        /// Throws whatever CheckOperationCanStart throws, and ArgumentException if the ID is
        /// already present. In either failure case the OperationData already built is disposed
        /// before the exception is rethrown.
        /// </summary>
        public OperationData AddOperation(
            OperationTypeTraits operationType,
            Guid operationId,
            IOperationParameters operationParameters
            )
        {
            IOperationSupport operationSupport = operationSupportFactory.GetOperationSupport(operationType);

            OperationData operationData = null;
            try
            {
                TimeSpan diff;
                long timeStamp;
                // The start time comes from the clock with the configured leeway. The diff and
                // timeStamp outputs are traced only after the operation has been registered
                // successfully.
                operationData = new OperationData(
                    operationId,
                    operationType,
                    operationParameters,
                    clock.GetNowWithLeeway(operationServiceOptions.Clock_Leeway, out diff, out timeStamp),
                    ServiceTracer
                    );

                // The check and the insert share one lock, so two concurrent starts for the same
                // entity cannot both pass the conflict check.
                lock (mutex)
                {
                    operationSupport.CheckOperationCanStart(
                        operationData, operations
                        );

                    try
                    {
                        operations.Add(operationData.OperationId, operationData);
                    }
                    catch (ArgumentException ex)
                    {
                        Tracer.Error(
                            $"Operation with ID {operationData.OperationId} was already added", this
                            );
                        throw;
                    }
                    operationData.TraceSource.Info("Operation Data", operationData, this);

                    diff.TraceTimeDiscrepency(timeStamp, this, nameof(AddOperation));

                    return operationData;
                }
            }
            catch
            {
                operationData?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns null if the ID is not registered, for example when the operation was already
        /// ended. The final status is set before the operation is removed from the lock and
        /// disposed.
        /// </summary>
        public OperationData EndOperation(
            Guid operationId,
            OperationStatusTraits finalState
            )
        {
            OperationData operationData = null;
            lock (mutex)
            {
                if (operations.TryGetValue(operationId, out operationData) == true)
                {
                    operations.Remove(operationId);
                    operationData.Status = finalState;
                }
            }

            // Disposal happens after mutex is released, so it never runs while other callers are
            // blocked on the registry.
            operationData?.Dispose();

            return operationData;
        }

        public OperationData GetOperation(
            Guid operationId
            )
        {
            lock (mutex)
            {
                OperationData operationData;
                operations.TryGetValue(operationId, out operationData);
                return operationData;
            }
        }

        /// <summary>
        /// Throws if the realm already has a restriction, whichever session booked it.
        /// </summary>
        internal void AddPpfRestriction(Guid realmId, PpfRestrictionInfo info)
        {
            if (restrictedPpfs.TryAdd(realmId, info) == false)
            {
                throw new InvalidOperationException($"Realm ID {realmId} is already restricting an PPF");
            }
        }

        /// <summary>
        /// Returns null when the realm has no restriction. The returned instance lets the caller
        /// check, by reference, that it removed its own booking.
        /// </summary>
        public PpfRestrictionInfo RemovePpfRestriction(Guid realmId)
        {
            PpfRestrictionInfo info;

            if (restrictedPpfs.TryRemove(realmId, out info) == false)
            {
                return null;
            }

            return info;
        }

        public PpfRestrictionInfo GetRestrictedPpfId(Guid realmId)
        {
            PpfRestrictionInfo info;

            if (restrictedPpfs.TryGetValue(realmId, out info) == false)
            {
                return null;
            }

            return info;
        }

        /// <summary>
        /// Obstructers are target backups in the same realm that started at or before the
        /// restriction time. Backups that start later learn the PPF ID through
        /// OperationServiceCore.GetRestrictedPpfId, so only the earlier ones must be waited for.
        /// The parameters are cast to TargetEntityWriteOperationParameters. Returns a snapshot list
        /// that the helper then owns and shrinks.
        /// </summary>
        private List<OperationData> GetOperationsObstructingPpfRestriction(
            Guid realmId,
            DateTimeOffset restrictStartTime
            )
        {
            lock (mutex)
            {
                return operations.Values.Where(
                    op => op.OperationType == OperationTypeTraits.TargetBackup &&
                    ((TargetEntityWriteOperationParameters)op.Parameters).RealmId == realmId &&
                    op.StartTime <= restrictStartTime
                    ).ToList();
            }
        }

        /// <summary>
        /// Waits for a fixed set of operations to leave Pending. Each removes itself from the list
        /// through its StateChanged handler and wakes the waiter with PulseAll on the helper's own
        /// mutex. Dispose detaches the handlers for any operations still in the list.
        /// </summary>
        private class WaitForPpfToBeRestrictedHelper :
            IDisposable
        {
            private readonly List<OperationData> obstructers;
            private readonly object mutex = new object();

            internal WaitForPpfToBeRestrictedHelper(List<OperationData> obstructers)
            {
                this.obstructers = obstructers ?? throw new ArgumentNullException(nameof(obstructers));
            }

            internal bool WaitForObstructingOperationsToEnd(Deadline deadline)
            {
                MethodBase method = MethodInfo.GetCurrentMethod();

                lock (mutex)
                {
                    foreach (var op in obstructers)
                    {
                        // Handlers are attached under mutex, so a state change that fires during
                        // subscription cannot remove an item while the loop is still running.
                        op.StateChanged += OnOperationStateChanged;
                    }
                }

                Tracer.Info($"Deadline: {deadline.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}", this);

                int operationCount;

                // Each pass waits on mutex, which releases it so that handlers can remove
                // operations. The loop ends when the list is empty or the deadline has expired. A
                // timed-out wait is only logged, and the loop condition decides whether to
                // continue.
                do
                {
                    lock (mutex)
                    {
                        operationCount = obstructers.Count;

                        if (operationCount > 0)
                        {
                            var opData = string.Join(
                                string.Empty,
                                obstructers.Select(
                                    op => $"{Environment.NewLine}\t{op}"
                                    )
                                );

                            // The wait limit for this pass is the TimeSpan value taken from the
                            // deadline.
                            var waitTime = (TimeSpan)deadline;
                            Tracer.Info(
                                $"Waiting up to {waitTime.FormatTimeSpanAsHumanReadable()} for {obstructers.Count} operations:{opData}",
                                this
                                );

                            if (!Monitor.Wait(mutex, waitTime))
                            {
                                Tracer.Info(
                                    "Timed out", this
                                    );
                            }
                            operationCount = obstructers.Count;
                        }
                    }
                } while (operationCount > 0 && !deadline.Expired);

                Tracer.Info(
                    $"Returning with {operationCount} operation(s) blocking retention cleanup",
                    this
                    );
                // True only if every obstructing operation left Pending before the loop ended.
                // Operations still listed when the deadline expires make the result false.
                return operationCount == 0;
            }

            private void OnOperationStateChanged(
                object sender,
                OperationData.StateChangeEventArgs evt
                )
            {
                MethodBase method = MethodInfo.GetCurrentMethod();

                var op = sender as OperationData;

                // A transition into Pending is ignored, so only a move to any other state counts
                // as the operation ending. The handler detaches itself and wakes every waiter.
                if (op != null && evt.ToState != OperationStatusTraits.Pending)
                {
                    op.TraceSource.Info(
                        $"Operation {op} state changed from {evt.FromState} to {evt.ToState}",
                        this
                        );

                    lock (mutex)
                    {
                        op.StateChanged -= OnOperationStateChanged;
                        obstructers.Remove(op);
                        Monitor.PulseAll(mutex);
                    }
                }
            }

            /// <summary>
            /// Detaches the handlers from operations that never left Pending, so that those
            /// OperationData instances stop calling into this helper. A failure to detach is logged
            /// and does not stop the loop.
            /// </summary>
            public void Dispose()
            {
                lock (mutex)
                {
                    foreach (var op in obstructers)
                    {
                        try
                        {
                            op.StateChanged -= OnOperationStateChanged;
                        }
                        catch (Exception ex)
                        {
                            op.TraceSource.Warn($"Failed to unregister StateChanged for operation {op.OperationId}",
                                ex,
                                this
                                );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The helper is disposed even when the wait ends by deadline or exception, which detaches
        /// any remaining handlers.
        /// </summary>
        internal bool WaitPpfRestrictedForRealm(
            Guid realmId,
            DateTimeOffset restrictStartTime,
            Deadline deadline
            )
        {
            using (var helper = new WaitForPpfToBeRestrictedHelper(GetOperationsObstructingPpfRestriction(realmId, restrictStartTime)))
            {
                return helper.WaitForObstructingOperationsToEnd(deadline);
            }
        }
    }
}
