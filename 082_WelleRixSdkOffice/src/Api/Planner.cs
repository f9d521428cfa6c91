/*
 * Sends Planner alert batches and group restore results to the backend as PATCH requests through
 * the shared RoeClient, each tagged with its own OfficeApiCallIdentifier. Alerts are checked for
 * Restore operations before anything is sent, and empty restore-result lists are answered locally.
 * Exceptions inside each synchronous method are logged and mapped to a CloudReturnResult. The
 * Async methods only run those methods on new tasks.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Office.Roe;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.Alert;
using WelleRix.Contracts.Dto.Office.Operation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using RoeHttpMethodType = WelleRix.Sdk.Contracts.Data.Http.HttpMethodType;

namespace WelleRix.Sdk.Office.Api
{
    public class Planner : IPlanner
    {
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// Both dependencies are required; a null one makes construction throw
        /// ArgumentNullException.
        /// </summary>
        internal Planner(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        public CloudReturnResult RaisePlannerAlert(List<PlannerResultAlertBrief> plannerResultAlertBriefs)
        {
            try
            {
                // Any PlannerOperationType.Restore entry fails the whole batch before the backend
                // is called. For example, with two briefs where the second is Restore, the caller
                // gets 400 BadRequest, Outcome.Failed and a Critical Invalid_Operation error, and
                // neither brief is sent.
                if (plannerResultAlertBriefs.Any(a => a.OperationType == PlannerOperationType.Restore))
                {
                    // The message names RaisePlannerAlertAsync through nameof, even when the
                    // synchronous method was called directly.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"{nameof(RaisePlannerAlertAsync)} has non backup operations");
                    return new CloudReturnResult(HttpStatusCode.BadRequest, Outcome.Failed, new ErrorDetails("Invalid_Operation", "Has Restore Operations", ErrorSeverity.Critical));
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing RaisePlannerAlert request");
                // Reached only when no entry is Restore; this includes an empty list, which is
                // still sent.
                return roeClient.GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.RaisePlannerAlert, plannerResultAlertBriefs, new Dictionary<string, string>())
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        public Task<CloudReturnResult> RaisePlannerAlertAsync(List<PlannerResultAlertBrief> plannerResultAlertBriefs)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return RaisePlannerAlert(plannerResultAlertBriefs);
            });
        }

        public CloudReturnResult ReportPlannerGroupRestoreResult(List<PlannerRestoreResult> plannerRestoreResults)
        {
            try
            {
                // An empty list gives 200 OK with Outcome.Successful and no request. A null list
                // throws here and is caught below.
                if (!plannerRestoreResults.Any())
                {
                    return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful);
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing ReportPlannerGroupRestoreResult request");
                return roeClient.GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.ReportPlannerRestoreToGroupResult, plannerRestoreResults, new Dictionary<string, string>())
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // Every exception from the check, the request or the mapping is traced with the
                // type-qualified label and returned as a result.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        public Task<CloudReturnResult> ReportPlannerGroupRestoreResultAsync(List<PlannerRestoreResult> plannerGroupRestoreResult)
        {
            // The task completes with the result of ReportPlannerGroupRestoreResult.
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReportPlannerGroupRestoreResult(plannerGroupRestoreResult);
            });
        }
    }
}
