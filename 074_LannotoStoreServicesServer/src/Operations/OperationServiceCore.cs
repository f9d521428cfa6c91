/*
 * Holds one client session's operation and any PPF restriction that session booked, and forwards
 * to the shared OperationManager. StartSession registers the operation, and the other calls act on
 * it. A restore session books and waits for a PPF restriction through TryToRestrictPpf and
 * releases it through UnrestrictPpf or Dispose. A target backup session asks GetRestrictedPpfId
 * whether it must respect a restriction. ConcurrencyGuard turns overlapping or re-entrant calls
 * into an exception instead of blocking; HeartBeat does not use the guard. Dispose releases any
 * restriction, ends the operation with the Disposed status, and swallows all errors.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Services.Server.Clocks;
using Castle.Core;
using Castle.Core.Internal;
using Castle.MicroKernel;
using Castle.MicroKernel.SubSystems.Configuration;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Lannoto.Store.Services.Server.Operations
{
    public class PpfRestrictionInfo
    {
        public readonly int PpfId;
        internal readonly DateTimeOffset RestrictStartTime;
        /// <summary>
        /// Cached result of waiting for obstructing backups. Once true, TryToRestrictPpf stops
        /// waiting; ToString shows "Booked" while it is false.
        /// </summary>
        public bool PpfIsRestricted;

        public PpfRestrictionInfo(
            int rdfId,
            DateTimeOffset restrictStartTime
            )
        {
            PpfId = rdfId;
            RestrictStartTime = restrictStartTime;
        }

        public override string ToString() => $"PPF {PpfId} {(PpfIsRestricted ? "Restricted" : "Booked")} at {RestrictStartTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}";
    }

    public sealed class OperationServiceCore :
        IDisposable
    {
        private readonly ITraceSource ServiceTracer;

        /// <summary>
        /// Non-blocking guard: the constructor swaps callInProgress from 0 to 1 and throws if it
        /// was already 1, and Dispose swaps it back. Example: a second thread that calls
        /// TryToRestrictPpf while the first is still waiting gets InvalidOperationException
        /// immediately.
        /// </summary>
        private class ConcurrencyGuard : IDisposable
        {
            private readonly OperationServiceCore opServiceCore;
            public ConcurrencyGuard(OperationServiceCore opServiceCore)
            {
                this.opServiceCore = opServiceCore;

                if (0 !=
                    Interlocked.CompareExchange(ref opServiceCore.callInProgress, 1, 0)
                    )
                // Return old value, 0 = free = success
                {
                    throw new InvalidOperationException(
                        "Concurrency/Re-entrancy is not allowed"
                        );
                }
            }

            public void Dispose()
            {
                Interlocked.CompareExchange(ref opServiceCore.callInProgress, 0, 1);
            }
        }

        public OperationServiceCore(
            IOperationServiceOptions oprationServiceOptions,
            OperationManager operationManager,
            IClock clock,
            ITraceSource serviceTracer
            )
        {
            this.ServiceTracer = serviceTracer;
            this.oprationServiceOptions = oprationServiceOptions;
            this.operationManager = operationManager;
            this.clock = clock;
        }

        private readonly IOperationServiceOptions oprationServiceOptions;
        private readonly OperationManager operationManager;
        private readonly IClock clock;

        private OperationData operation;
        private PpfRestrictionInfo restrictionInfo;
        /// <summary>
        /// 0 means no call is running and 1 means a guarded call is running. It is changed only
        /// through Interlocked in ConcurrencyGuard.
        /// </summary>
        private int callInProgress;

        /// <summary>
        /// One operation per instance: a second StartSession throws, as does an empty ID.
        /// AddOperation may throw a ConflictingOperationException, and in that case operation stays
        /// null.
        /// </summary>
        public OperationData StartSession(
            Guid operationId,
            OperationTypeTraits operationType,
            IOperationParameters operationParameters
            )
        {
            Tracer.Info(
                $"Starting operation {operationType} {operationId:N}", this
                );

            using (new ConcurrencyGuard(this))
            {
                if (operation != null)
                {
                    throw new InvalidStateException("Session already started");
                }

                if (operationId == Guid.Empty)
                {
                    throw new InvalidOperationException("Empty operation ID");
                }

                Tracer.Info("Parameters", operationParameters, this);

                operation = operationManager.AddOperation(
                    operationType, operationId, operationParameters
                    );
                return operation;
            }
        }

        public void StopSession(
            OperationStatusTraits finalState
            )
        {
            ServiceTracer.Info($"Stopping operation with final state {finalState} - {operation}",
                this
                );

            // Only these four final states are accepted; Disposed and any others are rejected
            // before the guard is taken.
            switch (finalState)
            {
                case OperationStatusTraits.Success:
                case OperationStatusTraits.CompletedButRestoreBookedPPF:
                case OperationStatusTraits.Fail:
                case OperationStatusTraits.NotAttempted:
                    break; // Valid

                default:
                    throw new InvalidOperationException("Status is invalid");
            }

            // Throws if the manager no longer knows the ID. The operation field is kept, so a
            // later Dispose calls EndOperation again and receives null.
            using (new ConcurrencyGuard(this))
            {
                if (null == operationManager.EndOperation(
                    operation.OperationId,
                    finalState
                    ))
                {
                    throw new InvalidOperationException("Operation ID not found");
                }
            }
        }

        /// <summary>
        /// Unrestricting runs first, while operation is still set, because UnrestrictPpfIfPossible
        /// reads the realm from its parameters. Any exception, including a busy ConcurrencyGuard,
        /// is only logged.
        /// </summary>
        public void Dispose()
        {
            ServiceTracer.Info("Disposing operation: " + (operation?.ToString() ?? "<null>"), this);
            try
            {
                using (new ConcurrencyGuard(this))
                {
                    SafeUnrestrictPPFIfPossible();

                    if (null != operation)
                    {
                        operationManager.EndOperation(
                            operation.OperationId,
                            OperationStatusTraits.Disposed
                            );
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceTracer.Warn("Failed to dispose", ex, this);
                // Unable to throw exception
            }
        }

        private void SafeUnrestrictPPFIfPossible()
        {
            try
            {
                UnrestrictPpfIfPossible(true);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while unrestricting PPF", ex,
                    nameof(SafeUnrestrictPPFIfPossible)
                    );
            }
        }

        /// <summary>
        /// Reads the operation field without the guard, so a heartbeat can arrive while another
        /// call is in progress. EnsureInProgress decides whether the operation is still accepted.
        /// </summary>
        public void HeartBeat()
        {
            ServiceTracer.Info("Heartbeat received: " + (operation?.ToString() ?? "<null>"), this);
            OperationData opData = operation;
            if (null == opData)
            {
                throw new InvalidOperationException("Operation is not started");
            }
            opData.EnsureInProgress();
            Tracer.Info("Heartbeat received", this);
        }

        /// <summary>
        /// Restore sessions only. The first call books ppfId in the session and in the manager with
        /// the current time, and a later call with the same ID just repeats the wait. A different
        /// ID throws. Returns whether every earlier backup has ended.
        /// </summary>
        public bool TryToRestrictPpf(int ppfId)
        {
            Tracer.Debug($"Attempting to restrict PPF {ppfId}", this);
            using (new ConcurrencyGuard(this))
            {
                if (operation.OperationType != OperationTypeTraits.Restore)
                {
                    throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                }

                if (ppfId <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(ppfId),
                        "PPF ID must be positive");
                }

                operation.EnsureInProgress();

                Guid realmId = ((RealmOperationParameters)(operation.Parameters)).RealmId;

                if (restrictionInfo == null)
                {
                    TimeSpan diff;
                    long timeStamp;
                    restrictionInfo = new PpfRestrictionInfo(
                        ppfId,
                        clock.GetNowWithLeeway(oprationServiceOptions.Clock_Leeway, out diff, out timeStamp)
                        );
                    // Throws if another session already holds a restriction in this realm.
                    operationManager.AddPpfRestriction(realmId, restrictionInfo);

                    diff.TraceTimeDiscrepency(timeStamp, this, nameof(TryToRestrictPpf));

                    Tracer.Info($"Booked to restrict PPF {ppfId} at {restrictionInfo.RestrictStartTime.ToString("o")}",
                        this
                        );
                }
                else if (restrictionInfo.PpfId == ppfId)
                {
                    Tracer.Warn($"PPF {ppfId} is already restricted", this);
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Cannot switch from PPF {restrictionInfo.PpfId} to {ppfId}"
                        );
                }

                // Waits at most RestrictPerCallMaxWait per call; the client can call again to keep
                // waiting. Once the result is true it is never recomputed.
                if (restrictionInfo.PpfIsRestricted == false) // Cached state
                {
                    restrictionInfo.PpfIsRestricted = operationManager.WaitPpfRestrictedForRealm(
                        realmId,
                        restrictionInfo.RestrictStartTime,
                        oprationServiceOptions.RestrictPerCallMaxWait
                        );
                }

                Tracer.Info($"PPF {ppfId} is{(restrictionInfo.PpfIsRestricted ? string.Empty : " not")} restricted",
                    this
                    );

                return restrictionInfo.PpfIsRestricted;
            }
        }

        /// <summary>
        /// Target backup sessions only. Returns 0 when the realm has no restriction, or when this
        /// backup started at or before the booking time. Such a backup is one of the operations the
        /// restore waits for, so it is not told to respect the PPF. Otherwise returns the booked
        /// PPF ID.
        /// </summary>
        public int GetRestrictedPpfId()
        {
            Tracer.Info("Getting restricted PPF", this);
            using (new ConcurrencyGuard(this))
            {
                if (operation.OperationType != OperationTypeTraits.TargetBackup)
                {
                    throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                }

                operation.EnsureInProgress();

                Guid realmId = ((TargetEntityWriteOperationParameters)(operation.Parameters)).RealmId;

                PpfRestrictionInfo restriction = operationManager.GetRestrictedPpfId(realmId);
                if (restriction == null)
                {
                    Tracer.Info($"No restricted PPF in realm {realmId}", this);

                    return 0;
                }

                if (operation.StartTime <= restriction.RestrictStartTime)
                {
                    Tracer.Info(
                        $"Operation started before the PPF was booked to be restricted in realm {realmId}: {restriction}",
                        this
                        );
                    return 0;
                }

                Tracer.Info($"A PPF is restricted/booked in realm {realmId}: {restriction}", this);

                return restriction.PpfId;
            }
        }

        /// <summary>
        /// Removes the realm's restriction from the manager and clears the session copy. A
        /// reference mismatch with the global entry is only logged. Does nothing if this session
        /// booked no restriction.
        /// </summary>
        private void UnrestrictPpfIfPossible(
            bool channelClosed
            )
        {
            if (restrictionInfo != null)
            {
                if (channelClosed)
                {
                    Tracer.Info("Channel was closed: unrestricting PPF",
                        this
                        );
                }
                Tracer.Info($"Unrestricting PPF {restrictionInfo.PpfId}", this);

                PpfRestrictionInfo globalInfo;

                RealmOperationParameters opParams = (RealmOperationParameters)(operation.Parameters);
                globalInfo = operationManager.RemovePpfRestriction(opParams.RealmId);

                if (!object.ReferenceEquals(restrictionInfo, globalInfo))
                {
                    Tracer.Warn("***** WARNING: Restricted PPF info mismatch *****", this);
                    Tracer.Warn($"Session info: {restrictionInfo}", this);
                    Tracer.Warn($"Global info:  {(globalInfo?.ToString() ?? "<null>")}", this);
                }

                restrictionInfo = null;
            }
        }

        /// <summary>
        /// Restore sessions only, and the operation must still be in progress. Calling it when
        /// nothing is booked does nothing.
        /// </summary>
        public void UnrestrictPpf()
        {
            using (new ConcurrencyGuard(this))
            {
                if (operation.OperationType != OperationTypeTraits.Restore)
                {
                    throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                }

                operation.EnsureInProgress();
                UnrestrictPpfIfPossible(false);
            }
        }
    }
}
