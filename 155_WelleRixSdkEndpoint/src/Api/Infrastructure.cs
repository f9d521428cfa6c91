/*
 * Wraps the endpoint API calls for agent registration, installation status and details,
 * configuration backup status and infrastructure synchronization. Each public call first checks
 * for a cached client id and entity id, and sends the cached JSON web token as headers. Each
 * synchronous method turns the HTTP response or a caught exception into a CloudReturnResult, and
 * each async variant runs its synchronous counterpart on a new task. SyncData runs under a static
 * lock: it asks the delta provider for the current infrastructure and builds full-resync or
 * difference batches. ProcessSyncDataRequestBatches sends them in order, and the infrastructure is
 * saved as the new baseline only when the final result is OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.Enums.Common;
using EndpointApi = WelleRix.Contracts.Dto.EndpointApi;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Endpoint.Api
{
  internal class Infrastructure : IInfrastructure
  {
    private readonly ILogProvider logProvider;  // the logProvider is defined as strictly being of type ILogProvider allowing all calls of that interface to be performed, but removing access to other non-interface calls, e.g. properties.
    private readonly ICacheProvider cacheProvider;
    private readonly IEndpointDeltaProvider endpointDeltaProvider;
    /// <summary>
    /// Used only to call UpdateLastInfrastructureUpdateAsync(true) after a failed sync batch or an
    /// exception in SyncData; the returned task is not awaited.
    /// </summary>
    private readonly IProtected @protected;
    private readonly RoeClient roeClient;
    /// <summary>
    /// Static, so SyncData calls from every Infrastructure instance in the process share this one
    /// lock and run one at a time.
    /// </summary>
    private static readonly object syncDataSyncRoot = new object();
    /// <summary>
    /// Set only after the registration guard passes and cleared in SyncData's finally block before
    /// the lock is released. A thread waiting on the lock therefore finds it false, and only a
    /// re-entrant call on the thread already holding the lock sees true.
    /// </summary>
    private static volatile bool syncDataInProgress = false;

    /// <summary>
    /// All five dependencies are required; a null argument throws ArgumentNullException before any
    /// field is used.
    /// </summary>
    internal Infrastructure(ILogProvider logProvider,
      ICacheProvider cacheProvider,
      IProtected @protected,
      IEndpointDeltaProvider endpointDeltaProvider,
      RoeClient roeClient)
    {
      this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
      this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
      this.@protected = @protected ?? throw new ArgumentNullException(nameof(@protected));
      this.endpointDeltaProvider = endpointDeltaProvider ?? throw new ArgumentNullException(nameof(endpointDeltaProvider));
      this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
    }

    /// <summary>
    /// POSTs the agent information and, on OK, deserializes the response body into the agent
    /// details that the result carries.
    /// </summary>
    public CloudReturnResult<EndpointApi.EndpointAgentDetails> RegisterEndpointAgent(EndpointApi.EndpointAgentInformation endpointAgentInformation)
    {
      try
      {
        var entityId = cacheProvider.GetEntityId();

        // Check the Username, and EntityId to see if we are an authenticated Endpoint
        if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
          return RequestGuard.NotRegistered<EndpointApi.EndpointAgentDetails>(null);

        // The token is read only after the guard passes and is mapped to headers for this single
        // request.
        var jsonWebToken = cacheProvider.GetJsonWebToken();

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing RegisterEndpointAgent Request");

        var response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, EndpointApiCallIdentifier.RegisterEndpointAgent, endpointAgentInformation, jsonWebToken.MapAsHeaders(), entityId);

        EndpointApi.EndpointAgentDetails endpointAgentDetails = null; // We need to have it in the outer scope so we can return it with the CloudReturnResult

        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
          // Response was OK, deserialize the endpoint agent details
          endpointAgentDetails = JsonConvert.DeserializeObject<EndpointApi.EndpointAgentDetails>(response.ResponseData);
          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");
        }

        // On any non-OK status endpointAgentDetails is still null, so the result carries the
        // status with a null payload.
        return response.ToCloudReturnResult(endpointAgentDetails);
      }
      catch (Exception ex)
      {
        logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
        // The exception path also yields a null payload, so callers must check the result before
        // using its data.
        return ex.ToCloudReturnResult<EndpointApi.EndpointAgentDetails>(null);
      }
    }

    #region Async
    /// <inheritdoc cref="IInfrastructure"/>
    public System.Threading.Tasks.Task<CloudReturnResult<EndpointApi.EndpointAgentDetails>> RegisterEndpointAgentAsync(EndpointApi.EndpointAgentInformation endpointAgentInformation) => new System.Threading.Tasks.TaskFactory<CloudReturnResult<EndpointApi.EndpointAgentDetails>>().StartNew(() => RegisterEndpointAgent(endpointAgentInformation));
    #endregion

    /// <summary>
    /// Reports an installation status with a GET that has no body; the status travels as its
    /// integer enum value.
    /// </summary>
    public CloudReturnResult UpdateInstallationStatus(InstallationStatus installationStatus)
    {
      try
      {
        var entityId = cacheProvider.GetEntityId();

        // Check the Username, and EntityId to see if we are an authenticated Endpoint
        if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
          return RequestGuard.NotRegistered();

        var jsonWebToken = cacheProvider.GetJsonWebToken();

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing UpdateInstallationStatus Request");

        // The entity id and the status's integer value are passed as extra request arguments after
        // the headers.
        var response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get, EndpointApiCallIdentifier.UpdateInstallationStatus, null, jsonWebToken.MapAsHeaders(), entityId, (int)installationStatus);

        if (response.StatusCode == System.Net.HttpStatusCode.OK)
          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");

        return response.ToCloudReturnResult();
      }
      catch (Exception ex)
      {
        logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
        return ex.ToCloudReturnResult();
      }
    }

    /// <inheritdoc cref="IInfrastructure"/>
    public System.Threading.Tasks.Task<CloudReturnResult> UpdateInstallationStatusAsync(InstallationStatus installationStatus) =>
      new System.Threading.Tasks.TaskFactory<CloudReturnResult>().StartNew(() => UpdateInstallationStatus(installationStatus));


    /// <summary>
    /// PUTs the installation details with the cached token and entity id; only an OK response is
    /// traced as success.
    /// </summary>
    public CloudReturnResult UpdateInstallationDetails(EndpointApi.EndpointManagerInstallationDetails endpointManagerInstallationDetails)
    {
      try
      {
        var entityId = cacheProvider.GetEntityId();

        // Check the Username, and EntityId to see if we are an authenticated Endpoint
        if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
          return RequestGuard.NotRegistered();

        var jsonWebToken = cacheProvider.GetJsonWebToken();

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing UpdateInstallationDetails Request");

        var response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put, EndpointApiCallIdentifier.UpdateInstallationDetails, endpointManagerInstallationDetails, jsonWebToken.MapAsHeaders(), entityId);

        if (response.StatusCode == System.Net.HttpStatusCode.OK)
          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");

        return response.ToCloudReturnResult();
      }
      catch (Exception ex)
      {
        logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
        return ex.ToCloudReturnResult();
      }
    }

    /// <inheritdoc cref="IInfrastructure"/>
    public System.Threading.Tasks.Task<CloudReturnResult> UpdateInstallationDetailsAsync(EndpointApi.EndpointManagerInstallationDetails endpointManagerInstallationDetails) =>
      new System.Threading.Tasks.TaskFactory<CloudReturnResult>().StartNew(() => UpdateInstallationDetails(endpointManagerInstallationDetails));


    /// <summary>
    /// PUTs the configuration backup details in the same way; the response status is returned
    /// without further checks.
    /// </summary>
    public CloudReturnResult UpdateConfigBackupStatus(EndpointApi.EndpointManagerConfigBackupDetails endpointManagerConfigBackupDetails)
    {
      try
      {
        var entityId = cacheProvider.GetEntityId();

        // Check the Username, and EntityId to see if we are an authenticated Endpoint
        if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
          return RequestGuard.NotRegistered();

        var jsonWebToken = cacheProvider.GetJsonWebToken();

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing UpdateConfigBackupStatus Request");

        var response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put, EndpointApiCallIdentifier.UpdateConfigBackupStatus, endpointManagerConfigBackupDetails, jsonWebToken.MapAsHeaders(), entityId);

        if (response.StatusCode == System.Net.HttpStatusCode.OK)
          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "HTTP Call Successful");

        return response.ToCloudReturnResult();
      }
      catch (Exception ex)
      {
        logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
        return ex.ToCloudReturnResult();
      }
    }

    /// <inheritdoc cref="IInfrastructure"/>
    public System.Threading.Tasks.Task<CloudReturnResult> UpdateConfigBackupStatusAsync(EndpointApi.EndpointManagerConfigBackupDetails endpointManagerConfigBackupDetails) => new System.Threading.Tasks.TaskFactory<CloudReturnResult>().StartNew(() => UpdateConfigBackupStatus(endpointManagerConfigBackupDetails));

    #region Sync Data
    /// <summary>
    /// Sends the batches one at a time and in order, stopping at the first non-OK response. For 3
    /// batches where the second returns 500, the third is never sent, the last-update marker is set
    /// and batch 2's result is returned. An empty list skips the loop and returns a synthesized OK
    /// result. No registration guard runs here, because SyncData checks it before calling.
    /// </summary>
    private CloudReturnResult ProcessSyncDataRequestBatches(List<DatabaseInstructionCollection> deltaBatches)
    {
      // Read once before the loop, so every batch in one sync run carries the same entity id and
      // token.
      var entityId = cacheProvider.GetEntityId();
      var jsonWebToken = cacheProvider.GetJsonWebToken();
      HttpResponse lastResponse = null;

      for (int i = 0; i < deltaBatches.Count; i++)
      {
        // Check if it's the last batch
        bool isLastBatch = i == deltaBatches.Count - 1;

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Processing sync data http request, batch {i + 1} of {deltaBatches.Count}");

        // isLastBatch is true only for index Count - 1, for example index 2 of 3, and is passed so
        // the receiving side can tell the final batch.
        lastResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put, EndpointApiCallIdentifier.SyncData, deltaBatches[i],
          jsonWebToken.MapAsHeaders(), entityId, isLastBatch);
        if (lastResponse.StatusCode != HttpStatusCode.OK)
        {
          // Called without awaiting, so the failed result is returned without waiting for the
          // marker update to finish.
          @protected.UpdateLastInfrastructureUpdateAsync(true);
          return lastResponse.ToCloudReturnResult();
        }

        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Sync data http request, batch {i + 1} of {deltaBatches.Count} request succeeded");
      }

      // Reached only when deltaBatches was empty; otherwise the loop has either returned early or
      // left the last OK response here.
      if (lastResponse == null)
        return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);

      return lastResponse.ToCloudReturnResult();
    }

    /// <summary>
    /// The whole body runs inside the static lock, so concurrent callers block until the current
    /// sync finishes rather than overlapping.
    /// </summary>
    public CloudReturnResult SyncData(List<EndpointApi.EndpointAgentSummary> endpointAgentSummaries, bool resyncAll = false)
    {
      lock (syncDataSyncRoot)
      {
        try
        {
          if (syncDataInProgress)
          {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "SyncData is already in progress, rejecting request");
            // Conflict with a Failed outcome is returned without touching the delta provider or
            // the network.
            return new CloudReturnResult(HttpStatusCode.Conflict, Outcome.Failed, null);
          }

          // Check the Username, and EntityId to see if we are an authenticated Endpoint
          if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId()))
            return RequestGuard.NotRegistered();

          syncDataInProgress = true;
          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "SyncData started");
          // The infrastructure snapshot is taken once and used both to build the batches and as
          // the baseline saved afterwards, so the saved state matches what was sent.
          var endpointInfrastructure = endpointDeltaProvider.GetInfrastructure(endpointAgentSummaries);
          List<DatabaseInstructionCollection> deltaBatches = new List<DatabaseInstructionCollection>();
          // Default OK result returned by the paths that have nothing to send.
          var cloudReturnResult = new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);

          if (resyncAll)
          {
            // Resync ignores the stored baseline and builds batches describing the whole current
            // infrastructure.
            deltaBatches = endpointDeltaProvider.ComputeResyncDatabaseInstructionCollection(endpointInfrastructure);
            // Nothing to send means success without saving a new baseline.
            if (!deltaBatches.Any())
            {
              logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "ResyncAll flag set, but batches are empty, exiting");
              return cloudReturnResult;
            }

            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"ResyncAll flag set, sending entire infrastructure in {deltaBatches.Count} batches to CMC");
            var response = ProcessSyncDataRequestBatches(deltaBatches);

            // The baseline is saved only when every batch succeeded, so a failed sync is retried
            // against the old baseline next time.
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
              logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saving new infrastructure");
              endpointDeltaProvider.SaveNewInfrastructure(endpointInfrastructure);
            }

            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "SyncData finished");
            return response;
          }

          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Syncing data in delta mode, computing difference");

          bool updateRequired;
          // updateRequired, not the batch count, decides whether anything is sent. If it is true
          // but the list is empty, ProcessSyncDataRequestBatches returns OK and the snapshot is
          // still saved.
          deltaBatches = endpointDeltaProvider.ComputeDifference(endpointInfrastructure, out updateRequired);

          // With no changes the stored baseline is left as it is and nothing is sent.
          if (!updateRequired)
          {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "No changes detected");
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "SyncData finished");
            return cloudReturnResult;
          }

          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Changes detected, sending {deltaBatches.Count} batches to CMC");
          var finalResponse = ProcessSyncDataRequestBatches(deltaBatches);

          // Same rule as the resync path: save only after a fully successful send.
          if (finalResponse.HttpStatusCode == HttpStatusCode.OK)
          {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saving new infrastructure");
            endpointDeltaProvider.SaveNewInfrastructure(endpointInfrastructure);
          }

          logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "SyncData finished");
          return finalResponse;
        }
        catch (Exception ex)
        {
          logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
          // Any exception, including one from the delta provider before any batch is sent, also
          // sets the last-update marker without awaiting it.
          @protected.UpdateLastInfrastructureUpdateAsync(true);
          return ex.ToCloudReturnResult();
        }
        finally
        {
          // Cleared on every exit path, including the early guard returns, where the flag was
          // never set.
          syncDataInProgress = false;
        }
      }
    }

    #region Async

    /// <inheritdoc cref="IInfrastructure"/>
    public System.Threading.Tasks.Task<CloudReturnResult> SyncDataAsync(List<EndpointApi.EndpointAgentSummary> endpointAgentSummaries, bool resyncAll = false) =>
      new System.Threading.Tasks.TaskFactory<CloudReturnResult>().StartNew(() => SyncData(endpointAgentSummaries, resyncAll));
    #endregion

    #endregion
  }
}
