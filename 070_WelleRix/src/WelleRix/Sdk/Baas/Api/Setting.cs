/*
 * Sends Baas account and infrastructure data to a remote API through RoeClient and keeps a local
 * delta store in step with what the server accepted. Each operation reads a JSON web token and
 * entity id from the cache provider, posts its payload with an Authorization header built from
 * that token, and turns the HTTP response or any thrown exception into a CloudReturnResult. The
 * delta provider's local state changes only after an OK response. SyncData builds either a full
 * resync or a difference as batches, sends them in order, and saves the new infrastructure only
 * when every batch succeeded. A static flag under a lock lets only one sync run at a time in the
 * process.
 */
using WelleRix.Sdk.Baas.Roe;
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.BaasApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace WelleRix.Sdk.Baas.Api
{
    internal class Setting : ISetting
    {
        /// <summary>
        /// The four dependencies are set once in the constructor and shared by every call; the
        /// instance keeps no per-call state of its own.
        /// </summary>
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly IBaasDeltaProvider baasDeltaProvider;
        private readonly RoeClient roeClient;


        #region Constructors

        /// <summary>
        /// Any null dependency throws ArgumentNullException here, so the methods below never test
        /// these fields for null.
        /// </summary>
        internal Setting(ILogProvider logProvider, ICacheProvider cacheProvider, IBaasDeltaProvider baasDeltaProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
            this.baasDeltaProvider = baasDeltaProvider ?? throw new ArgumentNullException(nameof(baasDeltaProvider));
        }

        #endregion


        #region Methods

        /// <summary>
        /// Sends the batches one after another with the same token and entity id, which are read
        /// once before the loop. It stops at the first non-OK response, so later batches are never
        /// sent and the caller sees that failure.
        /// </summary>
        private CloudReturnResult ProcessSyncDataRequestBatches(List<DatabaseInstructionCollection> deltaBatches)
        {
            string jsonWebToken = cacheProvider.GetJsonWebToken();
            string entityId = cacheProvider.GetEntityId();
            HttpResponse httpResponse = null;
            for (int i = 0; i < deltaBatches.Count; i++)
            {
                // Only the final batch is flagged as the last request; with 3 batches, i takes 0,
                // 1, 2 and only i == 2 gives true.
                bool lastRequest = i == deltaBatches.Count - 1;
                logProvider.Info($"Processing sync data http request, batch {i + 1} of {deltaBatches.Count}", "ProcessSyncDataRequestBatches");
                httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, WelleRix.Contracts.Dto.Enums.Common.BaasApiCallIdentifier.SyncData, deltaBatches[i], new Dictionary<string, string>() { { "Authorization", (JsonWebTokenMapper.Map(jsonWebToken)) } }, entityId, lastRequest);
                // Any status other than 200 counts as failure, including other 2xx codes, and ends
                // the loop at once.
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
                }

                logProvider.Info($"Sync data http request, batch {i + 1} of {deltaBatches.Count} request succeeded", "ProcessSyncDataRequestBatches");
            }

            // An empty batch list never sets httpResponse, so the method reports OK without
            // sending anything; otherwise the last response, which was OK, is mapped.
            return httpResponse == null ? new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null) : CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
        }

        /// <summary>
        /// Static, so the flag is shared by all Setting instances in the process, not by one object
        /// only.
        /// </summary>
        private static volatile bool syncDataInProgress = false;
        private static readonly object syncDataLock = new object();
        public CloudReturnResult SyncData(List<BaasAccount> baasAccounts, bool resyncAll)
        {
            // Marks whether this call set the flag. A rejected call leaves this false, so its
            // finally block does not clear the flag that a running sync still holds.
            bool ownsSync = false;
            try
            {
                // Checked and set under one lock, so two calls at once cannot both pass the check.
                lock (syncDataLock)
                {
                    if (syncDataInProgress)
                    {
                        logProvider.Info("SyncData is already in progress, rejecting request", nameof(SyncData));
                        // The second caller gets Conflict at once; nothing is computed or sent and
                        // no state changes.
                        return new CloudReturnResult(HttpStatusCode.Conflict, Outcome.Failed, null);
                    }

                    syncDataInProgress = true;
                    ownsSync = true;
                }
                logProvider.Info("SyncData started", "SyncData");
                // The current infrastructure is read before the mode is chosen, and the same
                // object is later saved on success, so the saved state matches what was sent.
                BaasInfrastructure baasInfrastructure = baasDeltaProvider.GetInfrastructure(baasAccounts);
                List<DatabaseInstructionCollection> deltaBatches = new List<DatabaseInstructionCollection>();
                CloudReturnResult processSyncDataRequestBatchesResult = new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
                if (resyncAll)
                {
                    // A resync sends the whole infrastructure rather than a difference, so it does
                    // not depend on the stored previous state.
                    deltaBatches = baasDeltaProvider.ComputeResyncDatabaseInstructionCollection(baasInfrastructure);
                    if (!deltaBatches.Any())
                    {
                        logProvider.Info("ResyncAll flag set, but batches are empty, exiting", "SyncData");
                        // An empty resync returns OK without calling SaveNewInfrastructure, so the
                        // stored state stays as it was.
                        return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
                    }
                    logProvider.Info($"ResyncAll flag set, sending entire infrastructure in {deltaBatches.Count} batches to CMC", "SyncData");
                    processSyncDataRequestBatchesResult = ProcessSyncDataRequestBatches(deltaBatches);
                    // Saving only after all batches return OK means a partly sent resync leaves
                    // the old stored state in place.
                    if (processSyncDataRequestBatchesResult.HttpStatusCode == HttpStatusCode.OK)
                    {
                        logProvider.Info("Saving new infrastructure", "SyncData");
                        baasDeltaProvider.SaveNewInfrastructure(baasInfrastructure);
                    }
                    logProvider.Info("SyncData finished", "SyncData");
                    return processSyncDataRequestBatchesResult;
                }

                logProvider.Info("Syncing data in delta mode, computing difference", "SyncData");
                // The out flag, not the number of batches, decides whether anything is sent.
                deltaBatches = baasDeltaProvider.ComputeDifference(baasInfrastructure, out bool deltaToProcess);
                if (!deltaToProcess)
                {
                    logProvider.Info("No changes detected", "SyncData");
                    logProvider.Info("SyncData finished", "SyncData");
                    // When nothing changed, no request is made and nothing is saved.
                    return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
                }

                logProvider.Info($"Changes detected, sending {deltaBatches.Count} batches to CMC", "SyncData");
                processSyncDataRequestBatchesResult = ProcessSyncDataRequestBatches(deltaBatches);
                // If any batch failed, the stored infrastructure is kept, so the next delta run
                // computes the difference against the old state again.
                if (processSyncDataRequestBatchesResult.HttpStatusCode == HttpStatusCode.OK)
                {
                    logProvider.Info("Saving new infrastructure", "SyncData");
                    baasDeltaProvider.SaveNewInfrastructure(baasInfrastructure);
                }
                logProvider.Info("SyncData finished", "SyncData");
                return processSyncDataRequestBatchesResult;
            }
            catch (Exception ex)
            {
                // Exceptions from the providers or the HTTP call are logged and returned as a
                // result rather than thrown; the finally block still runs and releases the flag.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
            finally
            {
                if (ownsSync)
                {
                    // Cleared only by the call that set it, on every exit path: early returns,
                    // success, failure and exceptions.
                    syncDataInProgress = false;
                }
            }
        }

        public Task<CloudReturnResult> SyncDataAsync(List<BaasAccount> baasAccounts, bool resyncAll)
        {
            // Queues the synchronous call as a new task. Because SyncData catches exceptions
            // inside its try block, failures there come back as a CloudReturnResult rather than as
            // a faulted task.
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return SyncData(baasAccounts, resyncAll);
            });
        }

        public CloudReturnResult UpdateOffsiteServerDetails(OffsiteServerDetails offsiteServerDetails)
        {
            try
            {
                string jsonWebToken = cacheProvider.GetJsonWebToken();
                string entityId = cacheProvider.GetEntityId();
                logProvider.Info("Processing UpdateOffsiteServerDetails request", "UpdateOffsiteServerDetails");
                // A single request with no local state to update; the result reflects only the
                // server's response.
                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, WelleRix.Contracts.Dto.Enums.Common.BaasApiCallIdentifier.UpdateOffsiteServerDetails, offsiteServerDetails, new Dictionary<string, string>() { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, entityId);
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        public Task<CloudReturnResult> UpdateOffsiteServerDetailsAsync(OffsiteServerDetails offsiteServerDetails)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return UpdateOffsiteServerDetails(offsiteServerDetails);
            });
        }

        public CloudReturnResult AddAccounts(List<BaasAccount> accountList)
        {
            try
            {
                string jsonWebToken = cacheProvider.GetJsonWebToken();
                string entityId = cacheProvider.GetEntityId();
                logProvider.Info("Processing AddAccounts request", "AddAccounts");
                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, WelleRix.Contracts.Dto.Enums.Common.BaasApiCallIdentifier.AddAccounts, accountList, new Dictionary<string, string>() { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, entityId);
                // The local delta store is updated only on OK, so an account the server rejected
                // is not recorded locally.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    baasDeltaProvider.AddBaasAccounts(accountList);
                }
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        /// Queues AddAccounts as a new task; any result or mapped error comes from AddAccounts
        /// itself.
        /// </summary>
        public Task<CloudReturnResult> AddAccountsAsync(List<BaasAccount> accountList)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return AddAccounts(accountList);
            });
        }
        
        public CloudReturnResult DeleteAccounts(List<string> accountIds)
        {
            try
            {
                string jsonWebToken = cacheProvider.GetJsonWebToken();
                string entityId = cacheProvider.GetEntityId();
                logProvider.Info("Processing DeleteAccounts request", "DeleteAccounts");
                // The account ids go straight into the request body without being checked here,
                // and they go to the local store only when the server accepts them.
                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, WelleRix.Contracts.Dto.Enums.Common.BaasApiCallIdentifier.DeleteAccounts, accountIds, new Dictionary<string, string>() { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, entityId);
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    // On any non-OK status the local copy still holds these accounts.
                    baasDeltaProvider.RemoveBaasAccounts(accountIds);
                }
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception ex)
            {
                // Unlike the methods above, the log label here is the method name alone, without
                // the type name.
                logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name);
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        /// Queues DeleteAccounts as a new task, returning its result unchanged.
        /// </summary>
        public Task<CloudReturnResult> DeleteAccountsAsync(List<string> accountIds)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return DeleteAccounts(accountIds);
            });
        }

        public CloudReturnResult UpdateAccounts(List<BaasAccount> accountList)
        {
            try
            {
                string jsonWebToken = cacheProvider.GetJsonWebToken();
                string entityId = cacheProvider.GetEntityId();
                logProvider.Info("Processing UpdateAccounts request", "UpdateAccounts");
                HttpResponse httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, WelleRix.Contracts.Dto.Enums.Common.BaasApiCallIdentifier.UpdateAccounts, accountList, new Dictionary<string, string>() { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, entityId);
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    // Local account data changes only after the server accepted the same list, so
                    // the local store never holds an update the server refused.
                    baasDeltaProvider.UpdateBaasAccounts(accountList);
                }
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, MethodBase.GetCurrentMethod().Name);
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        /// Queues UpdateAccounts as a new task; errors inside its try block come back as a result
        /// rather than a faulted task.
        /// </summary>
        public Task<CloudReturnResult> UpdateAccountsAsync(List<BaasAccount> accountList)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return UpdateAccounts(accountList);
            });
        }

        #endregion

    }
}
