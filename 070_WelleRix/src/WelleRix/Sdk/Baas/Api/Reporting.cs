using WelleRix.Sdk.Baas.Roe;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.BaasApi;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Sdk.Contracts.Data.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using Newtonsoft.Json;
using WelleRix.Sdk.Contracts.Enums.Results;

namespace WelleRix.Sdk.Baas.Api
{
    /// <summary>
    ///     API request entry point for Reporting functionality.
    /// </summary>
    internal class Reporting : IReporting
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly RoeClient roeClient;
        private readonly IFileFolderManagerProvider fileFolderManagerProvider;

        //Holds the last reported free space state per account (free space alerts)
        private Dictionary<string, AccountDiskReport> accountFreeSpaceAlertDelta = new Dictionary<string, AccountDiskReport>();

        /// <summary>Class constructor</summary>
        /// <param name="logProvider">A LogProvider instance</param>
        /// <param name="cacheProvider">A CacheProvider instance</param>
        /// <param name="roeClient">A RoeClient instance</param>
        /// <param name="fileFolderManagerProvider">A FileFolderManagerProvider instance</param>
        internal Reporting(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient, IFileFolderManagerProvider fileFolderManagerProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
            this.fileFolderManagerProvider = fileFolderManagerProvider ?? throw new ArgumentNullException(nameof(fileFolderManagerProvider));

            // Restores the states saved by a previous run so alerts already sent are not repeated
            // after a restart; a missing file leaves the dictionary empty.
            var accountFreeSpaceAlertDeltaLocal = cacheProvider.GetFile<Dictionary<string, AccountDiskReport>>(fileFolderManagerProvider.FreeSpaceDelta);
            if (accountFreeSpaceAlertDeltaLocal != null)
            {
                accountFreeSpaceAlertDelta = accountFreeSpaceAlertDeltaLocal;
            }
        }

        /// <summary>
        ///     Send the storage usage report. The User must be logged in to make this call.
        /// </summary>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public CloudReturnResult SendStorageUsageReport(OffsiteLocationStorageInfo offsiteLocationStorageInfo)
        {
            try
            {
                var jsonWebToken = cacheProvider.GetJsonWebToken();
                // The id sent with the request comes from the entity id, not the client id cached
                // at sign-in.
                var clientId = cacheProvider.GetEntityId();

                logProvider.Info("Processing SendStorageUsageReport request");

                // With no cached token the request still goes out and the server response decides
                // the outcome.
                return CloudReturnResultMapper.ToCloudReturnResult(roeClient.GetBaseRoeClient()
                    .ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, BaasApiCallIdentifier.SendStorageUsageReportUrl, offsiteLocationStorageInfo,
                        new Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, clientId));
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        ///     Send the storage usage report asynchronously. The User must be logged in to make this call.
        /// </summary>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public Task<CloudReturnResult> SendStorageUsageReportAsync(OffsiteLocationStorageInfo offsiteLocationStorageInfo)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => SendStorageUsageReport(offsiteLocationStorageInfo));
        }

        /// <summary>
        ///     Send the storage usage report per VM. The User must be logged in to make this call.
        /// </summary>
        /// <param name="offsiteLocationStorageInfoPerVm"></param>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public CloudReturnResult SendStorageUsageReportPerVm(List<VmOffsiteLocationStorageInfo> offsiteLocationStorageInfoPerVm)
        {
            try
            {
                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var clientId = cacheProvider.GetEntityId();

                logProvider.Info("Processing SendStorageUsageReportPerVm request");

                return CloudReturnResultMapper.ToCloudReturnResult(roeClient.GetBaseRoeClient()
                    .ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, BaasApiCallIdentifier.SendStorageUsageReportPerVm, offsiteLocationStorageInfoPerVm,
                        new Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, clientId));
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        ///     Send the storage usage report per VM asynchronously. The User must be logged in to make this call.
        /// </summary>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public Task<CloudReturnResult> SendStorageUsageReportPerVmAsync(List<VmOffsiteLocationStorageInfo> offsiteLocationStorageInfoPerVm)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => SendStorageUsageReportPerVm(offsiteLocationStorageInfoPerVm));
        }

        /// <summary>
        /// Integer division truncates toward zero, e.g. 59 free of 1000 total gives 5, so 5.9%
        /// already counts as at or below 5%.
        /// </summary>
        private long ComputePercentage(long freeDriveSpace, long totalDriveSpace)
        {
            if (totalDriveSpace == 0)
            {
                return 0;
            }

            // The multiplication by 100 overflows only above about 92 petabytes of free space.
            return (freeDriveSpace * 100) / totalDriveSpace;
        }

