/*
 * Reports agent state to the portal's agent API and queues disk-space alerts and SPLA usage for
 * delivery. Free-space alerts and SPLA usage are added to in-memory collections under a lock,
 * written to JSON files in the profile folder, and then passed to a send routine. Infrastructure
 * sync builds the current snapshot and diffs it against the previous one. It posts the differences
 * in batches, and on success keeps the new snapshot as the baseline and sends a heartbeat. Before
 * calling the portal, the methods read the bearer token from the protected token file or are given
 * it, and most of them set the shared jwtExpired flag on a 401. Once that flag is set, they skip
 * their requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.ExtensionMethods;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HttpClient;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.SPLA2;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.Alert;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.AgentApi.SyncError;
using WelleRix.Contracts.Dto.Constants;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using Newtonsoft.Json;

using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Providers.MspClient.Mappers;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.MspClient
{
    using Constants = WelleRix.Contracts.Dto.Constants.Constants;

    public partial class MspApiClientProvider : IMspApiClientProvider
    {
        #region Public Methods

        /// <summary>
        /// Compares the job's free-space level with the level last recorded for the same backup
        /// location, and queues an alert only when a threshold is crossed. Only BackupToDisk jobs
        /// and non-cloud OptimizeOffsite jobs that ended in Success or Fail are measured; every
        /// other job returns true without touching state. Returns false when an exception occurs or
        /// a successful measured job has no location ID; otherwise returns the result of
        /// SendFreeSpaceAlert.
        /// </summary>
        public bool AddFreeSpaceAlert(ArchivedJob archivedJob)
        {
            try
            {
                // The lock guards both the alert queue and freeSpaceAlertsDelta, which are read,
                // changed and written to disk together. SendFreeSpaceAlert runs only after the
                // lock is released.
                lock (freeSpaceAlertsQueue)
                {
                    if (archivedJob.JobType.OperationType != Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupToDisk
                        && archivedJob.JobType.OperationType != Vmb.SharedContracts.Data.Jobs.JobOperationType.OptimizeOffsite)
                    {
                        return true;
                    }

                    // Offsite jobs whose destination is a cloud location are accepted without
                    // being measured.
                    if (archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.OptimizeOffsite
                        && archivedJob.DestinationBackupLocationType == Vmb.SharedContracts.Data.Config.LocationType.Cloud)
                    {
                        return true;
                    }

                    if (archivedJob.OperationResult.JobResult != Vmb.SharedContracts.Data.Controllers.BaseResult.Success
                        && archivedJob.OperationResult.JobResult != Vmb.SharedContracts.Data.Controllers.BaseResult.Fail)
                    {
                        return true;
                    }

                    // Disk backups are measured on their source location, and offsite copies on
                    // their destination.
                    string locationId = archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupToDisk
                        ? archivedJob.SourceBackupLocationId
                        : archivedJob.DestinationBackupLocationId;

                    // A failed job with no location ID is accepted silently. A successful one
                    // without an ID is logged, together with the serialized job, and reported as
                    // false below.
                    if (string.IsNullOrEmpty(locationId) && archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Fail)
                    {
                        return true;
                    }

                    if (string.IsNullOrEmpty(locationId))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, 
                            $"Location ID is null skipping. {(archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupToDisk ? "Backup: " : "Offsite: ")}{JsonConvert.SerializeObject(archivedJob)}", null);
                        return false;
                    }

                    // Queries the chart for that single location and takes the first entry. An
                    // empty result makes First throw, and the outer catch turns that into a false
                    // return.
                    BackupSizePieChart backupSizePieChart = providerFactory.ChartsProvider.QueryBackupSizePieChart(new ChartQuery()
                    {
                        BackupLocationIds = new List<string>() { locationId }
                    }).First();

                    // With no free-space value or a zero total backup size there is nothing to
                    // compare, and the division below would divide by zero, so the job is accepted
                    // without an alert.
                    if (backupSizePieChart?.FreeDriveSpace == null || backupSizePieChart.TotalBackupSize == 0)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Free Disk Space is either null or have 0 as total backup size ", null);
                        return true;
                    }
                        
                    // An integer percentage of free drive space relative to total backup size, not
                    // to drive size. It is rounded down and can exceed 100. Example: 40 free over
                    // 500 total gives 4000 / 500 = 8.
                    long percentage = backupSizePieChart.FreeDriveSpace.Value * 100 / backupSizePieChart.TotalBackupSize;
                    FreeSpaceDelta delta = null;

                    // delta holds the percentage and free space recorded the last time this
                    // location was measured. It stays null on a location's first measurement.
                    if (freeSpaceAlertsDelta.ContainsKey(locationId))
                        delta = freeSpaceAlertsDelta[locationId];

                    // A first measurement stores a new entry with the current values. Because
                    // delta itself stays null, the checks below treat it as a fresh crossing, and
                    // the Ok branch cannot fire.
                    if (delta == null)
                    {
                        freeSpaceAlertsDelta.Add(locationId, new FreeSpaceDelta() { Percentage = percentage, FreeDriveSpace = backupSizePieChart.FreeDriveSpace.Value });
                    }

                    FreeSpaceAlertBrief freeSpaceAlert;

                    // The two alert shapes differ only in which location details they show and in
                    // IsPrimary, which is true for disk backups and false for offsite copies.
                    if (archivedJob.JobType.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupToDisk)
                    {
                        freeSpaceAlert = new FreeSpaceAlertBrief()
                        {
                            HostName = archivedJob.SourceHostLabel,
                            FreeDriveSpace = backupSizePieChart.FreeDriveSpace,
                            TotalBackupSize = backupSizePieChart.TotalBackupSize,
                            Percentage = percentage,
                            TotalDriveSpace = backupSizePieChart.TotalDriveSpace,
                            LocationName = archivedJob.SourceBackupLocationDetails,
                            IsPrimary = true
                        };
                    }
                    else
                    {
                        freeSpaceAlert = new FreeSpaceAlertBrief()
                        {
                            HostName = archivedJob.SourceHostLabel,
                            FreeDriveSpace = backupSizePieChart.FreeDriveSpace,
                            TotalBackupSize = backupSizePieChart.TotalBackupSize,
                            Percentage = percentage,
                            TotalDriveSpace = backupSizePieChart.TotalDriveSpace,
                            LocationName = archivedJob.DestinationBackupLocationDetails,
                            IsPrimary = false
                        };
                    }
                    
                    //Check Critical Hit and fill queue
                    if (percentage <= 5 && (delta == null || delta.Percentage > 5))
                    {
                        // Critical fires only when the level moves into 5 percent or less, either
                        // from above 5 or with no history. A drop from 8 to 3 fires; a drop from 4
                        // to 3 does not.
                        freeSpaceAlert.AlertState = AlertState.Critical;
                        freeSpaceAlertsQueue.Add(freeSpaceAlert);
                    }
                    else if (((percentage <= 10 && (delta == null || delta.Percentage > 10)) || (backupSizePieChart.FreeDriveSpace.Value < 5 * 1024L * 1024L * 1024L && (delta == null || delta.FreeDriveSpace > 5 * 1024L * 1024L * 1024L))))
                    {
                        // Warning fires when the level enters 10 percent or less from above 10, or
                        // when free space falls below 5 * 1024^3 from above it. A drop straight
                        // from 12 to 3 percent is caught by the critical branch first, so at most
                        // one alert is queued per job.
                        freeSpaceAlert.AlertState = AlertState.Warning;
                        freeSpaceAlertsQueue.Add(freeSpaceAlert);
                    }
                    else if (delta != null && ((percentage > 10 && delta.Percentage <= 10) || (delta.FreeDriveSpace < (5 * 1024L * 1024L * 1024L) && backupSizePieChart.FreeDriveSpace.Value > (5 * 1024L * 1024L * 1024L))))
                    {
                        // Ok fires only when there is history: the percentage rises above 10 from
                        // 10 or less, or free space rises above 5 * 1024^3 from below it. Rising
                        // from 3 to 8 percent queues nothing. Free space exactly equal to 5 *
                        // 1024^3 counts as neither below nor above.
                        freeSpaceAlert.AlertState = AlertState.Ok;
                        freeSpaceAlertsQueue.Add(freeSpaceAlert);
                    }
                    
                    //Update delta and save to continuity files
                    if (delta != null)
                    {
                        // The stored level is overwritten whether or not an alert was queued, so
                        // each job compares against the immediately previous measurement, not the
                        // one that last raised an alert. An entry added above already holds the
                        // current values.
                        delta.Percentage = percentage;
                        delta.FreeDriveSpace = backupSizePieChart.FreeDriveSpace.Value;
                    }

                    // Both collections are written while still under the lock, so the files match
                    // memory before the send step runs.
                    jsonSerializer.SerializeToDisk(freeSpaceAlertsDelta, providerFactory.ProfileFolderProvider.MspFreeSpaceAlertDeltaPath);
                    jsonSerializer.SerializeToDisk(freeSpaceAlertsQueue, providerFactory.ProfileFolderProvider.MspFreeSpaceAlertQueuePath);
                }

                // Sending happens outside the lock. Its result becomes this method's result even
                // though the alert was already stored and persisted.
                return SendFreeSpaceAlert();
            }
            catch (Exception exception)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to add Free Space Alert", exception);
                return false;
            }
        }

        /// <summary>
        /// Maps the usage to a statistic, appends it to the queued list and saves the list to disk
        /// under the list's lock, then tries to send the queue. Returns the send result, or false
        /// if mapping, saving or sending throws.
        /// </summary>
        public bool AddSplaUsage(SplaUsage splaUsage)
        {
            bool response;
            try
            {
                lock (queuedSplaUsages)
                {
                    queuedSplaUsages.Add(SplaMapper.MapSplaUsageStatistic(splaUsage));
                    jsonSerializer.SerializeToDisk(queuedSplaUsages, providerFactory.ProfileFolderProvider.MspSplaUsagePath);
                }
                response = SendSplaUsageStatistic();
            }
            catch (Exception exception)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to add SPLA usage", exception);
                response = false;
            }
            return response;
        }

        /// <summary>
        /// Posts an instruction result to the portal and returns true only for a 200 OK. An expired
        /// token returns false without a request. Any exception, including a failed token read, is
        /// logged and returns false.
        /// </summary>
        public bool SendInstructionResponse(InstructionResponse instructionResponse)
        {
            try
            {
                if (jwtExpired)
                {
                    return false;
                }

                // The token and entity ID are read from the protected token file on every call.
                AgentAuthenticationDetails agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);
                ApiKeyPair apiKeyPair;

                // apiKeyPair is only an out argument here and is not used afterwards. The entity
                // ID is passed to the rule provider, which builds the URL.
                string baseUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.CmcAgent, out apiKeyPair);
                string url = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.UpdateInstructionResult, baseUrl, agentAuthenticationDetails.EntityId);

                Dictionary<string, string> otherRequestHeaders = new Dictionary<string, string>()
                {
                    {
                        "Authorization",
                        $"bearer {agentAuthenticationDetails.JsonWebToken}"
                    }
                };

                var content = JsonConvert.SerializeObject(instructionResponse);

                // A non-OK status that does not throw is logged with its code below and reported
                // as false.
                var httpResponse = HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, url, ApiCallIdentifier.UpdateInstructionResult, providerFactory.CmcRuleProvider, content, headers: otherRequestHeaders);

                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                
                Log(MethodBase.GetCurrentMethod().Name, $"Could not SendInstructionAcknowledgement. httpResponse.StatusCode: {httpResponse.StatusCode.ToString()}", null);

                return false;
            }
            catch (Exception exception)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not SendInstructionAcknowledgement to Portal", exception);
                return false;
            }
        }

        /// <summary>
        /// Merges overlapping requests. Each call raises newDataRequestPending; if a send loop is
        /// already running, the call returns true at once and leaves the request to that loop.
        /// Otherwise this caller runs passes until one fails or no new request arrived during the
        /// last pass. Example: A starts pass 1, B calls during it and returns true, and A then runs
        /// pass 2. A's forceSend value is used for every pass.
        /// </summary>
        public bool SendInfrastructure(bool forceSend)
        {
            newDataRequestPending = true;
            if (dataSendingInProgress)
            {
                return true;
            }
            dataSendingInProgress = true;
            bool result = true;
            while (result && newDataRequestPending)
            {
                result = HandleSendInfrastructure(forceSend);
            }
            dataSendingInProgress = false;
            return result;
        }

        /// <summary>
        /// Posts an empty, non-reset instruction collection to the sync endpoint. Returns true at
        /// once while a send loop is running. It shares infrastructureLock with
        /// HandleSendInfrastructure, so a ping never overlaps a sync pass.
        /// </summary>
        public bool SendInfrastructurePing()
        {
            if (dataSendingInProgress)
            {
                return true;
            }
            lock (infrastructureLock)
            {
                try
                {
                    // A null AgentAuthenticationDetails property means no request is made. The
                    // token used below still comes from the protected file.
                    if (AgentAuthenticationDetails == null)
                    {
                        return false;
                    }
                    if (jwtExpired)
                    {
                        return false;
                    }
                    AgentAuthenticationDetails agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);
                    ApiKeyPair apiKeyPair;
                    string baseUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.CmcAgent, out apiKeyPair);
                    // The last argument is true, as it is for the final batch of a full sync in
                    // HandleSendInfrastructure.
                    string url = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.UpdateInstructions3, baseUrl, agentAuthenticationDetails.EntityId, agentAuthenticationDetails.EntityId, true);
                    Dictionary<string, string> otherRequestHeaders = new Dictionary<string, string>()
                    {
                        {
                            "Authorization",
                            $"bearer {agentAuthenticationDetails.JsonWebToken}"
                        }
                    };
                    DatabaseInstructionCollection pingCollection = new DatabaseInstructionCollection() { Reset = false, DatabaseInstructions = new List<DatabaseInstruction>() };
                    // The HTTP response body is parsed as a Response. A non-success flag returns
                    // false and leaves jwtExpired unchanged.
                    Response response = JsonConvert.DeserializeObject<Response>(HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, url, ApiCallIdentifier.UpdateInstructions3, providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(pingCollection), headers: otherRequestHeaders).Data);
                    if (!response.Success)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "There is pending data to send to the Portal but something went wrong on the server", null);
                        return false;
                    }

                    return true;
                }
                catch (WebException webException)
                {
                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name, $"Infrastructure Update Ping Web Exception: {webException.Status}", webException);
                        // Only a 401 marks the token expired, after which the other methods here
                        // return false or skip their requests. The inner try covers errors raised
                        // while reading the exception's response.
                        if (webException.Response is HttpWebResponse && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Infrastructure ping call could not be authenticated using JWT", webException);
                            jwtExpired = true;
                        }
                        return false;
                    }
                    catch (Exception exception)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Infrastructure ping call failure in exception due to status code parsing", exception);
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Infrastructure ping could not be sent to Portal", exception);
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs one sync pass under infrastructureLock: build the current snapshot, diff it against
        /// the previous one, post the differences in batches, and on success save the new snapshot.
        /// Returns true when nothing changed or every batch was accepted, and false on any failure.
        /// dataPending stays true whenever changes were found but not fully delivered.
        /// </summary>
        private bool HandleSendInfrastructure(bool forceSend)
        {
            lock (infrastructureLock)
            {
                try
                {
                    if (AgentAuthenticationDetails == null)
                    {
                        return false;
                    }
                    // The pending flag is cleared before the snapshot is taken, so a request
                    // arriving during this pass makes SendInfrastructure run another pass. A null
                    // authentication property returns false first, which ends that loop.
                    newDataRequestPending = false;
                    latestInfrastructureData = GetCurrentInfrastructureData();

                    MspDatabaseBuilder mspDatabaseBuilder = new MspDatabaseBuilder(providerFactory, logProvider);
                    DatabaseInstructionCollection instructionCollection;

                    try
                    {
                        // If loading the previous snapshot or comparing throws,
                        // HandleInfrastructureFailure drops the saved baseline.
                        previousInfrastructureData = GetPreviousInfrastructureData();
                        instructionCollection = mspDatabaseBuilder.Compare(latestInfrastructureData, previousInfrastructureData);
                    }
                    catch (Exception exception)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Infrastructure comparison failure", exception);
                        HandleInfrastructureFailure();
                        return false;
                    }

                    // A null or empty instruction set means nothing changed. In that case only
                    // forceSend leads to a network call, a heartbeat.
                    if (instructionCollection != null && instructionCollection.DatabaseInstructions != null && instructionCollection.DatabaseInstructions.Any())
                    {
                        dataPending = true;
                        // dataPending is set before the token check, so an expired token leaves
                        // the changes marked as pending.
                        if (jwtExpired)
                        {
                            return false;
                        }

                        AgentAuthenticationDetails agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);

                        // Each batch is posted as its own collection, and only the first keeps the
                        // Reset flag. Example: with three chunks and Reset true, chunk 0 carries
                        // Reset true and chunks 1 and 2 carry false.
                        var chunks = instructionCollection.DatabaseInstructions.SplitInChunks((int)Settings.TransmissionBatchSize);
                        var postChunks = new List<DatabaseInstructionCollection>();

                        for (int i = 0; i < chunks.Count; i++)
                        {
                            var post = new DatabaseInstructionCollection
                            {
                                DatabaseInstructions = chunks[i],
                                Reset = instructionCollection.Reset
                            };

                            if (instructionCollection.Reset && i > 0)
                                post.Reset = false;
                            postChunks.Add(post);
                        }

                        ApiKeyPair apiKeyPair;
                        string baseUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.CmcAgent, out apiKeyPair);

                        for (int i = 0; i < postChunks.Count; i++)
                        {
                            // The last argument is true only for the final batch (i ==
                            // postChunks.Count - 1). With a single batch it is true on the first
                            // request.
                            string url = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.UpdateInstructions3, baseUrl, agentAuthenticationDetails.EntityId, agentAuthenticationDetails.EntityId, i == postChunks.Count - 1);
                            Dictionary<string, string> otherRequestHeaders = new Dictionary<string, string>()
                            {
                                {
                                    "Authorization",
                                    $"bearer {agentAuthenticationDetails.JsonWebToken}"
                                }
                            };

                            // Batches are posted strictly in order. A non-success response stops
                            // the loop, so later batches are not sent, and it drops the baseline
                            // through HandleInfrastructureFailure.
                            Response response = JsonConvert.DeserializeObject<Response>(HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, url, ApiCallIdentifier.UpdateInstructions3, providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(postChunks[i]), headers: otherRequestHeaders).Data);
                            if (!response.Success && instructionCollection.DatabaseInstructions != null && instructionCollection.DatabaseInstructions.Any())
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "There is pending data to send to the Portal but something went wrong on the server", null);
                                HandleInfrastructureFailure();
                                return false;
                            }
                        }

                        // Reached only after every batch is accepted. It queues a conflict=false
                        // callback, the counterpart of the conflict=true callback raised for a 400
                        // conflict in the catch below.
                        MspAgentConflict mspAgentConflict = new MspAgentConflict() { InfrastructureConflict = false };
                        providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.InfrastructureConflict, mspAgentConflict), true);

                        // Set previousInfrastructureData after correct serialization (at the bottom of this method we serialize latestInfrastructureData to disk)
                        previousInfrastructureData = latestInfrastructureData;
                        //Release memory is null. We will regenerate it if we need it for the next check.
                        latestInfrastructureData = null;
                        // The sync folder is created only when neither the snapshot file nor the
                        // folder exists, so the serializer has a directory to write into.
                        if (!FileOp.Exists(providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath) && !FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderDatabasesSync))
                            FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderDatabasesSync);

                        // The new baseline is written only after all batches succeed. Clearing
                        // dataPending and sending a heartbeat follow it.
                        jsonSerializer.SerializeToDisk(previousInfrastructureData, providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath);
                        dataPending = false;
                        SendHeartbeat(agentAuthenticationDetails);
                    }
                    else if (forceSend)
                    {
                        // With forceSend and no changes, the token is read from the protected file
                        // just to send a heartbeat.
                        AgentAuthenticationDetails agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);
                        SendHeartbeat(agentAuthenticationDetails);                        
                    }
                    return true;
                }
                catch (WebException webException)
                {
                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name, $"Infrastructure Update Web Exception: {webException.Status}", webException);
                        // A 400 whose JSON body carries the agent-conflict message raises a
                        // conflict callback, and a 401 marks the token expired. Every other status
                        // simply returns false.
                        if (webException.Response is HttpWebResponse)
                        {
                            HttpWebResponse webException1 = (HttpWebResponse)webException.Response;
                            if (webException1.StatusCode == HttpStatusCode.BadRequest)
                            {
                                Stream stream = webException1.GetResponseStream();
                                if (stream != null)
                                {
                                    using (StreamReader streamReader = new StreamReader(stream))
                                    {
                                        var errorMessage = streamReader.ReadToEnd();
                                        var badRequestResponse = JsonConvert.DeserializeObject<BadRequestResponse>(errorMessage);
                                        // A body that cannot be read or parsed throws here. The
                                        // inner catch handles it and still returns false.
                                        if (badRequestResponse.Message == Constants.AgentConflictError)
                                        {
                                            Log(MethodBase.GetCurrentMethod().Name, "Conflict in infrastructure record on portal", webException);
                                            MspAgentConflict mspAgentConflict = new MspAgentConflict() { InfrastructureConflict = true };
                                            providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.InfrastructureConflict, mspAgentConflict), true);
                                        }
                                    }
                                }
                            }
                            else if (webException1.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "Infrastructure call could not be authenticated using JWT", webException);
                                jwtExpired = true;
                            }
                        }
                        return false;
                    }
                    catch (Exception exception)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Infrastructure call failure in exception due to status code parsing", exception);
                        return false;
                    }
                    finally
                    {
                        // Runs on every WebException path, so any web failure leaves the changes
                        // marked as pending.
                        dataPending = true;
                    }
                }
                catch (Exception exception)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Infrastructure could not be sent to Portal", exception);
                    return false;
                }
            }
        }

        /// <summary>
        /// Shared failure path, called while infrastructureLock is held. It marks data as pending,
        /// waits 30 seconds, deletes the saved snapshot file and clears the in-memory baseline. It
        /// then records a PortalUpdateFailed sync error and tells the portal the update failed.
        /// </summary>
        private void HandleInfrastructureFailure()
        {
            dataPending = true;
            // The 30-second wait keeps infrastructureLock held, so pings and other sync passes
            // wait for it too.
            Thread.Sleep(30000);
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath))
            {
                FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspPreviousInfrastructureSyncPath);
            }
            // With both the file and the field cleared, the next pass has no previous snapshot
            // held in memory or on disk.
            previousInfrastructureData = null;
            AddErrorSync(new AgentSyncErrorInformation() { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.PortalUpdateFailed });
            SetInfrastructureUpdateFailed();
        }

        /// <summary>
        /// Posts a heartbeat with the caller's token and skips it when the token is expired. Every
        /// error is logged and swallowed, and a 401 marks the token expired.
        /// </summary>
        private void SendHeartbeat(AgentAuthenticationDetails authenticationDetails)
        {
            try
            {
                if (!jwtExpired)
                {
                    string url = providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.UpdateHeartbeat, out ApiKeyPair _, authenticationDetails.EntityId);
                    Dictionary<string, string> otherRequestHeaders = new Dictionary<string, string>()
                    {
                        {
                            "Authorization",
                            $"bearer {authenticationDetails.JsonWebToken}"
                        }
                    };

                    // The body is the JSON serialization of an empty string, a pair of quote
                    // characters. The call's return value is discarded.
                    HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, url, ApiCallIdentifier.UpdateHeartbeat, providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(""), headers: otherRequestHeaders);
                }
            }
            catch (WebException webException)
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Infrastructure Heartbeat Web Exception: {webException.Status}", webException);
                    if (webException.Response is HttpWebResponse && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Infrastructure Heartbeat call could not be authenticated using JWT", webException);
                        jwtExpired = true;
                    }
                }
                catch (Exception exception)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Infrastructure Heartbeat failure in exception due to status code parsing. Log and ignore", exception);
                }
            }
            catch (Exception exception)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Last update time could not be updated. Log and ignore.", exception);
            }
        }

        /// <summary>
        /// Posts the given installation status, which the rule provider puts into the URL along
        /// with the entity ID. Nothing is returned: errors are logged and swallowed, and a 401
        /// marks the token expired.
        /// </summary>
        public void SendInstallationStatus(InstallationStatus status)
        {
            try
            {
                if (!jwtExpired)
                {
                    AgentAuthenticationDetails agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);

                    string url = providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.UpdateInstallationStatus, out ApiKeyPair _, agentAuthenticationDetails.EntityId, status);
                    Dictionary<string, string> otherRequestHeaders = new Dictionary<string, string>()
                    {
                        {
                            "Authorization",
                            $"bearer {agentAuthenticationDetails.JsonWebToken}"
                        }
                    };

                    HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, url, ApiCallIdentifier.UpdateInstallationStatus, providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(""), headers: otherRequestHeaders);
                }
            }
            catch (WebException webException)
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Send Installation Status Web Exception: {webException.Status}", webException);
                    if (webException.Response is HttpWebResponse && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Send Installation Status call could not be authenticated using JWT", webException);
                        jwtExpired = true;
                    }
                }
                catch (Exception exception)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Send Installation Status failure in exception due to status code parsing. Log and ignore", exception);
                }
            }
            catch (Exception exception)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Send Installation Status could not be updated. Log and ignore.", exception);
            }
        }

        /// <summary>
        /// Tells the portal the infrastructure update failed; HandleInfrastructureFailure calls it.
        /// It uses the same skip, logging and 401 handling as the heartbeat.
        /// </summary>
        private void SetInfrastructureUpdateFailed()
        {
            try
            {
                if (!jwtExpired)
                {
                    AgentAuthenticationDetails agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);

                    string url = providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.UpdateInfrastructureFailure, out ApiKeyPair _, agentAuthenticationDetails.EntityId);
                    Dictionary<string, string> otherRequestHeaders = new Dictionary<string, string>()
                    {
                        {
                            "Authorization",
                            $"bearer {agentAuthenticationDetails.JsonWebToken}"
                        }
                    };

                    HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, url, ApiCallIdentifier.UpdateInfrastructureFailure, providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(""), headers: otherRequestHeaders);
                }
            }
            catch (WebException webException)
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Infrastructure Failure Web Exception: {webException.Status}", webException);
                    if (webException.Response is HttpWebResponse && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Infrastructure Update Failure call could not be authenticated using JWT", webException);
                        jwtExpired = true;
                    }
                }
                catch (Exception exception)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Infrastructure Update Failure failure in exception due to status code parsing. Log and ignore", exception);
                }
            }
            catch (Exception exception)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Infrastructure Update Failure could not be set. Log and ignore.", exception);
            }
        }

        /// <summary>
        /// Fetches the current SPLA key and returns null without a request when the token is
        /// expired. Failures are logged and rethrown, wrapped in an Exception whose message is the
        /// code ALTERR_MSPAPICLIENTPROVIDER_002 with the original as inner exception.
        /// </summary>
        public SplaKeyResponse GetLatestSplaKey()
        {
            try
            {
                if (!jwtExpired)
                {
                    AgentAuthenticationDetails agentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);

                    string url = providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.GetSplaKey, out var _, agentAuthenticationDetails.EntityId);
                    Dictionary<string, string> otherRequestHeaders = new Dictionary<string, string>() { { "Authorization", $"bearer {agentAuthenticationDetails.JsonWebToken}" } };
                    HttpResponse httpResponse = HttpClientHelper.InvokeHttpCall(HttpMethodType.Get, url, ApiCallIdentifier.GetSplaKey, providerFactory.CmcRuleProvider, null, headers: otherRequestHeaders);

                    // splaCallFailure is cleared once the request returns, before the body is
                    // parsed. A parse failure goes to the general catch, which leaves the flag
                    // false.
                    splaCallFailure = false;

                    return JsonConvert.DeserializeObject<SplaKeyResponse>(httpResponse.Data);
                }
                return null;
            }
            catch (WebException webException)
            {
                // Only web failures set splaCallFailure. Other exceptions are rethrown without
                // changing it.
                splaCallFailure = true;

                Log(MethodBase.GetCurrentMethod().Name, $"Get Latest SPLA Key Web Exception: {webException.Status}", webException);
                if (webException.Response is HttpWebResponse && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Get Latest SPLA Key call could not be authenticated using JWT", webException);
                    jwtExpired = true;
                }

                Log(MethodBase.GetCurrentMethod().Name, "Web exception occured while retrieving Latest SPLA Key", webException);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", webException);
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not send retrieve Latest SPLA Key", e);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", e);
            }
        }
        #endregion
    }
}
