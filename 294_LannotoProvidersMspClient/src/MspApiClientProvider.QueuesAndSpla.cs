/*
 * Sends four disk-backed queues (operation history, free-space alerts, sync errors, SPLA usage) to
 * the portal in batches as bearer-authenticated POSTs. It also reconciles host and virtual machine
 * licenses with the SPLA key the cloud reports, and a periodic timer drives both. Each send method
 * locks its queue and skips when no authentication details are loaded or the JWT is flagged
 * expired. It reads the token from the protected token file and rewrites the queue file after
 * every batch that succeeds, so only unsent items survive a restart. A 401 from any batch sets the
 * shared jwtExpired flag, which blocks all send methods until the timer handler re-authenticates.
 * HandleSplaLicense is throttled by the time since its last successful cloud query, and both SPLA
 * methods save their config edits before starting a background configuration sync.
 */
using Lannoto.Providers.MspClient.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.ExtensionMethods;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HttpClient;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.Alert;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using WelleRix.Contracts.Dto.AgentApi.OperationHistory;
using WelleRix.Contracts.Dto.AgentApi.SyncError;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using Newtonsoft.Json;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using SubscriptionStatus = WelleRix.Contracts.Dto.Enums.Common.SubscriptionStatus;

namespace Lannoto.Providers.MspClient
{
    public partial class MspApiClientProvider : IMspApiClientProvider
    {
        #region Offline Queue and Batch

        /// <summary>
        /// Returns the in-memory snapshot of the last infrastructure sent when one is held,
        /// otherwise falls back to the copy on disk; null means neither exists.
        /// </summary>
        private List<DatabaseData> GetPreviousInfrastructureData()
        {
            // A value read from disk here is returned but not stored in
            // previousInfrastructureData, so each call while the field is null reads and
            // deserializes the file again.
            if (this.previousInfrastructureData == null)
            {
                // The existence check keeps a missing file from reaching the deserializer; a first
                // run with no prior sync yields null rather than an empty list.
                return FileOp.Exists(this.providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath) 
                    ? this.jsonSerializer.DeserializeFromDisk<List<DatabaseData>>(this.providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath) 
                    : null;
            }
            return this.previousInfrastructureData;
        }


