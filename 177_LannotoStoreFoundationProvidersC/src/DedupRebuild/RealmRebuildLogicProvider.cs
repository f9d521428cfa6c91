/*
 * Makes sure a realm's deduplication database has been rebuilt before an operation goes ahead.
 * CheckAndPerformRealmRebuild asks the deduplication service for the rebuild state and runs the
 * rebuild provider when a rebuild is required and allowed. It then polls the service until the
 * state settles or the configured rebuild timeout passes. Any failure is traced as fatal and
 * rethrown to the caller, including a rebuild that is required but not allowed.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.DedupRebuild
{
    public class RealmRebuildLogicProvider
    {
        private readonly IStore _store;
        private readonly IDeduplicationService _dedupService;
        private readonly IBackupOptions _backupOptions;
        private readonly IDedupRebuildProvider _rebuildProvider;
        private readonly SessionContext _sessionContext;
        
        public RealmRebuildLogicProvider(IStore store,
            IDeduplicationService deduplicationService,
            IBackupOptions backupOptions,
            IDedupRebuildProvider rebuildProvider,
            SessionContext sessionContext)
        {
            _store = store;
            _dedupService = deduplicationService;
            _backupOptions = backupOptions;
            _rebuildProvider = rebuildProvider;
            _sessionContext = sessionContext;
        }

        /// <summary>
        /// Checks to see if a rebuild operation is required as per current state and initiates
        /// it when allowed. Waits until completion and then updates the db to reflect as such so
        /// that queuing sessions can proceed.
        /// </summary>
        public void CheckAndPerformRealmRebuild(bool canPerformRebuild)
        {
            using (Tracer.Region($"Checking realm rebuild for {_store.RealmId}", this))
            {
                try
                {
                    var rebuildStatus = _dedupService.CheckRealmRebuildStatus(canPerformRebuild);
                    Tracer.Info($"Rebuild Status: {rebuildStatus}, canPerformRebuild {canPerformRebuild}", this);

                    // Required with canPerformRebuild false throws at once. A Required rebuild
                    // that is allowed runs here and then waits for the service to report a final
                    // state. NotRequired and Overrride return without action, and WaitingNeeded
                    // only waits. Any other state throws NotSupportedException.
                    switch (rebuildStatus)
                    {
                        case RebuildState.Required:
                            if (!canPerformRebuild)
                            {
                                Tracer.Fatal("Rebuild required, but cannot be performed by this operation", this);
                                throw new StoreFoundationException("RebulidRequiredButPostponed");
                            }

                            Rebuild();
                            WaitForRebuild();

                            Tracer.Verbose("Rebuild completed", this);
                            break;
                        case RebuildState.NotRequired:
                        case RebuildState.Overrride:
                            Tracer.Trace("Rebuild not required", this);
                            break;
                        case RebuildState.WaitingNeeded:
                            WaitForRebuild();

                            Tracer.Verbose("Wait for rebuild completed.", this);
                            break;
                        default:
                            throw new NotSupportedException($"Rebuild status {rebuildStatus} not supported");
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Fatal("An error has occurred during realm rebuild", ex, this);

                    // All failures related to rebuild are fatal.
                    throw;
                }
            }
        }

        /// <summary>
        /// Reports the outcome to the deduplication service either way. On failure it reports
        /// false. If that report itself throws, the error is only traced as a warning, so the
        /// original rebuild exception is the one that propagates.
        /// </summary>
        private void Rebuild()
        {
            try
            {
                _rebuildProvider.Rebuild(_sessionContext.UserAbortCancellation);
                _dedupService.RebuildCompleted(true);
            }
            catch
            {
                try
                {
                    _dedupService.RebuildCompleted(false);
                }
                catch (Exception exDs)
                {
                    Tracer.Warn("Failed to signal dedup service that rebuild failed", exDs, this);
                }

                throw;
            }
        }

        private void WaitForRebuild()
        {
            Tracer.Info($"Starting wait for Rebuild to complete {_store.RealmId}", this);

            var timeout = (Deadline) _backupOptions.RebuildTimeout;
            // Set one second in the past so the first pass traces. After that the trace repeats at
            // most once a minute: with polls at 0 s, 1 s, 2 s and so on, traces appear only at 0
            // s, 60 s and 120 s.
            var lastTraceTime = DateTime.UtcNow.AddSeconds(-1);
            RebuildState state;

            do
            {
                if (DateTime.UtcNow > lastTraceTime)
                {
                    Tracer.Info($"Waiting for Rebuild to complete {_store.RealmId}", this);
                    lastTraceTime = DateTime.UtcNow.AddMinutes(1);
                }

                state = _dedupService.CheckRealmRebuildStatus(false);
            } while (state == RebuildState.WaitingNeeded && timeout.SleepAtMost(TimeSpan.FromSeconds(1)));

            Tracer.Info($"Finished waiting for Rebuild complete {_store.RealmId} :: {state}", this);

            // Required after waiting means the rebuild did not take effect, and unknown states
            // also throw StoreFoundationException. Only NotRequired and Overrride let the caller
            // continue.
            switch (state)
            {
                case RebuildState.Required:
                    Tracer.Fatal($"A rebuild for realm {_store.RealmId} is still required", this);
                    throw new StoreFoundationException("RebuildOfDedupServiceFailed");

                case RebuildState.WaitingNeeded:
                    Tracer.Fatal($"Timeout occurred while waiting for realm {_store.RealmId} to rebuild", this);
                    throw new TimeoutException("The operation timed out while waiting for the realm deduplication" +
                        " database to be rebuilt.");

                case RebuildState.NotRequired:
                case RebuildState.Overrride:
                    break;

                default:
                    Tracer.Fatal($"Invalid end state while waiting for realm {_store.RealmId} to rebuild {state}", this);
                    throw new StoreFoundationException("RebuildOfDedupServiceFailed");
            }
        }
    }
}
