/*
 * Sends physical-server installation status, installation details and infrastructure sync data to
 * the CMC server through the RoE client, turning every HTTP outcome or exception into a
 * CloudReturnResult instead of throwing. Each call first checks the cached client and entity ids,
 * then sends the cached JSON web token as headers and the entity id as a request argument.
 * SyncData gets the current infrastructure from the delta provider, builds either a full resync or
 * a delta as a list of instruction batches, and posts them one by one. The new infrastructure
 * snapshot is saved only when every batch returns OK. Failures trigger a non-awaited
 * infrastructure-failure report through the protected API. A static lock serialises SyncData
 * across all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using Newtonsoft.Json;

namespace WelleRix.Sdk.PhysicalServer.Api
{
    /// <summary>
    /// Infrastructure data related API calls
    /// </summary>
    internal class Infrastructure : IInfrastructure
    {
        /// <summary>
        /// Instance of a provider that wraps over a chosen logging framework
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Instance of a provider that wraps over a chosen caching framework
        /// </summary>
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// Physical server delta provider used to compute deltas and return valid <see cref="DatabaseInstructionCollection"/>, that can be sent to CMC server
        /// </summary>
        private readonly IPhysicalServerDeltaProvider physicalServerDeltaProvider;

        /// <summary>
        /// Exposes the list of protected API methods that are exposed by the SDK, used for internal calls (i.e. from the delta manager, etc)
        /// </summary>
        private readonly IProtected @protected;

        /// <summary>
        /// Instance of the RoE client, used to send the request through to the API
        /// </summary>
        private readonly RoeClient roeClient;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException here, so the
        /// methods below never need null checks on these fields.
        /// </summary>
        internal Infrastructure(ILogProvider logProvider, ICacheProvider cacheProvider, IProtected @protected,
            IPhysicalServerDeltaProvider physicalServerDeltaProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.@protected = @protected ?? throw new ArgumentNullException(nameof(@protected));
            this.physicalServerDeltaProvider = physicalServerDeltaProvider
                                               ?? throw new ArgumentNullException(nameof(physicalServerDeltaProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #region UpdateInstallationStatus - Non Blocking

        /// <inheritdoc />
        public CloudReturnResult UpdateInstallationStatus(InstallationStatus installationStatus)
        {
            try
            {
                // The entity id is read once and used both for the registration check and as the
                // request argument, so both see the same cached value.
                var entityId = cacheProvider.GetEntityId();

                // An unregistered client gets the NotRegistered result before any token is read or
                // request is sent.
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                var jsonWebToken = cacheProvider.GetJsonWebToken();


                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name), "Processing UpdateInstallationStatus Request");

                // Status is sent as a GET with no body; the enum is cast to int and passed after
                // the entity id as an extra call argument.
                var response = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Get,
                    PhysicalServerApiCallIdentifier.UpdateInstallationStatus, null,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId, (int) installationStatus);

                // Only OK is logged as success; any other status code still falls through to the
                // conversion below rather than throwing.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "HTTP Call Successful");
                }

                // Non-OK responses are returned as results, so callers must check HttpStatusCode
                // or Outcome instead of relying on exceptions.
                return response.ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // Any exception, including one from the cache provider or the RoE client, is
                // traced and turned into a result, so this method does not throw to its caller.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name));

                return ex.ToCloudReturnResult();
            }
        }

        /// <inheritdoc />
        public Task<CloudReturnResult> UpdateInstallationStatusAsync(InstallationStatus installationStatus) =>
            new TaskFactory<CloudReturnResult>().StartNew(() => UpdateInstallationStatus(installationStatus));

        #endregion

        #region UpdateInstallationDetails - Non Blocking

        /// <inheritdoc />
        public CloudReturnResult UpdateInstallationDetails(PhysicalServerInstallationDetails physicalServerInstallationDetails)
        {
            try
            {
                var entityId = cacheProvider.GetEntityId();

                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                var jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name), "Processing UpdateInstallationDetails Request");

                // Unlike the status update, the details object travels as the POST body, and only
                // the entity id follows as a call argument.
                var response = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Post,
                    PhysicalServerApiCallIdentifier.UpdateInstallationDetails, physicalServerInstallationDetails,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "HTTP Call Successful");
                }

                return response.ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name));

                return ex.ToCloudReturnResult();
            }
        }

        /// <inheritdoc />
        public Task<CloudReturnResult> UpdateInstallationDetailsAsync(PhysicalServerInstallationDetails physicalServerInstallationDetails) =>
            new TaskFactory<CloudReturnResult>().StartNew(() => UpdateInstallationDetails(physicalServerInstallationDetails));

        #endregion

        #region SyncData - Blocking Call

        /// <summary>
        /// Object used to synchronise execution of <see cref="SyncData"/> method
        /// </summary>
        private static readonly object syncDataSyncRoot = new object();

        /// <summary>
        /// Flag that determines if <see cref="SyncData"/> method is currently executing
        /// All new calls are rejected if this flag is set to true
        /// </summary>
        private static volatile bool syncDataInProgress;

        /// <summary>
        /// Helper method that iterates and sequentially processes batches of the sync data request, ensuring that we have processed each one of them securely
        /// and only then, post update the infrastructure snapshot in cache
        /// </summary>
        /// <param name="deltaBatches">Batches for the sync data request</param>
        /// <returns>Transformed response from RoE</returns>
        private CloudReturnResult ProcessSyncDataRequestBatches(List<DatabaseInstructionCollection> deltaBatches)
        {
            // The entity id and token are read once before the loop, so every batch in one sync
            // uses the same credentials even if the cache changes meanwhile.
            var entityId = cacheProvider.GetEntityId();
            var jsonWebToken = cacheProvider.GetJsonWebToken();

            // The response stays null only when the list is empty and the loop never runs; the
            // check after the loop relies on that.
            HttpResponse response = null;

            for (var i = 0; i < deltaBatches.Count; i++)
            {
                // The flag is passed with each request so the server can tell the final batch
                // apart; with 3 batches, i = 0 and 1 give false and i = 2 gives true.
                bool lastBatch = i == deltaBatches.Count - 1;

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name),
                    $"Processing sync data http request, batch {i + 1} of {deltaBatches.Count}");

                // Batches are sent strictly in list order, and each request blocks until its
                // response arrives before the next one is sent.
                response = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Post,
                    PhysicalServerApiCallIdentifier.SyncData, deltaBatches[i],
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId, lastBatch);

                // The loop stops at the first non-OK batch and returns that batch's result;
                // batches already sent are not rolled back. Because the result is non-OK, SyncData
                // skips saving the snapshot.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Force proactive validation in CMC
                    @protected.UpdateLastInfrastructureUpdateAsync(true);
                    return response.ToCloudReturnResult();
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name),
                    $"Sync data http request, batch {i + 1} of {deltaBatches.Count} request succeeded");
            }

            // If we didn't send anything to the CMC server, we are already in sync
            if (response == null)
            {
                // An empty batch list counts as success with no payload, so a sync with nothing to
                // send does not look like a failure.
                return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
            }

            // This is the last batch's response; every earlier batch must have returned OK to get
            // here.
            return response.ToCloudReturnResult();
        }

        /// <inheritdoc />
        public CloudReturnResult SyncData(PhysicalServerSummary physicalServerSummary, bool resyncAll = false)
        {
            // Synchronised execution for this method
            lock (syncDataSyncRoot)
            {
                try
                {
                    // The flag is set below and cleared in the finally block, so a call that sees
                    // it set gets a Conflict result with Outcome.Failed instead of starting a
                    // second sync.
                    if (syncDataInProgress)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod()?.Name), "SyncData is already in progress, rejecting request");
                        return new CloudReturnResult(HttpStatusCode.Conflict, Outcome.Failed, null);
                    }

                    // This guard runs inside the try, so the finally block still clears the flag
                    // even though it was never set on this path.
                    if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId()))
                    {
                        return RequestGuard.NotRegistered();
                    }

                    // The flag is set only after both guards pass, so rejected calls never mark a
                    // sync as running.
                    syncDataInProgress = true;

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "SyncData started");

                    //Retrieve current instances and compute delta - return full update if DeltaMode is not activated
                    var physicalServerInfrastructure = physicalServerDeltaProvider.GetInfrastructure(physicalServerSummary);
                    // The infrastructure snapshot taken just above is sent now and is the same
                    // object saved later. That keeps what is stored equal to what was sent.
                    var deltaBatches = new List<DatabaseInstructionCollection>();
                    // This default OK result is replaced in both modes by the batch result before
                    // it is returned.
                    var retVal = new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);

                    // Full requested sync
                    if (resyncAll)
                    {
                        // Process provides actions to batches
                        deltaBatches = physicalServerDeltaProvider.ComputeResyncDatabaseInstructionCollection(physicalServerInfrastructure);

                        // When the full resync produces no batches, the method returns success
                        // without calling SaveNewInfrastructure, so the stored snapshot is left as
                        // it was.
                        if (!deltaBatches.Any())
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                                    MethodBase.GetCurrentMethod()?.Name),
                                "ResyncAll flag set, but batches are empty, exiting");

                            // Inf. has no database instructions
                            return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
                        }

                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                                MethodBase.GetCurrentMethod()?.Name),
                            $"ResyncAll flag set, sending entire infrastructure in {deltaBatches.Count} batches to CMC");

                        // Full resync sends every instruction the provider built, with no
                        // comparison against the stored snapshot.
                        retVal = ProcessSyncDataRequestBatches(deltaBatches);

                        // If the infrastructure data is processed OK
                        if (retVal.HttpStatusCode == HttpStatusCode.OK)
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                                MethodBase.GetCurrentMethod()?.Name), "Saving new infrastructure");

                            // Saving only after a fully OK send means a failed or partial send
                            // leaves the previously saved infrastructure untouched.
                            physicalServerDeltaProvider.SaveNewInfrastructure(physicalServerInfrastructure);
                        }

                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod()?.Name), "SyncData finished");

                        return retVal;
                    }

                    //Default delta mode for computer differences
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "Syncing data in delta mode, computing difference");

                    // Whether to send depends on the out flag, not on the batch count; if the flag
                    // is false, the returned batches are ignored even when the list is non-empty.
                    deltaBatches = physicalServerDeltaProvider.ComputeDifference(physicalServerInfrastructure, out var newChangesAvailable);

                    // If differences are not available, return
                    if (!newChangesAvailable)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod()?.Name), "No changes detected");

                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod()?.Name), "SyncData finished");

                        return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
                    }

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod()?.Name),
                        $"Changes detected, sending {deltaBatches.Count} batches to CMC");

                    // Delta mode uses the same ordered, stop-on-first-failure batch sending as
                    // full resync.
                    retVal = ProcessSyncDataRequestBatches(deltaBatches);

                    // If the infrastructure data is processed OK
                    if (retVal.HttpStatusCode == HttpStatusCode.OK)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                            MethodBase.GetCurrentMethod()?.Name), "Saving new infrastructure");

                        // As in the resync branch, the new snapshot is stored only when every
                        // delta batch returned OK.
                        physicalServerDeltaProvider.SaveNewInfrastructure(physicalServerInfrastructure);
                    }

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "SyncData finished");

                    return retVal;
                }
                catch (Exception ex)
                {
                    // An exception anywhere in the sync, including in delta computation or saving,
                    // is traced here before being converted.
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name));

                    // The failure report is started without being awaited, so the result below is
                    // returned without waiting for that call to finish.
                    @protected.UpdateLastInfrastructureUpdateAsync(true);

                    // Exceptions become a result instead of propagating, so the Async wrapper's
                    // task completes normally even when the sync fails.
                    return ex.ToCloudReturnResult();
                }
                finally
                {
                    // Clearing the flag in finally runs on every exit path, including the early
                    // returns, so a failed sync cannot leave later calls rejected with Conflict.
                    syncDataInProgress = false;
                }
            }
        }

        /// <inheritdoc />
        public Task<CloudReturnResult> SyncDataAsync(PhysicalServerSummary physicalServerSummary, bool resyncAll = false) =>
            new TaskFactory<CloudReturnResult>().StartNew(() => SyncData(physicalServerSummary, resyncAll));

        #endregion
    }
}
