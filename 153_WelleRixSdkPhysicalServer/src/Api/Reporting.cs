/*
 * Sends reporting data for a registered physical-server client to the server through the
 * RoeClient. Operation history and storage statistics are posted unchanged. Free-space readings
 * become Fail, Warn or Ok alerts only when a drive has crossed a threshold since the last
 * successful send. Each call checks registration from the cached client and entity ids, sends the
 * cached JSON web token as headers, and turns the HTTP response or any exception into a
 * CloudReturnResult. Per-location baselines are loaded from a cache file at construction and saved
 * back after each successful alert send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.AgentApi.OperationHistory;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace WelleRix.Sdk.PhysicalServer.Api
{
    internal class Reporting : IReporting
    {
        private readonly ILogProvider logProvider;

        private readonly ICacheProvider cacheProvider;

        private readonly IFileFolderManagerProvider fileFolderManagerProvider;

        private readonly RoeClient roeClient;

        /// <summary>
        /// Baseline readings per LocationId, as recorded at the last successful SendFreeSpaceAlert
        /// call. New readings are compared against these values to decide whether a threshold was
        /// crossed. Entries hold the drive's free and total space but no Percentage or AlertState.
        /// </summary>
        private readonly Dictionary<string, PhysicalServerFreeSpaceAlert> driveFreeSpaceDelta;

        /// <summary>
        /// Only SendFreeSpaceAlert takes this lock. It serializes reads and merges of
        /// driveFreeSpaceDelta, since the Async wrappers can run several calls at once.
        /// </summary>
        private readonly object freeSpaceAlertSyncRoot = new object();

        internal Reporting(
            ILogProvider logProvider,
            ICacheProvider cacheProvider,
            IFileFolderManagerProvider fileFolderManagerProvider,
            RoeClient roeClient)
        {
            // Every dependency is required, so a null argument fails here rather than on the first
            // report.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.fileFolderManagerProvider = fileFolderManagerProvider ??
                                             throw new ArgumentNullException(nameof(fileFolderManagerProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));

            // The empty dictionary is kept only when the cache returns null for the FreeSpaceDelta
            // file. With no baselines, every drive is judged as if no earlier reading exists.
            driveFreeSpaceDelta = new Dictionary<string, PhysicalServerFreeSpaceAlert>();
            Dictionary<string, PhysicalServerFreeSpaceAlert> driveFreeSpaceDeltaFromCache =
                cacheProvider.GetFile<Dictionary<string, PhysicalServerFreeSpaceAlert>>(
                    fileFolderManagerProvider.FreeSpaceDelta);
            if (driveFreeSpaceDeltaFromCache != null)
            {
                // The cached instance replaces the empty one, so baselines survive across
                // instances that share the same cache file.
                driveFreeSpaceDelta = driveFreeSpaceDeltaFromCache;
            }
        }

        public CloudReturnResult SendOperationHistory(List<AgentOperationHistory> operationHistoryList)
        {
            try
            {
                string entityId = cacheProvider.GetEntityId();
                // Registration is checked before the token is read or any request is built. An
                // unregistered client gets RequestGuard's result without contacting the server.
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                string jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    "Processing SendOperationHistory Request");

                // The token travels as headers and entityId is passed with the payload. The list
                // is posted as given, with no filtering or empty check.
                HttpResponse response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    PhysicalServerApiCallIdentifier.SendOperationHistory,
                    operationHistoryList,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken),
                    entityId);

                // This check only adds a trace line. A non-OK response is not an exception here
                // and still reaches the mapper below.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                        "HTTP Call Successful");
                }

                // The mapper decides the Outcome from the response, so callers see failed HTTP
                // calls as results rather than exceptions.
                return CloudReturnResultMapper.ToCloudReturnResult(response);
            }
            catch (Exception e)
            {
                // Exceptions raised in the try block, from the cache, the guard or the request,
                // are logged and converted into a result instead of being rethrown.
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> SendOperationHistoryAsync(List<AgentOperationHistory> operationHistoryList)
        {
            // Runs the synchronous method as a task and adds nothing else. Exceptions still
            // surface as a CloudReturnResult, not as a faulted task.
            return new TaskFactory<CloudReturnResult>().StartNew(() => SendOperationHistory(operationHistoryList));
        }

        /// <summary>
        /// Follows the same steps as SendOperationHistory: registration check, token headers, POST,
        /// trace on 200, then mapping of the response or exception. Only the call identifier and
        /// payload differ.
        /// </summary>
        public CloudReturnResult UpdateStorageUsage(List<PhysicalServerStorageStatistic> physicalServerStorageStatistics)
        {
            try
            {
                string entityId = cacheProvider.GetEntityId();
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered();
                }

                string jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    "Processing UpdateStorageUsage request");

                HttpResponse response = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    PhysicalServerApiCallIdentifier.UpdateStorageUsage,
                    physicalServerStorageStatistics,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken),
                    entityId);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                        "HTTP Call Successful");
                }

                return CloudReturnResultMapper.ToCloudReturnResult(response);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> UpdateStorageUsageAsync(List<PhysicalServerStorageStatistic> physicalServerStorageStatistics)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => UpdateStorageUsage(physicalServerStorageStatistics));
        }

        /// <summary>
        /// Integer percentage of free space, truncated toward zero. For example, 95 free of 1000
        /// total gives 9500 / 1000 = 9. A zero total returns 0 instead of dividing by zero.
        /// </summary>
        private long ComputePercentage(long freeDriveSpace, long totalDriveSpace)
        {
            if (totalDriveSpace == 0)
            {
                return 0;
            }

            return ((freeDriveSpace * 100) / totalDriveSpace);
        }

        public CloudReturnResult SendFreeSpaceAlert(List<PhysicalServerFreeSpaceAlert> physicalServerFreeSpaceAlerts)
        {
            // The lock covers the whole method, including the HTTP call and the file save, so a
            // second call waits until the baselines have been merged.
            lock (freeSpaceAlertSyncRoot)
            {
                try
                {
                    string entityId = cacheProvider.GetEntityId();
                    if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                    {
                        return RequestGuard.NotRegistered();
                    }

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Processing SendFreeSpaceAlert request");
                    List<PhysicalServerFreeSpaceAlert> freeSpaceAlerts = new List<PhysicalServerFreeSpaceAlert>();
                    Dictionary<string, PhysicalServerFreeSpaceAlert> driveFreeSpaceDeltaBuffer =
                        new Dictionary<string, PhysicalServerFreeSpaceAlert>();
                    foreach (PhysicalServerFreeSpaceAlert physicalServerFreeSpaceAlert in physicalServerFreeSpaceAlerts)
                    {
                        // Drives reporting no total size are skipped entirely. They get no alert
                        // and no baseline update.
                        if (physicalServerFreeSpaceAlert.TotalDriveSpace > 0)
                        {
                            long percentage = ComputePercentage(physicalServerFreeSpaceAlert.FreeDriveSpace, physicalServerFreeSpaceAlert.TotalDriveSpace);

                            PhysicalServerFreeSpaceAlert lastSentPhysicalServerFreeSpaceAlert = null;
                            // A null or missing entry both mean no previous baseline. The
                            // decisions below then treat the drive as seen for the first time.
                            if (driveFreeSpaceDelta.ContainsKey(physicalServerFreeSpaceAlert.LocationId))
                            {
                                lastSentPhysicalServerFreeSpaceAlert =
                                    driveFreeSpaceDelta[physicalServerFreeSpaceAlert.LocationId];
                            }

                            // The buffer collects the readings that become the new baselines. Only
                            // the first entry for a LocationId in this call is kept, so duplicates
                            // later in the list are still judged but never stored.
                            if (lastSentPhysicalServerFreeSpaceAlert == null &&
                                !driveFreeSpaceDeltaBuffer.ContainsKey(physicalServerFreeSpaceAlert.LocationId))
                            {
                                driveFreeSpaceDeltaBuffer.Add(physicalServerFreeSpaceAlert.LocationId,
                                    new PhysicalServerFreeSpaceAlert()
                                    {
                                        LocationId = physicalServerFreeSpaceAlert.LocationId,
                                        LocationName = physicalServerFreeSpaceAlert.LocationName,
                                        FreeDriveSpace = physicalServerFreeSpaceAlert.FreeDriveSpace,
                                        TotalDriveSpace = physicalServerFreeSpaceAlert.TotalDriveSpace,
                                    });
                            }

                            PhysicalServerFreeSpaceAlert currentPhysicalServerFreeSpaceAlert =
                                new PhysicalServerFreeSpaceAlert()
                                {
                                    LocationId = physicalServerFreeSpaceAlert.LocationId,
                                    LocationName = physicalServerFreeSpaceAlert.LocationName,
                                    FreeDriveSpace = physicalServerFreeSpaceAlert.FreeDriveSpace,
                                    TotalDriveSpace = physicalServerFreeSpaceAlert.TotalDriveSpace,
                                    Percentage = percentage
                                };

                            // With no baseline, lastPercentage is 0. Each branch that relies on it
                            // also checks for a null baseline, so the 0 never decides an outcome
                            // on its own.
                            long lastPercentage =
                                lastSentPhysicalServerFreeSpaceAlert != null ?
                                    ComputePercentage(
                                        lastSentPhysicalServerFreeSpaceAlert.FreeDriveSpace,
                                        lastSentPhysicalServerFreeSpaceAlert.TotalDriveSpace) :
                                    0;

                            // Fail fires when a drive enters 5% or less. For example, a baseline
                            // of 7% and a reading of 4% alerts, but a later 3% reading against a
                            // 4% baseline sends nothing.
                            if (percentage <= 5 &&
                                (lastSentPhysicalServerFreeSpaceAlert == null || lastPercentage > 5))
                            {
                                currentPhysicalServerFreeSpaceAlert.AlertState = AlertState.Fail;
                                freeSpaceAlerts.Add(currentPhysicalServerFreeSpaceAlert);
                            }
                            else if (percentage <= 10 && (lastSentPhysicalServerFreeSpaceAlert == null || lastPercentage > 10) ||
                                (percentage > 5 && physicalServerFreeSpaceAlert.FreeDriveSpace < 5368709120 &&
                                    (lastSentPhysicalServerFreeSpaceAlert == null ||
                                     lastSentPhysicalServerFreeSpaceAlert.FreeDriveSpace > 5368709120)))
                            {
                                currentPhysicalServerFreeSpaceAlert.AlertState = AlertState.Warn;
                                freeSpaceAlerts.Add(currentPhysicalServerFreeSpaceAlert);
                            }
                            else if (lastSentPhysicalServerFreeSpaceAlert != null &&
                                     ((percentage > 10 && lastPercentage <= 10) ||
                                      (percentage > 5 && lastSentPhysicalServerFreeSpaceAlert.FreeDriveSpace < 5368709120 &&
                                       physicalServerFreeSpaceAlert.FreeDriveSpace > 5368709120)))
                            {
                                currentPhysicalServerFreeSpaceAlert.AlertState = AlertState.Ok;
                                freeSpaceAlerts.Add(currentPhysicalServerFreeSpaceAlert);
                            }

                            // Drives that already had a baseline are buffered with their current
                            // readings, whether or not they alerted. Together with the earlier
                            // block, every processed drive gets a buffered entry.
                            if (
                                lastSentPhysicalServerFreeSpaceAlert != null &&
                                !driveFreeSpaceDeltaBuffer.ContainsKey(physicalServerFreeSpaceAlert.LocationId))
                            {
                                driveFreeSpaceDeltaBuffer.Add(physicalServerFreeSpaceAlert.LocationId,
                                    new PhysicalServerFreeSpaceAlert()
                                    {
                                        LocationId = physicalServerFreeSpaceAlert.LocationId,
                                        LocationName = physicalServerFreeSpaceAlert.LocationName,
                                        FreeDriveSpace = physicalServerFreeSpaceAlert.FreeDriveSpace,
                                        TotalDriveSpace = physicalServerFreeSpaceAlert.TotalDriveSpace,
                                    });
                            }
                        }
                    }

                    // When nothing crossed a threshold, no request is sent and success is
                    // returned. The buffer is discarded, so baselines keep the readings from the
                    // last send rather than following each call.
                    if (!freeSpaceAlerts.Any())
                    {
                        logProvider.Trace(
                            logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                            "Skipping SendFreeSpaceAlert");
                        return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful);
                    }

                    string jsonWebToken = cacheProvider.GetJsonWebToken();

                    // The alerts go out as a PUT. Success is judged by the mapped Outcome rather
                    // than the raw status code.
                    CloudReturnResult result = CloudReturnResultMapper.ToCloudReturnResult(roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put,
                        PhysicalServerApiCallIdentifier.SendFreeSpaceAlert,
                        freeSpaceAlerts,
                        JsonWebTokenMapper.MapAsHeaders(jsonWebToken),
                        entityId));

                    if (result.Outcome == Outcome.Successful)
                    {
                        logProvider.Trace(
                            logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                            "HTTP Call Successful");
                        // Baselines advance only after a successful send. A failed call leaves
                        // them unchanged, so the same crossing is detected and sent again next
                        // time.
                        foreach (KeyValuePair<string, PhysicalServerFreeSpaceAlert> keyValuePair in
                            driveFreeSpaceDeltaBuffer)
                        {
                            if (driveFreeSpaceDelta.ContainsKey(keyValuePair.Key))
                            {
                                driveFreeSpaceDelta[keyValuePair.Key] = keyValuePair.Value;
                            }
                            else
                            {
                                driveFreeSpaceDelta.Add(keyValuePair.Key, keyValuePair.Value);
                            }
                        }

                        // The whole dictionary is written back to the same cache file the
                        // constructor reads, so new instances start from these baselines.
                        cacheProvider.SaveFile(driveFreeSpaceDelta, fileFolderManagerProvider.FreeSpaceDelta);
                    }
                    return result;
                }
                catch (Exception e)
                {
                    logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                    return CloudReturnResultMapper.ToCloudReturnResult(e);
                }
            }
        }

        public Task<CloudReturnResult> SendFreeSpaceAlertAsync(List<PhysicalServerFreeSpaceAlert> physicalServerFreeSpaceAlerts)
        {
            // Wraps the locked synchronous method in a task. Concurrent async calls therefore
            // still run their alert evaluation one at a time.
            return new TaskFactory<CloudReturnResult>().StartNew(() => SendFreeSpaceAlert(physicalServerFreeSpaceAlerts));
        }
    }
}
