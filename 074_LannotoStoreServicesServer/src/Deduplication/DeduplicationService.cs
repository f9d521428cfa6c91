/*
 * Wraps another IDeduplicationService and checks session state before each call is passed on to
 * it. StartSession validates the ids, binds an operation from OperationManager, records the realm
 * and then starts the inner service. The block, save and rebuild methods check that the store and
 * realm ids are set and that the operation is still in progress. They then forward the call and
 * send any failure through WCFHelper.TransformException before rethrowing it. StopSession detaches
 * the inner service once, and Dispose calls it and only logs its failures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Operations;
using Lannoto.Store.Services.Server.Traces;

namespace Lannoto.Store.Services.Server.Deduplication
{
    class DeduplicationService : IDeduplicationService
    {
        /// <summary>
        /// Fixed at construction; StartSession rejects any other store id.
        /// </summary>
        Guid storeId;
        /// <summary>
        /// Stays Guid.Empty until StartSession gets past validation, so the per-call guards reject
        /// work before a session exists.
        /// </summary>
        Guid realmId;
        /// <summary>
        /// Null until StartSession finds the operation; GetTraceSource falls back to the default
        /// source while it is null.
        /// </summary>
        OperationData operation;
        readonly OperationManager operationManager;

        /// <summary>
        /// dedupService is the inner implementation that receives every forwarded call; storeId
        /// binds this wrapper to a single store.
        /// </summary>
        public DeduplicationService(Guid storeId, IDeduplicationService dedupService, OperationManager operationManager)
        {
            this.storeId = storeId;
            this.operationManager = operationManager;
            this.dedupSvcCore = dedupService;
        }

        /// <summary>
        /// StopSession sets this to null, which makes later StopSession calls return at once.
        /// </summary>
        private IDeduplicationService dedupSvcCore;
        /// <summary>
        /// Reports true whatever the inner service reports.
        /// </summary>
        bool IDeduplicationService.ParanoidEnabled => true;

        /// <summary>
        /// Dispose logs through this fixed source rather than the operation's source.
        /// </summary>
        readonly Common.Tracing.Sources.ITraceSource Tracer = ServiceTracing.Tracer;
        /// <summary>
        /// Uses the operation's trace source once one is bound and that source is non-null;
        /// otherwise uses DefaultSources.Main.
        /// </summary>
        Common.Tracing.Sources.ITraceSource GetTraceSource()
        {
            return operation?.TraceSource ?? Common.Tracing.Sources.DefaultSources.Main;
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Failed</exception>
        /// <exception cref="StoreServiceFaultException">(InvalidArguments) Failed</exception>
        public void StartSession(Guid storeId, Guid realmId, Guid operationId)
        {
            //
            // Validations
            //
            if (this.realmId != Guid.Empty)
            {
                // A non-empty realm means an earlier StartSession already passed every check and
                // reached the realm assignment.
                throw new StoreServiceFaultException("InvalidState", "StartSession was already called");
            }

            if (storeId == Guid.Empty)
            {
                throw new StoreServiceFaultException("InvalidArguments", "Store ID is required");
            }

            if (realmId == Guid.Empty)
            {
                throw new StoreServiceFaultException("InvalidArguments", "Realm ID is required");
            }

            //
            // Ensure operation lifetime.
            //
            if (operation != null)
            {
                // The operation can be bound while the realm is still empty. For example,
                // EnsureInProgress below throws after the assignment, and a retry then fails here.
                throw new StoreServiceFaultException("InvalidState", "Session already started");
            }

            // The store id must match the constructor's. A wrapper built for store A rejects
            // StartSession for store B with InvalidArguments.
            if (this.storeId != storeId)
            {
                throw new StoreServiceFaultException("InvalidArguments", $"Store ID changed from {this.storeId} to {storeId}");
            }

            // OperationManager resolves the id; a null result means no such operation is known.
            operation = operationManager.GetOperation(operationId);

            if (operation == null)
            {
                throw new StoreServiceFaultException("InvalidArguments", "Operation ID not found");
            }

            // Runs after the operation is stored, so if this throws, the field stays set for the
            // rest of this wrapper's life.
            operation.EnsureInProgress();

            var tracer = GetTraceSource();
            // Wraps the operation's trace source for the rest of the method; the using declaration
            // disposes it when the method returns or throws.
            using var refTracer = new ScopedTraceSource(tracer);
            //
            // Trace & save the realm, so parameter validations will work.
            //
            this.realmId = realmId;

            tracer.Info($"Starting session for store {storeId}, realm {realmId}", this, nameof(StartSession));

            //
            // Let the core delegate start work
            //
            try
            {
                dedupSvcCore.StartSession(storeId, realmId, operationId);
            }
            catch (Exception ex)
            {
                // WCFHelper sees the exception first; if it returns, the bare throw rethrows the
                // original exception with its stack intact.
                WCFHelper.TransformException("Failed to Start session", ex, this, nameof(StartSession));
                throw;
            }

            tracer.Info("Started session", this, nameof(StartSession));
        }

        public void Dispose()
        {
            // The operation is formatted into the message, so this works before StartSession too,
            // while it is still null.
            Tracer.Info($"Disposing session: {operation}", this, nameof(Dispose));
            try
            {
                // Any exception from stopping is logged as a warning instead of leaving Dispose.
                StopSession();
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Failed to dispose", ex, this, nameof(Dispose));
            }
        }
        /// <exception cref="StoreServiceFaultException">(InvalidState) Failed</exception>
        public void StopSession()
        {
            var tracer = GetTraceSource();
            using var refTracer = new ScopedTraceSource(tracer);
            // The field is cleared before the inner call, so a failing inner StopSession is not
            // retried by a later StopSession or Dispose.
            var svc = dedupSvcCore;
            dedupSvcCore = null;
            if (svc == null) return;

            tracer.Info("Stopping session", this, nameof(StopSession));

            try
            {
                svc.StopSession();
            }
            catch(Exception ex)
            {
                // Unlike the other methods, this logs and rethrows without passing through
                // WCFHelper.
                tracer.Warn($"Failed to stop session", ex, this, nameof(StopSession));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId)</exception>
        /// <exception cref="OperationDataInvalidException">Throws when operation has an invalid state</exception>
        public BlockDedup LookupBlock(byte[] plaintextChecksum, CancellationToken cancellationToken)
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                // Before StartSession the realm is Guid.Empty, so calls made too early fail here
                // with InvalidState.
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                // The operation is checked on every call, so once it leaves the in-progress state
                // further lookups fail.
                operation.EnsureInProgress();

                // Returns the inner service's result unchanged.
                return dedupSvcCore.LookupBlock(plaintextChecksum, cancellationToken);
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to Lookup Block", ex, this, nameof(LookupBlock));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        /// <exception cref="OperationDataInvalidException">Throws when operation has an invalid state</exception>
        public void TrackBlock(TrackBlockInfo block, bool rebuilding = false)
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                operation.EnsureInProgress();

                // The rebuilding flag is passed through as given.
                dedupSvcCore.TrackBlock(block, rebuilding);
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to Track Block", ex, this, nameof(TrackBlock));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        /// <exception cref="OperationDataInvalidException">Throws when operation has an invalid state</exception>
        public void UntrackBlock(byte[] plaintextChecksum, Common.DataTransfer.Core.BlockLocation blockLocation)
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                // This guard runs before the inner service can change any tracking state.
                operation.EnsureInProgress();

                dedupSvcCore.UntrackBlock(plaintextChecksum, blockLocation);
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to Untrack Block", ex, this, nameof(UntrackBlock));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false)
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                operation.EnsureInProgress();

                // The sequence is handed over as is; this wrapper never enumerates it, so
                // enumeration and any errors from it happen in the inner service.
                dedupSvcCore.TrackBlocks(blocks, rebuilding);
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to Track Block", ex, this, nameof(TrackBlocks));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        public bool UntrackBlocksByFreeSpace(int rdfId, LongInterval[] freeSpaceIntervals)
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                // Only a Repurgation operation may untrack by free space. The
                // InvalidOperationException thrown for other types also goes through the catch
                // below.
                if (operation.OperationType != OperationType.Repurgation)
                {
                    throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                }

                // The realm's restricted RDF data must exist, be marked restricted and carry the
                // same id. With restricted RDF 7, a request for rdfId 8 is rejected.
                var data = operationManager.GetRestrictedRdfId(realmId);

                if (data == null || !data.RdfIsRestricted || data.RdfId != rdfId)
                {
                    throw new InvalidOperationException($"Untracking blocks for non-restricted RDF {rdfId}");
                }

                // Here the in-progress check comes after the type and RDF checks, so a wrong type
                // or RDF is reported even for an operation that has ended.
                operation.EnsureInProgress();

                // The inner service's boolean result is returned unchanged.
                var ret = dedupSvcCore.UntrackBlocksByFreeSpace(rdfId, freeSpaceIntervals);
                return ret;

            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to UntrackBlocksByFreeSpace", ex, this, nameof(UntrackBlocksByFreeSpace));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        public bool UntrackBlocksByFreeSpaceComplete()
        {
            try
            {
                // Only the operation type and in-progress state are checked here, not the store
                // and realm ids.
                if (operation.OperationType != OperationType.Repurgation)
                {
                    throw new InvalidOperationException($"Operation denied for {operation.OperationType}");
                }

                operation.EnsureInProgress();

                var ret = dedupSvcCore.UntrackBlocksByFreeSpaceComplete();
                return ret;
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to UntrackBlocksByFreeSpaceComplete", ex, this, nameof(UntrackBlocksByFreeSpaceComplete));
                throw;
            }
        }
        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        public void SaveData()
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                operation.EnsureInProgress();

                // The save is left to the inner service; this wrapper keeps no data of its own to
                // save.
                dedupSvcCore.SaveData();
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to Save Data", ex, this, nameof(SaveData));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild = true)
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                operation.EnsureInProgress();

                // canPerformRebuild defaults to true and is forwarded untouched; the state
                // reported by the inner service is returned as is.
                RebuildState state = dedupSvcCore.CheckRealmRebuildStatus(canPerformRebuild);

                return state;
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed to CheckRealmRebuildStatus", ex, this, nameof(CheckRealmRebuildStatus));
                throw;
            }
        }

        /// <exception cref="StoreServiceFaultException">(InvalidState) Invalid state (storeId, realmId, op)</exception>
        public void RebuildCompleted()
        {
            using var refTracer = new ScopedTraceSource(GetTraceSource());
            try
            {
                if (storeId == Guid.Empty || realmId == Guid.Empty)
                {
                    throw new StoreServiceFaultException("InvalidState", $"Invalid state (storeId {storeId}, realmId {realmId})");
                }

                operation.EnsureInProgress();

                // Forwarded only after the same store, realm and in-progress checks as the other
                // methods.
                dedupSvcCore.RebuildCompleted();
            }
            catch (Exception ex)
            {
                WCFHelper.TransformException("Failed mark rebuildcompleted", ex, this, nameof(RebuildCompleted));
                throw;
            }
        }
    }
}
