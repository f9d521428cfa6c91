/*
 * Sends SharePoint site discovery, alert and restore-result batches to the backend as PATCH
 * requests through the shared RoeClient, each tagged with its own OfficeApiCallIdentifier. Alert
 * batches containing a Restore operation are refused locally, and empty restore-result lists
 * succeed without a request. Discovery lists are forwarded as given. Each synchronous method
 * catches its own exceptions, logs them and returns them as a CloudReturnResult. The Async methods
 * run the synchronous ones on new tasks.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Office.Roe;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.General;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.OfficeApi.Alert;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using RoeHttpMethodType = WelleRix.Sdk.Contracts.Data.Http.HttpMethodType;

namespace WelleRix.Sdk.Office.Api
{
    internal class SharePoint : ISharePoint
    {
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// A null dependency makes construction throw ArgumentNullException, so the methods below
        /// can use both fields without checks.
        /// </summary>
        internal SharePoint(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        public CloudReturnResult RaiseSiteAlert(List<SharePointObjectResultAlertBrief> resultAlerts)
        {
            try
            {
                // A single Restore entry rejects the whole batch with 400 BadRequest,
                // Outcome.Failed and a Critical Invalid_Operation error, and nothing is sent. For
                // example, one Restore among five briefs blocks all five.
                if (resultAlerts.Any(a => a.OperationType == SharePointObjectOperationType.Restore))
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"{nameof(RaiseSiteAlert)} has non backup operations");
                    return new CloudReturnResult(HttpStatusCode.BadRequest, Outcome.Failed, new ErrorDetails("Invalid_Operation", "Has Restore Operations", ErrorSeverity.Critical));
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing RaiseSiteAlert request");

                // Only batches without Restore entries reach this point; an empty list passes the
                // check and is still sent.
                return roeClient
                    .GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.SharePointSiteRaiseAlert, resultAlerts, new Dictionary<string, string>())
                    .ToCloudReturnResult();
            }
            catch (Exception e)
            {
                // This catch logs with the bare method name rather than the type-qualified label,
                // then maps the exception to a result.
                logProvider.Trace(e, MethodBase.GetCurrentMethod().Name);
                return e.ToCloudReturnResult();
            }
        }

        public Task<CloudReturnResult> RaiseSiteAlertAsync(List<SharePointObjectResultAlertBrief> resultAlerts)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return RaiseSiteAlert(resultAlerts);
            });
        }

        public CloudReturnResult ReportSiteRestoreResult(List<SharePointObjectRestoreResult> restoreResults)
        {
            try
            {
                // An empty list returns 200 OK with Outcome.Successful without a request. A null
                // list throws inside Any and is caught below.
                if (!restoreResults.Any())
                {
                    return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful);
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing ReportSiteRestoreResult request");
                return roeClient
                    .GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.ReportSharePointSiteRestoreResult, restoreResults, new Dictionary<string, string>())
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        public Task<CloudReturnResult> ReportSiteResultAsync(List<SharePointObjectRestoreResult> restoreResults)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReportSiteRestoreResult(restoreResults);
            });
        }

        /// <summary>
        /// There is no empty check: an empty tenant list is still sent, using the ProcessRequest
        /// overload without the dictionary argument.
        /// </summary>
        public CloudReturnResult SiteDiscovered(List<SharePointSiteDiscoveryParameters> tenants)
        {
            try
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing SiteDiscovered request");
                return roeClient
                    .GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.SharePointSiteDiscovered, tenants)
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // Exceptions are traced with the type-qualified label and mapped to a result, so
                // this method does not throw to its caller.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        public Task<CloudReturnResult> SiteDiscoveredAsync(List<SharePointSiteDiscoveryParameters> tenants)
        {
            // The task completes with whatever SiteDiscovered returned, failures included, because
            // those are already converted to results.
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return SiteDiscovered(tenants);
            });
        }
    }
}
