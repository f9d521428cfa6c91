/*
 * Serves one client session that tracks a single operation: a Start*Session call registers it with
 * the shared OperationManager, HeartBeat calls keep it alive, and StopSession or Dispose ends it.
 * A one-shot timer, rearmed on start and on every heartbeat, aborts the operation when no
 * heartbeat arrives within the configured inactivity limit. Retention cleanup sessions can book
 * and wait for an RDF restriction per realm, which target write sessions query through
 * GetRestrictedRdfId; the booking is removed by UnrestrictRdf or on Dispose. Failures in public
 * calls pass through WCFHelper.TransformException before being rethrown.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Clocks;
using Lannoto.Store.Services.Server.Settings;
using Lannoto.Store.Services.Server.Traces;
using System;
using System.Diagnostics;
using System.Threading;
using Lannoto.Common.Tracing.Sources;

#pragma warning disable RCS1202 // Avoid NullReferenceException.

namespace Lannoto.Store.Services.Server.Operations
{
    internal class OperationService : IOperationService, IDisposable
    {
        private readonly ITraceSource Tracer = ServiceTracing.Tracer;

        private readonly IServiceSettings serviceSettings;
        private readonly OperationManager operationManager;
        private readonly IClock clock;

        /// <summary>
        /// Null until StartSession succeeds; set at most once per instance, since a second start is
        /// rejected.
        /// </summary>
        private OperationData operation;
        /// <summary>
        /// Accessed through Interlocked so restart and stop can swap the timer without a lock.
        /// </summary>
        private Timer inactivityTimer;

        /// <summary>
        /// Counts calls in progress across TryToRestrictRdf, GetRestrictedRdfId and UnrestrictRdf;
        /// each fails with NotSupportedException when it sees a value other than 1 after its own
        /// increment, so calls in this group cannot overlap or nest.
        /// </summary>
        private int restrictReentrancy;
        /// <summary>
        /// The restriction this session booked; null until the first TryToRestrictRdf and again
        /// after unrestricting.
        /// </summary>
        private RdfRestrictionInfo restrictionInfo;

        public OperationService(IServiceSettings serviceSettings, OperationManager operationManager, IClock clock)
        {
            this.serviceSettings = serviceSettings;
            this.operationManager = operationManager;
            this.clock = clock;
        }

        private ITraceSource GetTraceSource()
        {
            // Falls back to the main default source before an operation exists.
            return operation?.TraceSource ?? DefaultSources.Main;
        }

        private void StartSession(Guid operationId, OperationType operationType, Func<IOperationParameters> createOperationParameters)
        {
            try
            {
                Tracer.Info($"Starting operation {operationType} {operationId:N}");
                // Checks run before the parameters factory is invoked, so no parameters object is
                // built for a rejected start.
                if (operation != null)
                {
                    throw new StoreServiceFaultException("InvalidState", "Session already started");
                }
                if (operationId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidArguments", "Empty operation ID");
                }

                IOperationParameters operationParameters = createOperationParameters();
                Tracer.Info("Parameters", operationParameters);

                // The operation is stored before the timer is armed, so the timer callback has an
                // operation to read.
                operation = operationManager.AddOperation(operationType, operationId, operationParameters);

                RestartInactivityTimer();
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to start session", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Target entity create/update session; its parameters carry the realm later used by
        /// GetRestrictedRdfId.
        /// </summary>
        public void StartTargetBackupSession(EntityIdentifier entityIdentifier, Guid storeId, Guid realmId, BackupTargetTypes backupTargetType, Guid operationId)
        {
            StartSession(operationId, OperationType.TargetEntityCreateUpdate, () =>
                 new TargetEntityWriteOperationParameters(entityIdentifier, storeId, realmId, backupTargetType));
        }

        public void StartEntityRetentionSession(EntityIdentifier entityIdentifier, Guid storeId, Guid realmId, BackupTargetTypes backupTargetType, Guid operationId)
        {
            StartSession(operationId, OperationType.EntityRetentionApplication, () =>
                 new TargetEntityWriteOperationParameters(entityIdentifier, storeId, realmId, backupTargetType));
        }

        /// <summary>
        /// Only this session type may book or release an RDF restriction.
        /// </summary>
        public void StartRetentionCleanupSession(Guid realmId, Guid operationId)
        {
            StartSession(operationId, OperationType.RetentionCleanupApplication, () =>
                 new RealmOperationParameters(realmId));
        }

        public void StopSession(OperationStatus finalState)
        {
            Tracer.Info($"Stopping operation with final state {finalState} - {operation}");

            using (new ScopedTraceSource(GetTraceSource()))
            {
                try
                {
                    // Aborted is not accepted from clients; this class sets it itself on Dispose
                    // and on inactivity.
                    if (finalState != OperationStatus.Success
                        && finalState != OperationStatus.Failed
                        && finalState != OperationStatus.Warning
                        && finalState != OperationStatus.Stopped)
                    {
                        throw new StoreServiceFaultException("InvalidArguments", "Status is invalid");
                    }

                    // A null result from the manager is reported as an unknown operation ID.
                    if (operationManager.EndOperation(operation.OperationId, finalState) == null)
                    {
                        throw new StoreServiceFaultException("InvalidArguments", "Operation ID not found");
                    }
                }
                catch (Exception ex)
                {
                    WCFHelper.TransformException("Failed to stop session", ex, this);
                    throw;
                }
            }
        }

        /// <summary>
        /// Teardown order: release any RDF booking first, then abort the operation if one was
        /// started, then stop the timer; any failure is only logged as a warning, so disposal does
        /// not throw.
        /// </summary>
        public void Dispose()
        {
            Tracer.Info("Disposing operation: " + (operation?.ToString() ?? "<null>"));
            try
            {
                using (new ScopedTraceSource(GetTraceSource()))
                {
                    UnrestrictRdfIfPossible(true);

                    if (operation != null)
                    {
                        operationManager.EndOperation(operation.OperationId, OperationStatus.Aborted);
                    }

                    StopInactivityTimer();
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to dispose", ex);
            }
        }

        public void HeartBeat()
        {
            Tracer.Info("Heartbeat received: " + (operation?.ToString() ?? "<null>"));
            ITraceSource traceSource = GetTraceSource();
            using (new ScopedTraceSource(traceSource))
            {
                try
                {
                    if (operation == null)
                    {
                        throw new InvalidOperationException("Operation is not started");
                    }
                    // EnsureInProgress rejects heartbeats for an operation that is no longer
                    // running; only after it passes is the heartbeat time updated and the timer
                    // rearmed.
                    operation.EnsureInProgress();
                    operation.SetHeartBeat();

                    traceSource.Info("Heartbeat received " + operation.LastHeartBeat.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));

                    RestartInactivityTimer();
                }
                catch (Exception ex)
                {
                    WCFHelper.TransformException("Failed to handle heartbeat", ex, this);
                    throw;
                }
            }
        }

        #region Timer for inactive operations
        private TimeSpan InactivityLimit => serviceSettings.OperationInactivityLimit;

        private void StopInactivityTimer()
        {
            // Exchange takes the current timer and clears the field in one step, so only one of
            // two concurrent stops gets a non-null timer to dispose.
            Timer timer = Interlocked.Exchange(ref inactivityTimer, null);
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void RestartInactivityTimer()
        {
            StopInactivityTimer();

            Tracer.Debug($"Starting timer: {InactivityLimit}");

            // A period of InfiniteTimeSpan makes the timer fire once, InactivityLimit after it is
            // armed; a heartbeat replaces it before then.
            Timer timer = new Timer(HandleInactivityTimer,
                null,
                InactivityLimit,
                Timeout.InfiniteTimeSpan);

            // Installs the new timer only if the field is still empty; if another thread installed
            // one after the stop above, that one is kept and the new timer is disposed.
            Timer oldValue = Interlocked.CompareExchange(ref inactivityTimer, timer, null);
            if (oldValue != null)
            {
                Tracer.Debug("Disposing timer");
                timer.Dispose();
            }
        }

        private void HandleInactivityTimer(object state)
        {
            Tracer.Debug($"Checking for inactivity of {operation}");

            // The callback measures from the last heartbeat on the local clock; e.g. with a 5
            // minute limit, a last heartbeat 6 minutes ago aborts the operation and stops the
            // timer, while one 4 minutes ago leads to no action.
            TimeSpan inactivity = DateTimeOffset.Now - operation.LastHeartBeat;

            if (inactivity > InactivityLimit)
            {
                Tracer.Warn($"Detected inactive operation {operation}"
                    + "\r\n\tInactive since " + operation.LastHeartBeat.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")
                    + "\r\n\tInactive for " + inactivity.FormatTimeSpanAsHumanReadable() + ", max allowed is " + InactivityLimit.FormatTimeSpanAsHumanReadable());

                operationManager.EndOperation(operation.OperationId, OperationStatus.Aborted);

                StopInactivityTimer();
            }
        }
        #endregion

        #region RDF restrictions

        public bool TryToRestrictRdf(int rdfId)
        {
            ITraceSource traceSource = GetTraceSource();
            using (new ScopedTraceSource(traceSource))
            {
                // Incremented before any check and decremented in finally, so the count is
                // restored on every exit path.
                Interlocked.Increment(ref restrictReentrancy);

                try
                {
                    traceSource.Info($"Attempting to restrict RDF {rdfId}");

                    if (operation.OperationType != OperationType.RetentionCleanupApplication)
                    {
                        throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                    }
                    if (rdfId <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(rdfId), "RDF ID must be positive");
                    }
                    // A value above 1 means another of the restriction calls on this session is
                    // still running.
                    if (restrictReentrancy != 1)
                    {
                        throw new NotSupportedException("Reentrancy detected");
                    }

                    operation.EnsureInProgress();

                    RealmOperationParameters parameters = (RealmOperationParameters)operation.Parameters;
                    Guid realmId = parameters.RealmId;

                    // The first call books: it takes the current time through the clock with
                    // leeway, records the booking against the realm in the manager, and traces any
                    // detected clock discrepancy; this booking time is what later separates older
                    // from newer target operations.
                    if (restrictionInfo == null)
                    {
                        restrictionInfo = new RdfRestrictionInfo(rdfId, clock.GetNowWithLeeway(serviceSettings.Clock_Leeway, out var timeDiff, out var totalMills));
                        operationManager.AddRdfRestriction(realmId, restrictionInfo);
                        ClockExtension.TraceTimeDiscrepency(timeDiff, totalMills, this);

                        traceSource.Info($"Booked to restrict RDF {rdfId} at {restrictionInfo.RestrictStartTime:o}");
                    }
                    else if (restrictionInfo.RdfId != rdfId)
                    {
                        // A session books one RDF; a later call naming a different ID is refused.
                        throw new InvalidOperationException($"Cannot switch from RDF {restrictionInfo.RdfId} to {rdfId}");
                    }

                    // Once the wait succeeds the result is kept on the booking, so later calls
                    // return true at once; a failed wait returns false and the next call waits
                    // again, up to LongCallTimeout each time.
                    if (!restrictionInfo.RdfIsRestricted)
                    {
                        restrictionInfo.RdfIsRestricted = operationManager.WaitRdfRestrictedForRealm(realmId, restrictionInfo.RestrictStartTime, serviceSettings.LongCallTimeout);
                    }

                    return restrictionInfo.RdfIsRestricted;
                }
                catch (Exception ex)
                {
                    WCFHelper.TransformException("Failed to restrict RDF", ex, this);
                    throw;
                }
                finally
                {
                    Interlocked.Decrement(ref restrictReentrancy);
                }
            }
        }

        public int GetRestrictedRdfId()
        {
            ITraceSource traceSource = GetTraceSource();
            using (new ScopedTraceSource(traceSource))
            {
                Interlocked.Increment(ref restrictReentrancy);

                try
                {
                    traceSource.Info("Getting restricted RDF");

                    // Only target entity create/update sessions query the restriction.
                    if (operation.OperationType != OperationType.TargetEntityCreateUpdate)
                    {
                        throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                    }
                    if (restrictReentrancy != 1)
                    {
                        throw new NotSupportedException("Reentrancy detected");
                    }

                    operation.EnsureInProgress();

                    TargetEntityWriteOperationParameters parameters = (TargetEntityWriteOperationParameters)operation.Parameters;
                    Guid realmId = parameters.RealmId;

                    RdfRestrictionInfo info = operationManager.GetRestrictedRdfId(realmId);

                    if (info == null)
                    {
                        traceSource.Info($"No restricted RDF in realm {realmId}");
                        // 0 means no RDF restriction applies; booked IDs are positive since
                        // TryToRestrictRdf rejects rdfId <= 0.
                        return 0;
                    }

                    // Only operations that started strictly after the booking see the RDF; e.g. a
                    // booking at 10:00 gives 0 to an operation started at 09:59 or 10:00 and the
                    // RDF ID to one started at 10:01.
                    if (operation.StartTime <= info.RestrictStartTime)
                    {
                        traceSource.Info($"Operation started before the RDF was booked to be restricted in realm {realmId}: {info}");
                        return 0;
                    }

                    traceSource.Info($"An RDF is restricted/booked in realm {realmId}: {info}");

                    return info.RdfId;
                }
                catch (Exception ex)
                {
                    WCFHelper.TransformException("Failed to get restricted RDF", ex, this);
                    throw;
                }
                finally
                {
                    Interlocked.Decrement(ref restrictReentrancy);
                }
            }
        }

        /// <summary>
        /// Removes the manager's booking for this session's realm and compares it by reference with
        /// the session's own, logging a warning on mismatch; does nothing when no booking exists,
        /// and channelClosed only adds a trace line.
        /// </summary>
        private void UnrestrictRdfIfPossible(bool channelClosed)
        {
            if (restrictionInfo != null)
            {
                if (channelClosed)
                {
                    Tracer.Info("Channel was closed: unrestricting RDF");
                }
                Tracer.Info($"Unrestricting RDF {restrictionInfo.RdfId}");

                RdfRestrictionInfo globalInfo;
                RealmOperationParameters parameters = (RealmOperationParameters)operation.Parameters;
                globalInfo = operationManager.RemoveRdfRestriction(parameters.RealmId);
                // The object cast compares references, so a different object describing the same
                // RDF still counts as a mismatch.
                if ((object)restrictionInfo != globalInfo)
                {
                    Tracer.Warn("***** WARNING: Restricted RDF info mismatch *****");
                    Tracer.Warn("Session info: " + restrictionInfo.ToString());
                    Tracer.Warn("Global info:  " + (globalInfo?.ToString() ?? "<null>"));
                }

                // Cleared even on mismatch, so a later call does nothing.
                restrictionInfo = null;
            }
        }

        /// <summary>
        /// Client-initiated release of the booking for retention cleanup sessions, guarded like
        /// TryToRestrictRdf; Dispose performs the same release when the channel closes.
        /// </summary>
        public void UnrestrictRdf()
        {
            using (new ScopedTraceSource(GetTraceSource()))
            {
                Interlocked.Increment(ref restrictReentrancy);

                try
                {
                    if (operation.OperationType != OperationType.RetentionCleanupApplication)
                    {
                        throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                    }
                    if (restrictReentrancy != 1)
                    {
                        throw new NotSupportedException("Reentrancy detected");
                    }

                    operation.EnsureInProgress();

                    UnrestrictRdfIfPossible(false);
                }
                catch (Exception ex)
                {
                    WCFHelper.TransformException("Failed to unrestrict RDF", ex, this);
                    throw;
                }
                finally
                {
                    Interlocked.Decrement(ref restrictReentrancy);
                }
            }
        }

        #endregion
    }
}