        /// <summary>
        /// Posts queued operation history entries in batches and removes each batch from the queue
        /// once its call returns. The return is false when sending is blocked or aborted by an
        /// exception that escapes the loop. It is true once the queue was processed, even if some
        /// batches failed and stay queued. The timer handler calls this each tick and ignores the
        /// result.
        /// </summary>
        private bool SendOperationHistory()
        {
            // The queue object itself is the lock, so this method is serialized with any other
            // code that locks the same list. The lock is held for the whole network round trip of
            // every batch.
            lock (queuedOperationHistories)
            {
                try
                {
                    // Without loaded authentication details there is no entity to post for, so
                    // nothing is attempted and the queue is left as is.
                    if (AgentAuthenticationDetails == null)
                        return false;

                    // Once a 401 has been seen, all calls are suppressed until TimerElapsedEvent
                    // re-authenticates, which avoids sending every batch with a rejected token.
                    if (jwtExpired)
                        return false;

                    // An empty queue skips reading the token file and returns true, which counts
                    // as success.
                    if (queuedOperationHistories.Any())
                    {
                        // The token and entity id come from the protected token file on disk, not
                        // from the AgentAuthenticationDetails property checked above, so the file
                        // must exist and be readable whenever that property is set.
                        AgentAuthenticationDetails agentAuthenticationDetails =
                            this.protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(this.providerFactory.ProfileFolderProvider.MspTokenPath);

                        // Batches are cut from the current queue before any sends. Removing sent
                        // items later in the loop does not change which items belong to which
                        // batch.
                        List<List<AgentOperationHistory>> batchOperation = queuedOperationHistories.SplitInChunks((int)Settings.TransmissionSmallBatchSize);
                        for (int i = 0; i < batchOperation.Count; i++)
                        {
                            // A failed batch is logged and skipped, so later batches still go out.
                            // Its items stay queued and persisted for the next tick. A batch that
                            // fails with 401 is passed on to the handler below instead.
                            try
                            {
                                ApiKeyPair operationApiKeyPair;
                                // The entity id is passed twice, which fills two placeholders of
                                // the AddAgentOperationHistory route. The other send methods build
                                // their URL from the Signaler base URL instead.
                                string operationUrl = this.providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.AddAgentOperationHistory, out operationApiKeyPair, agentAuthenticationDetails.EntityId, agentAuthenticationDetails.EntityId);

                                // The JWT read above is sent as a bearer token. A token that has
                                // lapsed on the server shows up as a 401 WebException from the
                                // call below.
                                Dictionary<string, string> headerDictionary = new Dictionary<string, string>
                                {
                                    {"Authorization", $"bearer {agentAuthenticationDetails.JsonWebToken}"}
                                };

                                // The batch is serialized to JSON as the request body. Items are
                                // removed from the queue only after this call returns without
                                // throwing, so a failed call leaves the whole batch queued.
                                HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, operationUrl, ApiCallIdentifier.AddAgentOperationHistory, this.providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(batchOperation[i]), headerDictionary);
                                // List.Remove drops the first equal element for each sent item,
                                // which shrinks the shared queue in place while later batches
                                // still hold their own item lists.
                                foreach (AgentOperationHistory agentOperationHistory in batchOperation[i])
                                {
                                    queuedOperationHistories.Remove(agentOperationHistory);
                                }
                                // The remaining queue is persisted after every successful batch,
                                // not once at the end. A crash partway through therefore re-sends
                                // at most the batch in flight.
                                this.jsonSerializer.SerializeToDisk(queuedOperationHistories, this.providerFactory.ProfileFolderProvider.MspOperationHistoryQueuePath);
                            }
                            catch (WebException wexp) when (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                            {
                                // Rethrowing lets the outer WebException handler set jwtExpired.
                                // This also stops the loop, so batches after a 401 are not tried
                                // with the same token.
                                throw;
                            }
                            catch (Exception exception)
                            {
                                this.Log(MethodBase.GetCurrentMethod().Name, $"Operation History Batch No: {i} could not be sent", exception);
                            }
                        }
                    }

                    // True is also returned when some batches failed with non-401 errors; those
                    // items stay in the queue and on disk for a later call.
                    return true;
                }
                catch (WebException wexp)
                {
                    // The inner try keeps an exception raised while logging or reading the
                    // response from escaping the lock and the caller; any such failure still
                    // returns false.
                    try
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, $"Operation History Web Exception: {wexp.Status}", wexp);
                        // Only an HTTP 401 marks the token as expired. Timeouts, DNS failures and
                        // other status codes are logged, and sending resumes on the next tick.
                        if (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, "Operation History call could not be authenticated using JWT", wexp);
                            // Setting the flag makes every send method return false at its guard,
                            // and it makes the timer handler run Authenticate on its next tick.
                            this.jwtExpired = true;
                        }
                        return false;
                    }
                    catch (Exception exception)
                    {
                        // Reached only when handling the original WebException throws. The queue
                        // is untouched, so nothing is lost.
                        this.Log(MethodBase.GetCurrentMethod().Name, "Operation History failure in exception due to status code parsing. Log and ignore", exception);
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Operation History could not be sent to Portal", exception);
                    return false;
                }
            }
        }

        /// <summary>
        /// Same flow as SendOperationHistory for free-space alerts: guards, token from the
        /// protected file, batched POSTs, removal of sent items and a rewrite of the alert queue
        /// file after each success.
        /// </summary>
        private bool SendFreeSpaceAlert()
        {
            lock (freeSpaceAlertsQueue)
            {
                try
                {

                    if (AgentAuthenticationDetails == null)
                        return false;

                    if (jwtExpired)
                        return false;

                    if (freeSpaceAlertsQueue.Any())
                    {
                        AgentAuthenticationDetails agentAuthenticationDetails =
                            this.protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(this.providerFactory.ProfileFolderProvider.MspTokenPath);

                        List<List<FreeSpaceAlertBrief>> batchOperation = freeSpaceAlertsQueue.SplitInChunks((int)Settings.TransmissionSmallBatchSize);

                        ApiKeyPair baseApiKeyPair;
                        // The Signaler base URL is resolved once before the loop and reused to
                        // build each batch URL. An exception here escapes to the outer handlers
                        // and returns false without sending anything.
                        string baseUrl = this.providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.Signaler, out baseApiKeyPair);

                        for (int i = 0; i < batchOperation.Count; i++)
                        {
                            try
                            {
                                // The URL is rebuilt per batch from the same base and entity id,
                                // so every batch goes to the same AddFreeSpaceAlert endpoint.
                                string alertUrl = this.providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AddFreeSpaceAlert, baseUrl, agentAuthenticationDetails.EntityId);

                                Dictionary<string, string> headerDictionary = new Dictionary<string, string>
                                {
                                    {"Authorization", $"bearer {agentAuthenticationDetails.JsonWebToken}"}
                                };

                                HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, alertUrl, ApiCallIdentifier.AddFreeSpaceAlert, this.providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(batchOperation[i]), headerDictionary);
                                foreach (FreeSpaceAlertBrief freeSpaceAlertBrief in batchOperation[i])
                                {
                                    freeSpaceAlertsQueue.Remove(freeSpaceAlertBrief);
                                }
                                // Persisting after each batch keeps the alert file in step with
                                // what the portal has already accepted.
                                this.jsonSerializer.SerializeToDisk(freeSpaceAlertsQueue, this.providerFactory.ProfileFolderProvider.MspFreeSpaceAlertQueuePath);
                            }
                            catch (WebException wexp) when (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw;
                            }
                            catch (Exception exception)
                            {
                                this.Log(MethodBase.GetCurrentMethod().Name, $"Free Space Batch No: {i} could not be sent", exception);
                            }
                        }
                    }

                    // As in the other send methods, true only means the queue was processed;
                    // batches that failed and were logged remain queued.
                    return true;
                }
                catch (WebException wexp)
                {
                    try
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, $"Add Free Space Alert Web Exception: {wexp.Status}", wexp);
                        if (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, "Add Free Space Alert call could not be authenticated using JWT", wexp);
                            this.jwtExpired = true;
                        }
                        return false;
                    }
                    catch (Exception exception)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "Add Free Space Alert failure in exception due to status code parsing. Log and ignore", exception);
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Add Free Space Alert could not be sent to Portal", exception);
                    return false;
                }
            }
        }

        /// <summary>
        /// Same batching and retry flow for agent sync errors. Sent items leave the queue, failed
        /// batches stay, and a 401 flags the JWT as expired.
        /// </summary>
        private bool SendSyncErrors()
        {
            lock (queuedAgentSyncErrors)
            {
                try
                {

                    if (AgentAuthenticationDetails == null)
                        return false;

                    if (jwtExpired)
                        return false;

                    if (queuedAgentSyncErrors.Any())
                    {
                        AgentAuthenticationDetails agentAuthenticationDetails =
                            this.protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(this.providerFactory.ProfileFolderProvider.MspTokenPath);

                        List<List<AgentSyncErrorInformation>> batchOperation = queuedAgentSyncErrors.SplitInChunks((int)Settings.TransmissionSmallBatchSize);

                        ApiKeyPair baseApiKeyPair;
                        // The base URL is resolved once outside the loop; an exception here
                        // escapes to the outer handlers and returns false with the queue
                        // unchanged.
                        string baseUrl = this.providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.Signaler, out baseApiKeyPair);

                        for (int i = 0; i < batchOperation.Count; i++)
                        {
                            try
                            {
                                // Like the operation history route, the sync error route is filled
                                // with the entity id in two places.
                                string syncErrorUrl = this.providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AddAgentSyncErrors, baseUrl,
                                    agentAuthenticationDetails.EntityId, agentAuthenticationDetails.EntityId);

                                Dictionary<string, string> headerDictionary = new Dictionary<string, string>
                                {
                                    {"Authorization", $"bearer {agentAuthenticationDetails.JsonWebToken}"}
                                };

                                HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, syncErrorUrl, ApiCallIdentifier.AddAgentSyncErrors, this.providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(batchOperation[i]), headerDictionary);
                                foreach (AgentSyncErrorInformation agentSyncErrorInformation in batchOperation[i])
                                {
                                    queuedAgentSyncErrors.Remove(agentSyncErrorInformation);
                                }
                                this.jsonSerializer.SerializeToDisk(queuedAgentSyncErrors, this.providerFactory.ProfileFolderProvider.MspSyncErrorsQueuePath);
                            }
                            catch (WebException wexp) when (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw;
                            }
                            catch (Exception exception)
                            {
                                this.Log(MethodBase.GetCurrentMethod().Name, $"Error Sync Batch No: {i} could not be sent", exception);
                            }
                        }
                    }

                    // Reached even when individual batches failed; their items are retried on a
                    // later tick because they were never removed.
                    return true;
                }
                catch (WebException wexp)
                {
                    try
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, $"Sync Errors Web Exception: {wexp.Status}", wexp);
                        if (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, "Sync Errors call could not be authenticated using JWT", wexp);
                            this.jwtExpired = true;
                        }
                        return false;
                    }
                    catch (Exception exception)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "Sync Errors failure in exception due to status code parsing. Log and ignore", exception);
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Sync Errors could not be sent to Portal", exception);
                    return false;
                }
            }
        }

        /// <summary>
        /// Same batching and retry flow for SPLA usage statistics. The queue is persisted to
        /// MspSplaUsagePath after each batch is accepted.
        /// </summary>
        private bool SendSplaUsageStatistic()
        {
            lock (queuedSplaUsages)
            {
                try
                {
                    if (AgentAuthenticationDetails == null)
                        return false;

                    if (jwtExpired)
                        return false;

                    if (queuedSplaUsages.Any())
                    {
                        AgentAuthenticationDetails agentAuthenticationDetails =
                            this.protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(this.providerFactory.ProfileFolderProvider.MspTokenPath);

                        List<List<AgentSplaUsageStatistic>> batchOperation = queuedSplaUsages.SplitInChunks((int)Settings.TransmissionSmallBatchSize);

                        ApiKeyPair baseApiKeyPair;
                        string baseUrl = this.providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.Signaler, out baseApiKeyPair);

                        for (int i = 0; i < batchOperation.Count; i++)
                        {
                            try
                            {
                                // The SPLA usage route takes the entity id once, appended to the
                                // Signaler base URL resolved before the loop.
                                string splaUsageUrl = this.providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AddAgentSplaUsageStatistics, baseUrl, agentAuthenticationDetails.EntityId);

                                Dictionary<string, string> headerDictionary = new Dictionary<string, string>
                                {
                                    {"Authorization", $"bearer {agentAuthenticationDetails.JsonWebToken}"}
                                };

                                HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, splaUsageUrl, ApiCallIdentifier.AddAgentSplaUsageStatistics, this.providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(batchOperation[i]), headerDictionary);
                                foreach (AgentSplaUsageStatistic client in batchOperation[i])
                                {
                                    queuedSplaUsages.Remove(client);
                                }
                                // Only the unsent statistics are written back, so a restart
                                // reloads exactly what still has to go out.
                                this.jsonSerializer.SerializeToDisk(queuedSplaUsages, this.providerFactory.ProfileFolderProvider.MspSplaUsagePath);
                            }
                            catch (WebException wexp) when (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw;
                            }
                            catch (Exception exception)
                            {
                                this.Log(MethodBase.GetCurrentMethod().Name, $"SPLA Usage Batch No: {i} could not be sent", exception);
                            }
                        }
                    }

                    // True means the queue was processed, not that every batch was delivered.
                    return true;
                }
                catch (WebException wexp)
                {
                    try
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, $"Operation History Web Exception: {wexp.Status}", wexp);
                        if (wexp.Response is HttpWebResponse && ((HttpWebResponse)wexp.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, "Operation History call could not be authenticated using JWT", wexp);
                            this.jwtExpired = true;
                        }
                        return false;
                    }
                    catch (Exception exception)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "Operation History failure in exception due to status code parsing. Log and ignore", exception);
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Operation History could not be sent to Portal", exception);
                    return false;
                }
            }
        }
        #endregion

        #region Agent SPLA

        /// <summary>
        /// Fetches the latest SPLA key from the cloud and adjusts licenses to match. When the key
        /// is Active and verifies, it stores the key and assigns it to hosts needing a license.
        /// When the key is Disabled, it strips SPLA licenses from hosts. It then saves the config,
        /// starts a background config sync and pushes infrastructure. Without force, the cloud is
        /// queried only after enough hours have passed since the last successful query.
        /// </summary>
        public void HandleSplaLicense(bool force = false)
        {
            // Re-entry guard: a call made while another is still running returns at once. This
            // check happens before the try, so the finally below does not clear the flag for this
            // early return.
            if (handlingSpla)
            {
                return;
            }

            try
            {
                // Set inside the try so the finally resets it on every exit path, including the
                // early returns below and any exception.
                handlingSpla = true;

                // Without authentication details the cloud cannot be asked for a key, so the
                // method returns and the finally clears handlingSpla.
                if (AgentAuthenticationDetails == null)
                    return;

                bool performCall = false;
                // The wait depends on whether splaCallFailure is set. Example: with a success wait
                // of 24 hours and a last successful query 10 hours ago, performCall stays false
                // and nothing happens this tick.
                if (!force)
                {
                    // After a failure the failure wait applies instead, measured from the same
                    // lastSuccessfulSplaCall timestamp.
                    if (splaCallFailure)
                    {
                        performCall = ((DateTime.UtcNow.Subtract(lastSuccessfulSplaCall).TotalHours >=
                                        Settings.MspSplaProviderRefreshFailureAfterHours));
                    }
                    else
                    {
                        performCall = ((DateTime.UtcNow.Subtract(lastSuccessfulSplaCall).TotalHours >=
                                        Settings.MspSplaProviderRefreshSuccessAfterHours));
                    }
                }
                else
                {
                    performCall = true;
                }

                // Skipping here leaves lastSuccessfulSplaCall unchanged, so the hours-based check
                // is simply evaluated again on the next timer tick.
                if (performCall == false)
                {
                    return;
                }

                // Get from cloud
                WelleRix.Contracts.Dto.AgentApi.Billing.SplaKeyResponse splaKeyFromCloud = this.GetLatestSplaKey();

                // A missing key or status None stops here without updating lastSuccessfulSplaCall.
                // Since the elapsed time only grows, the next tick queries the cloud again.
                if (splaKeyFromCloud == null || splaKeyFromCloud.SplaStatus == SplaStatus.None)
                {
                    return;
                }

                // The timestamp is set before any database work. A failure further down still
                // counts as a successful query for throttling, and the HCI check below compares
                // against this new value.
                lastSuccessfulSplaCall = DateTime.UtcNow;

                using (var configUow = this.providerFactory.Config.GetConfigUow())
                {
                    // Both SPLA licenses and Free edition licenses are candidates. Hosts holding
                    // either kind may be moved onto the SPLA key.
                    var licenses = configUow.Licenses.Get(false).Where(license => license.Spla2 || license.Edition == LicenseKeyEdition.Free).ToList();
                    var hosts = configUow.Hosts.GetHostDetailsOnly().ToList();
                    // Only SPLA licenses are candidates for removal; Free edition hosts are never
                    // stripped by the Disabled branch.
                    var removedLicenses = licenses.Where(license => license.Spla2).ToList();
                    var hostsRequireNewLicenses = new List<HostBase>();
                    var hostLicensesToRemove = new List<HostBase>();

                    foreach (LicenseDetails license in licenses)
                    {
                        // Hosts match on LicenseKeyId equal to the license key. Azure Stack HCI
                        // hosts are included only while the current time, held in
                        // lastSuccessfulSplaCall, is on or before hciOfferEnd.
                        hostsRequireNewLicenses.AddRange(hosts
                            .Where(w => string.Equals(w.LicenseKeyId, license.LicenseKey))
                            .Where(x => !x.IsAzureStackHci.GetValueOrDefault() || (lastSuccessfulSplaCall <= hciOfferEnd)));
                    }

                    foreach (LicenseDetails license in removedLicenses)
                    {
                        // Removal matches a host's LicenseKeyId against the license's LicenseId,
                        // not its LicenseKey as the loop above does.
                        hostLicensesToRemove.AddRange(hosts.Where(w => string.Equals(w.LicenseKeyId, license.LicenseId)));
                    }

                    // If host has no license, update the license to spla (mostly happens for hosts that haven't had discovery or deployment event) 
                    foreach (var host in hosts.Where(x => string.IsNullOrEmpty(x.LicenseKeyId)))
                    {
                        // A host with no license of its own still counts as licensed if any of its
                        // virtual machines carries a license id. Only hosts where none do are
                        // queued for the SPLA key.
                        bool hostHasLicense = configUow.VirtualMachines.GetBaseByHostId(host.ID).Any(x => !string.IsNullOrEmpty(x.LicenseId));
                        if (!hostHasLicense)
                        {
                            hostsRequireNewLicenses.Add(host);
                        }
                    }

                    // If we need a license for Spla2
                    bool splaVerified = false;
                    LicenseDetails splaLicenseFromCloudApi = null;
                    CannotUseLicenseKeyReason reason;
                    // Statuses other than Active and Disabled reach neither branch, but the
                    // cleanup, save and sync steps below still run.
                    if (splaKeyFromCloud.SplaStatus == SplaStatus.Active)
                    {
                        try
                        {
                            // A subscription status of TrialExpired is passed to verification as a
                            // flag. If verification throws, the error is logged and splaVerified
                            // stays false, so no license is stored and no host is changed.
                            this.providerFactory.LicensingProvider.VerifyLicenseKey(splaKeyFromCloud.Key, splaKeyFromCloud.SubscriptionStatus == SubscriptionStatus.TrialExpired, null, out splaLicenseFromCloudApi, out reason);
                            splaVerified = true;
                        }
                        catch (Exception exception)
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, $"Could not verify SPLA key: {splaKeyFromCloud.Key}", exception);
                        }

                        // Both conditions are needed: verification may complete without throwing
                        // yet leave the out license null.
                        if (splaVerified && splaLicenseFromCloudApi != null)
                        {
                            LicenseDetails splaLicenseAlreadyInDb = configUow.Licenses.Get(splaLicenseFromCloudApi.LicenseKey, false);

                            // A key already in the database is not upserted again, and its stored
                            // flags and expiry date are left as they are.
                            if (splaLicenseAlreadyInDb == null)
                            {
                                // A newly stored key is marked as the second SPLA kind rather than
                                // the first, and it takes the expiry date reported by the cloud.
                                splaLicenseFromCloudApi.Spla = false;
                                splaLicenseFromCloudApi.Spla2 = true;
                                splaLicenseFromCloudApi.ExpiryDate = splaKeyFromCloud.ExpiryDate;
                                configUow.Licenses.Upsert(splaLicenseFromCloudApi, false, false, false, false); // do not skip activation in this case since it is the spla license on boot
                                this.Log(MethodBase.GetCurrentMethod().Name, $"Upserted License ID {splaLicenseFromCloudApi.LicenseKey}");
                            }

                            foreach (var host in hostsRequireNewLicenses)
                            {
                                // When the key was already in the database, its Spla2 flag is
                                // whatever verification returned, since the assignments above were
                                // skipped. Hosts are only reassigned if that flag is true.
                                if (splaLicenseFromCloudApi.Spla2)
                                {
                                    configUow.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, splaLicenseFromCloudApi.LicenseKey);
                                    configUow.Hosts.SetLicense(host.ID, splaLicenseFromCloudApi.LicenseKey);
                                    this.Log(MethodBase.GetCurrentMethod().Name, $"Set License for Host ID {host.ID} to {splaLicenseFromCloudApi.LicenseKey}");
                                }
                            }
                        }
                    }
                    else if (splaKeyFromCloud.SplaStatus == SplaStatus.Disabled) // If SPLA isn't active, cleanup any remaining SPLA hosts
                    {
                        // Virtual machines are cleared before the host's license is deleted, so
                        // both are left without the SPLA key.
                        foreach (var host in hostLicensesToRemove)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, $"Setting Host ID {host.ID} License to null");
                            configUow.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, null);
                            configUow.Hosts.DeleteLicense(host.ID);
                            this.Log(MethodBase.GetCurrentMethod().Name, $"Deleted License for Host ID {host.ID}");
                        }
                    }

                    Tracer.Info("Cleaning Up Unused license", this, nameof(HandleSplaLicense));

                    // Runs after every reassignment so that licenses no longer referenced by hosts
                    // can be cleaned up in the same unit of work.
                    configUow.Licenses.CleanUpLicense();

                    // All the license, host and virtual machine edits above go through this one
                    // configUow and are saved here, before the background sync below starts.
                    configUow.SaveChanges();
                    Log(nameof(HandleSplaLicense), "Saved changes to config");
                }

                // The configuration sync runs on a separate task and is not waited on.
                // HandleSplaLicense returns without knowing whether the sync succeeded, and any
                // exception stays inside that task.
                Task.Factory.StartNew(() =>
                {
                    this.configSync.SyncConfiguration();
                });

                // Pushes infrastructure to the portal after the license changes, so the portal can
                // see the new host assignments.
                this.providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
            }
            catch (Exception exception)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Could not handle SPLA License", exception);
            }
            finally
            {
                // Clearing the flag here lets the next timer tick or a forced call run again, even
                // after an exception.
                handlingSpla = false;
            }
        }

        /// <summary>
        /// Removes every SPLA license: hosts and their virtual machines lose the key first, then
        /// the license row is deleted. The edits are saved together, followed by a background
        /// configuration sync. Exceptions are logged and not rethrown.
        /// </summary>
        public void ResetSplaLicense()
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Resetting SPLA");

                // Currently just handle removing all SPLA licenses
                using (var configUow = this.providerFactory.Config.GetConfigUow())
                {
                    // Only Spla2 licenses are reset; Free edition and other licenses are left
                    // alone.
                    var licenses = configUow.Licenses.Get(false).Where(x => x.Spla2).ToList();
                    foreach (var license in licenses)
                    {
                        // Hosts are looked up by the license key. Their virtual machines are
                        // cleared before the host's own license is deleted, the same order as the
                        // Disabled branch of HandleSplaLicense.
                        foreach (var host in configUow.Hosts.GetByLicenseKey(license.LicenseKey))
                        {
                            configUow.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, null);
                            configUow.Hosts.DeleteLicense(host.ID);
                            Log(MethodBase.GetCurrentMethod().Name, $"Deleted SPLA License for Host ID: {host.ID}");
                        }

                        // The license itself is deleted only after all hosts holding it have been
                        // released.
                        configUow.Licenses.Delete(license.LicenseKey);
                        Log(MethodBase.GetCurrentMethod().Name, $"Deleted SPLA License: {license.LicenseKey}");
                    }

                    // One save covers all deletions made in the loop.
                    configUow.SaveChanges();
                }

                // As in HandleSplaLicense, the sync is started and not awaited, so "SPLA Reset
                // Successful" is logged before it finishes.
                Task.Factory.StartNew(() =>
                {
                    this.configSync.SyncConfiguration();
                });

                Log(MethodBase.GetCurrentMethod().Name, "SPLA Reset Successful");
            }
            catch (Exception exception)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Reset Spla Exception", exception);
            }
        }

        #endregion

        #region Timer

        /// <summary>
        /// Runs on each tick of the main timer. It first re-authenticates when the JWT is flagged
        /// as expired. When the flag is clear, it retries pending infrastructure, sends operation
        /// history, sync errors, SPLA usage and storage statistics, and runs the throttled SPLA
        /// check.
        /// </summary>
        private void TimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Handle Expired JWT token
            if (jwtExpired && (AgentAuthenticationDetails != null) && !string.IsNullOrEmpty(AgentAuthenticationDetails.EntityId))
            {
                try
                {
                    // After a new token is obtained, the Signaler connection is re-established so
                    // it uses the new credentials.
                    this.Authenticate(this.AgentAuthenticationDetails.EntityId);
                    providerFactory.MspProvider.EstablishSignalerConnection();
                }
                catch (Exception exception)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "An exception occured during re-authentication due to JWT expiry", exception);
                }
                finally
                {
                    // The interval is set whether or not re-authentication threw. A failed
                    // authentication call switches to the long interval to slow retries, and
                    // success restores the normal one.
                    this.timer.Interval = this.jwtAuthenticationCallFailed ? Settings.ApiClientProviderMainTimerLong : Settings.ApiClientProviderMainTimer;
                }
            }

            // Checked again after the re-authentication block, so if that block cleared the flag,
            // the same tick goes on to send data.
            if (!jwtExpired)
            {
                // dataSendingInProgress keeps a retry from starting while another infrastructure
                // send is still running, and the finally clears it even when the send throws.
                if (dataPending && (!dataSendingInProgress))
                {
                    try
                    {
                        // The flag is set before the call and reset in the finally, so a failed
                        // retry does not block later ticks.
                        dataSendingInProgress = true;
                        this.HandleSendInfrastructure(false);
                    }
                    catch (Exception exception)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "An exception occured during infrastructure retry", exception);
                    }
                    finally
                    {
                        dataSendingInProgress = false;
                    }
                }

                // The results are ignored. If one call gets a 401 it sets jwtExpired, and each
                // later send method returns false at its own guard during this tick.
                SendOperationHistory();
                SendSyncErrors();
                SendSplaUsageStatistic();
                this.SendStorageStatistics();

                // Not forced, so the hours-based throttle in HandleSplaLicense decides whether the
                // cloud is actually queried on this tick.
                HandleSplaLicense(force: false);

            }
        }

        #endregion
    }
}