        /// <summary>
        ///     Send alert per cloud account in case of any issues related to free drive space.. The User must be logged in to
        ///     make this call.
        /// </summary>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public CloudReturnResult SendFreeSpaceAlert(List<AccountDiskReport> alertBriefs)
        {
            try
            {
                var accountsFreeSpaceAlerts = new List<AccountFreeSpaceAlert>();
                var accountFreeSpaceAlertDeltaUpdates = new Dictionary<string, AccountDiskReport>();

                foreach (var alertBrief in alertBriefs)
                {
                    //did we actually have a report for the entire account of diskspace?
                    if (alertBrief.TotalDriveSpace > 0)
                    {
                        var currentStatePercent = ComputePercentage(alertBrief.FreeDriveSpace, alertBrief.TotalDriveSpace);

                        //lastState = last reported values, if any
                        AccountDiskReport lastState = null;
                        if (accountFreeSpaceAlertDelta.ContainsKey(alertBrief.AccountId))
                        {
                            lastState = accountFreeSpaceAlertDelta[alertBrief.AccountId];
                        }

                        // A first-seen account is queued for storage whether or not it alerts, so
                        // a healthy account is later compared against this baseline.
                        if (lastState == null)
                        {
                            //Save to the local Dictionary
                            accountFreeSpaceAlertDeltaUpdates.Add(alertBrief.AccountId, new AccountDiskReport()
                            {
                                FreeDriveSpace = alertBrief.FreeDriveSpace,
                                TotalDriveSpace = alertBrief.TotalDriveSpace,
                                AccountId = alertBrief.AccountId,
                            });
                        }

                        //currentState = currently reported values
                        var currentState = new AccountFreeSpaceAlert()
                        {
                            Percentage = currentStatePercent,
                            FreeDriveSpace = alertBrief.FreeDriveSpace,
                            TotalDriveSpace = alertBrief.TotalDriveSpace,
                            AccountId = alertBrief.AccountId,
                        };

                        //Compute the lastState percentage
                        var lastStatePercent = lastState != null ? ComputePercentage(lastState.FreeDriveSpace, lastState.TotalDriveSpace) : 0;
                        // Each threshold fires only on the crossing, e.g. 12% then 4% sends Error
                        // once, and a later 3% sends nothing because the stored state is already
                        // at or below 5%.
                        if (currentStatePercent <= 5 && (lastState == null || lastStatePercent > 5))
                        {
                            //Send alert of value <= 5%, if it hasn't been reported yet.
                            currentState.AlertState = AlertState.Fail;
                            accountsFreeSpaceAlerts.Add(currentState);
                        }
                        else if ((currentStatePercent <= 10 && (lastState == null || lastStatePercent > 10)) || //Reporting less than 10%
                                 (currentStatePercent > 5 && alertBrief.FreeDriveSpace < 5368709120L && (lastState == null || lastState.FreeDriveSpace > 5368709120L))) //Reporting less than 5GB
                        {
                            currentState.AlertState = AlertState.Warn;
                            accountsFreeSpaceAlerts.Add(currentState);
                        }
                        else if (lastState != null &&
                                 ((currentStatePercent > 10 && lastStatePercent <= 10) || //Reporting more than 10%
                                  (currentStatePercent > 5 && alertBrief.FreeDriveSpace > 5368709120L && lastState.FreeDriveSpace < 5368709120L))) //Reporting more than 5GB
                        {
                            currentState.AlertState = AlertState.Ok;
                            accountsFreeSpaceAlerts.Add(currentState);
                        }

                        // Known accounts get their state replaced on every report, even without an
                        // alert, so the next comparison uses the latest values.
                        if (lastState != null)
                        {
                            //Save to the local Dictionary
                            accountFreeSpaceAlertDeltaUpdates.Add(alertBrief.AccountId, new AccountDiskReport()
                            {
                                FreeDriveSpace = alertBrief.FreeDriveSpace,
                                TotalDriveSpace = alertBrief.TotalDriveSpace,
                                AccountId = alertBrief.AccountId,
                            });
                        }
                    }
                }

                // With nothing to send, the queued states are dropped rather than saved, so new
                // accounts stay unknown until a call that does send something.
                if (accountsFreeSpaceAlerts.Count == 0)
                {
                    logProvider.Info(nameof(SendFreeSpaceAlert) + " didn't find anything to send");

                    // Reports success without contacting the server, so no sign-in is needed for
                    // this case.
                    return new CloudReturnResult(System.Net.HttpStatusCode.OK, Outcome.Successful, null);
                }

                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var clientId = cacheProvider.GetEntityId();

                logProvider.Debug(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing AddFreeSpaceAlert request");

                var returnResult = CloudReturnResultMapper.ToCloudReturnResult(roeClient.GetBaseRoeClient()
                    .ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, BaasApiCallIdentifier.AddFreeSpaceAlert, accountsFreeSpaceAlerts,
                        new Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, clientId));

                // States are committed and written to the file only after the server accepted the
                // batch, keeping the stored state in line with what was actually reported.
                if (returnResult.Outcome == Outcome.Successful)
                {
                    //Save the accountFreeSpaceAlertDelta
                    foreach (var update in accountFreeSpaceAlertDeltaUpdates)
                    {
                        if (accountFreeSpaceAlertDelta.ContainsKey(update.Key))
                        {
                            accountFreeSpaceAlertDelta[update.Key] = update.Value;
                        }
                        else
                        {
                            accountFreeSpaceAlertDelta.Add(update.Key, update.Value);
                        }
                    }
                    // The whole dictionary is written each time, so the file always reflects every
                    // known account.
                    cacheProvider.SaveFile(accountFreeSpaceAlertDelta, fileFolderManagerProvider.FreeSpaceDelta);
                }

                return returnResult;
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        ///     Send alert per cloud account in case of any issues related to free drive space asynchronously. The User must be
        ///     logged in to make this call.
        /// </summary>
        /// <returns>A results object containing: http status code + information about the operation result</returns>
        public Task<CloudReturnResult> SendFreeSpaceAlertAsync(List<AccountDiskReport> alertBriefs)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => SendFreeSpaceAlert(alertBriefs));
        }
    }
}
