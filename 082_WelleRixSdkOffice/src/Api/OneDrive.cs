/*
 * Sends OneDrive account discovery, alert and restore-result batches to the backend through the
 * shared RoeClient. Each batch goes as a PATCH request tagged with its own
 * OfficeApiCallIdentifier, and the reply is mapped to a CloudReturnResult. Every synchronous
 * method wraps its work in a try/catch, so failures come back as a CloudReturnResult instead of an
 * exception; this includes a null list, which throws inside Any. The Async variants only run the
 * matching synchronous method on a new task, so the same checks, logging and error mapping apply
 * on both paths.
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
    internal class OneDrive : IOneDrive
    {
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// Both dependencies are required: a null one fails construction with ArgumentNullException
        /// instead of failing later inside a request.
        /// </summary>
        internal OneDrive(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        /// Forwards the discovered accounts as given. There is no empty-list shortcut here, so an
        /// empty list still produces a request, and this call uses the ProcessRequest overload
        /// without the dictionary argument.
        /// </summary>
        public CloudReturnResult AccountDiscovered(List<OneDriveAccountDiscoveryParameters> tenants)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing AccountDiscovered request");
                return roeClient
                    .GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.OneDriveAccountDiscovered, tenants)
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // Any exception from building, sending or mapping the request ends here and is
                // traced with the type-qualified label. It is then mapped to a result, so callers
                // never see it thrown.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        public Task<CloudReturnResult> AccountDiscoveredAsync(List<OneDriveAccountDiscoveryParameters> tenants)
        {
            // StartNew queues the synchronous call, which catches its own exceptions, so the
            // returned task normally completes with a result rather than faulting.
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return AccountDiscovered(tenants);
            });
        }

        public CloudReturnResult RaiseAccountAlert(List<SharePointObjectResultAlertBrief> resultAlerts)
        {
            try
            {
                // One Restore entry rejects the whole batch. For example, with three briefs of
                // which one is Restore, nothing is sent and the caller gets 400 BadRequest,
                // Outcome.Failed and a Critical Invalid_Operation error.
                if (resultAlerts.Any(a => a.OperationType == SharePointObjectOperationType.Restore))
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"{nameof(RaiseAccountAlert)} has non backup operations");
                    return new CloudReturnResult(HttpStatusCode.BadRequest, Outcome.Failed, new ErrorDetails("Invalid_Operation", "Has Restore Operations", ErrorSeverity.Critical));
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing RaiseAccountAlert request");

                // Only batches with no Restore entry reach this point; an empty list passes the
                // check above and is still sent.
                return roeClient
                    .GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.OneDriveAccountRaiseAlert, resultAlerts, new Dictionary<string, string>())
                    .ToCloudReturnResult();
            }
            catch (Exception e)
            {
                logProvider.Trace(e, MethodBase.GetCurrentMethod().Name);
                return e.ToCloudReturnResult();
            }

        }

        public Task<CloudReturnResult> RaiseAccountAlertAsync(List<SharePointObjectResultAlertBrief> resultAlerts)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return RaiseAccountAlert(resultAlerts);
            });
        }

        public CloudReturnResult ReportAccountRestoreResult(List<SharePointObjectRestoreResult> restoreResults)
        {
            try
            {
                // An empty list short-circuits to 200 OK with Outcome.Successful without
                // contacting the backend or logging, so there is no request when there is nothing
                // to report.
                if (!restoreResults.Any())
                {
                    return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful);
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing ReportAccountRestoreResult request");
                return roeClient
                    .GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.ReportOneDriveAccountRestoreResult, restoreResults, new Dictionary<string, string>())
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Although its name differs from the synchronous method, this runs
        /// ReportAccountRestoreResult on a new task and returns whatever result that method
        /// produced.
        /// </summary>
        public Task<CloudReturnResult> ReportAccountResultAsync(List<SharePointObjectRestoreResult> restoreResults)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReportAccountRestoreResult(restoreResults);
            });
        }
    }
}
