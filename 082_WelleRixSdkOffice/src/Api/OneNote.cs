/*
 * Reports OneNote restore results to the backend through the shared RoeClient as a single PATCH
 * request, with a task-based variant that runs the same synchronous method. Failures, including a
 * null list, are logged and turned into a CloudReturnResult rather than thrown.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Office.Roe;
using WelleRix.Contracts.Dto.Enums.Common;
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
    public class OneNote : IOneNote
    {
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// The class is public, but it can only be constructed inside this assembly. Both
        /// dependencies must be non-null, or construction throws ArgumentNullException.
        /// </summary>
        internal OneNote(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        public CloudReturnResult ReportOneNoteRestoreResult(List<SharePointObjectRestoreResult> restoreResults)
        {
            try
            {
                // An empty list returns 200 OK with Outcome.Successful at once, and nothing is
                // sent or logged for it.
                if (!restoreResults.Any())
                {
                    return new CloudReturnResult(HttpStatusCode.OK, Contracts.Enums.Results.Outcome.Successful);
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing ReportSiteRestoreResult request");
                return roeClient.GetBaseRoeClient()
                    .ProcessRequest(RoeHttpMethodType.Patch, OfficeApiCallIdentifier.ReportOneNoteResult, restoreResults, new Dictionary<string, string>())
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // Exceptions, including the ArgumentNullException from Any on a null list, are
                // traced with the type-qualified label and mapped to a result.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        public Task<CloudReturnResult> ReportOneNoteResultAsync(List<SharePointObjectRestoreResult> restoreResults)
        {
            // The task carries the synchronous method's result, and exceptions have already been
            // converted inside that method.
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReportOneNoteRestoreResult(restoreResults);
            });
        }
    }
}
