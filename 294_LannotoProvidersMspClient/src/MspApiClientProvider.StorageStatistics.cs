/*
 * Queues monthly storage statistics for each location in memory and on disk, then sends them to
 * the portal API in batches with the agent's JWT, removing each batch from the queue once its call
 * succeeds. AddStorageStatistics and SendStorageStatistics share queuedStorageStatistics as both
 * their lock and their data, and both rewrite the same queue file after changing it. A 401 from
 * SendStorageStatistics or RefreshAccountsDetailsManagedByCmc sets the shared jwtExpired flag, and
 * both methods then skip their network calls while it stays set. Helpers log to the log provider,
 * and to the console in interactive runs, and decide whether a host is reportable against a fixed
 * cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.Logging;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Base.Utilities.ExtensionMethods;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HttpClient;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;

namespace Lannoto.Providers.MspClient
{
    public partial class MspApiClientProvider : IMspApiClientProvider
    {
        /// <summary>
        /// Cutoff for IsHostReportable: an Azure Stack HCI host counts only when
        /// lastSuccessfulSplaCall is later than this value.
        /// </summary>
        private static readonly DateTime hciOfferEnd = new DateTime(2021, 7, 1);

        /// <summary>
        /// Returns false without queuing anything when AgentAuthenticationDetails is null, or when
        /// any exception occurs, which is logged. A null list ends up here too. Returns true even
        /// when every incoming item was a duplicate.
        /// </summary>
        public bool AddStorageStatistics(List<StorageStatistic> storageStatistics)
        {
            try
            {
                // Locking the list keeps SendStorageStatistics from removing sent records while
                // new ones are checked and added.
                lock (queuedStorageStatistics)
                {
                    if (AgentAuthenticationDetails == null)
                    {
                        return false;
                    }

                    foreach (StorageStatistic usage in storageStatistics)
                    {
                        // The key is location, month and year, and the first record wins. If
                        // location A for month 5 is already queued, a new A/5 record with other
                        // values is dropped. A second A/5 record in the same incoming list is also
                        // dropped, because the first one is already in the queue.
                        if (queuedStorageStatistics.FirstOrDefault(f =>
                            f.LocationId.Equals(usage.LocationId) && f.Month.Equals(usage.Month) &&
                            f.Year.Equals(usage.Year)) == null)
                        {
                            queuedStorageStatistics.Add(usage);
                        }
                    }

                    // Rewrites the whole queue file so the copy on disk matches the list in memory
                    // after the additions.
                    jsonSerializer.SerializeToDisk(queuedStorageStatistics,
                        providerFactory.ProfileFolderProvider.MspStorageStatisticsQueuePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to add Storage Statistics", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the queue is empty or when every batch has been tried, even if some
        /// batches failed. Returns false when there is no authentication, the JWT is already marked
        /// expired, a 401 occurs, or a failure happens outside the batch loop.
        /// </summary>
        private bool SendStorageStatistics()
        {
            lock (queuedStorageStatistics)
            {
                try
                {
                    if (AgentAuthenticationDetails == null || jwtExpired)
                    {
                        return false;
                    }

                    // The token and entity id come from the protected token file, not from the
                    // AgentAuthenticationDetails property checked above.
                    if (queuedStorageStatistics.Any())
                    {
                        //re-use the token data to mean it has a more general use 
                        AgentAuthenticationDetails agentAuthenticationDetails =
                            protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(
                                providerFactory.ProfileFolderProvider.MspTokenPath);

                        //Split the objects to batches for easier transmission
                        List<List<StorageStatistic>>
                            sendBatches = queuedStorageStatistics.SplitInChunks(
                                (int) Settings.TransmissionSmallBatchSize);

                        var url = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.PortalApi, out _);

                        // The entity id is passed for both URL parameters.
                        var completeUrl = providerFactory.CmcRuleProvider.GetApiUrl(
                            ApiCallIdentifier.SubmitStorageStatistic,
                            url, agentAuthenticationDetails.EntityId, agentAuthenticationDetails.EntityId);

                        for (int i = 0; i < sendBatches.Count; i++)
                        {
                            // A failed batch is only logged and stays queued. A 401 is passed on
                            // to the Unauthorized handling below.
                            try
                            {
                                var headerValues = new Dictionary<string, string>()
                                {
                                    {"Authorization", $"bearer {agentAuthenticationDetails.JsonWebToken}"}
                                };

                                HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, completeUrl,
                                    ApiCallIdentifier.SubmitStorageStatistic, providerFactory.CmcRuleProvider,
                                    JsonConvert.SerializeObject(sendBatches[i]), headerValues);

                                // Records are removed only after the POST returns without
                                // throwing, so a failed batch stays queued for the next call.
                                foreach (var usageRecord in sendBatches[i])
                                {
                                    queuedStorageStatistics.Remove(usageRecord);
                                }

                                // Saving after each batch means a later failure or 401 cannot
                                // cause batches that were already sent to be sent again from the
                                // file.
                                jsonSerializer.SerializeToDisk(queuedStorageStatistics,
                                    providerFactory.ProfileFolderProvider.MspStorageStatisticsQueuePath);
                            }
                            catch (WebException wex) when (wex.Response is HttpWebResponse && ((HttpWebResponse) wex.Response).StatusCode == HttpStatusCode.Unauthorized)
                            {
                                // Rethrowing skips the remaining batches and lets the outer
                                // WebException handler mark the JWT as expired.
                                throw;
                            }
                            catch (Exception ex1)
                            {
                                // The batch number is the zero-based index into sendBatches.
                                Log(MethodBase.GetCurrentMethod().Name,
                                    $"Send Storage Statistics Batch No: {i} could not be sent", ex1);
                            }
                        }
                    }

                    return true;
                }
                    
                catch (WebException ex)
                {
                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name, $"Storage Statistics Web Exception: {ex.Status}", ex);
                        // Once jwtExpired is set, this method and
                        // RefreshAccountsDetailsManagedByCmc return early until something else
                        // clears it.
                        if (ex.Response is HttpWebResponse && ((HttpWebResponse) ex.Response).StatusCode ==
                            HttpStatusCode.Unauthorized)
                        {
                            Log(MethodBase.GetCurrentMethod().Name,
                                $"Storage Statistics call could not be authenticated using JWT", ex);
                            jwtExpired = true;
                        }

                        return false;
                    }
                    catch (Exception ex2)
                    {
                        // Reached only if reading the response or logging throws. The result is
                        // still false.
                        Log(MethodBase.GetCurrentMethod().Name,
                            "Storage Statistics failure in exception due to status code parsing. Log and ignore", ex2);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Storage Statistics could not be sent to Portal", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the deserialized list, or null when the JWT is marked expired, no authentication
        /// details exist, or any exception occurs, so callers must handle null. This method uses
        /// the token from the AgentAuthenticationDetails property, not the one in the token file.
        /// </summary>
        public List<RefreshOffsiteLocationDetails> RefreshAccountsDetailsManagedByCmc()
        {
            try
            {
                if (!jwtExpired && AgentAuthenticationDetails != null)
                {
                    string baseUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.PortalApi, out _);

                    string completeUrl = providerFactory.CmcRuleProvider.GetApiUrl(
                        ApiCallIdentifier.RefreshAccountsDetailsManagedByCmc, baseUrl,
                        AgentAuthenticationDetails.EntityId);

                    var headerValues = new Dictionary<string, string>()
                    {
                        {"Authorization", $"bearer {AgentAuthenticationDetails.JsonWebToken}"}
                    };

                    var content = HttpClientHelper.InvokeHttpCall(HttpMethodType.Get, completeUrl,
                        ApiCallIdentifier.RefreshAccountsDetailsManagedByCmc, providerFactory.CmcRuleProvider, null,
                        headerValues);

                    // A JSON body of null deserializes to a null list, which reaches callers the
                    // same way a failure does.
                    return JsonConvert.DeserializeObject<List<RefreshOffsiteLocationDetails>>(content.Data);
                }
            }
            catch (WebException ex)
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        $"RefreshAccountsDetailsManagedByCmc WebException: {ex.Status}", ex);
                    if (ex.Response is HttpWebResponse && ((HttpWebResponse) ex.Response).StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            $"RefreshAccountsDetailsManagedByCmc call could not be authenticated using JWT", ex);
                        // Shares the expired flag with SendStorageStatistics, so a 401 here also
                        // stops statistics uploads.
                        jwtExpired = true;
                    }
                }
                catch (Exception ex2)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "RefreshAccountsDetailsManagedByCmc failure in exception due to status code parsing. Log and ignore",
                        ex2);
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RefreshAccountsDetailsManagedByCmc Ex:", ex);
            }
            
            return null;
        }

        /// <summary>
        /// Does nothing when there is no log provider. The type argument carries the calling
        /// method's name and is combined with the runtime class name to form the log label.
        /// </summary>
        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text, ex);
            }

            //If application is run as console application, re-use Log information to show progress
            if (Environment.UserInteractive)
            {
                // Only the message text goes to the console. The exception details go only to the
                // log provider.
                Console.WriteLine(text);
            }
        }

        private bool IsHostReportable(HostBase host)
        {
            // A host with IsAzureStackHci null or false is always reportable. An HCI host is
            // reportable only if the last successful call came after the cutoff; a last call
            // exactly at the cutoff or before it makes the host unreportable.
            return !host.IsAzureStackHci.GetValueOrDefault() || lastSuccessfulSplaCall > hciOfferEnd;
        }

        private void TriggerConfigSync()
        {
            configSync.SyncConfiguration(false);
        }
    }
}
