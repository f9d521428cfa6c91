/*
 * Reports subscription usage figures to the remote service and turns the reply into a result
 * object. ReportMpmUsage posts the report through the shared RoeClient's base client and reads a
 * list of strings from a 200 reply. It passes both the response and that list to
 * CloudReturnResultMapper. Any exception is logged and becomes a failed result instead of
 * propagating. ReportMpmUsageAsync runs the same method on a task.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Mpm.Billing;
using Newtonsoft.Json;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Mpm;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Mpm.Roe;
using WelleRix.Sdk.Contracts.Data.Http;

namespace WelleRix.Sdk.Mpm.Api
{
    public class Billing : IBilling
    {
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        internal Billing(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider;
            this.roeClient = roeClient;
        }

        public CloudReturnResult<List<string>> ReportMpmUsage(MpmUsageReport mpmUsageReport,
            bool forcedUpdate = true)
        {
            // Starts empty so the catch block still has a label to log with if building the label
            // throws.
            var label = string.Empty;
            try
            {
                label = logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name);
                logProvider.Trace(label, "Processing UpdateBillingUsage request");
                var httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, MpmApiCallIdentifier.UpdateSubscriptionUsage, mpmUsageReport, null, forcedUpdate);
                // Stays an empty list on any status other than 200, so the mapper then gets an
                // empty list rather than server data.
                var report = new List<string>();
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    report = JsonConvert.DeserializeObject<List<string>>(httpResponse.ResponseData);
                    logProvider.Trace(label,
                                "HTTP call was successful - Subscription Usage Updated.");
                }
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse, report,
                    null);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, label);
                // Exceptions are folded into the result, so callers check the result instead of
                // catching.
                return CloudReturnResultMapper.ToCloudReturnResult<List<string>>(ex, null);
            }
        }

        /// <summary>
        /// Runs the synchronous call on a new task. Because ReportMpmUsage catches exceptions
        /// itself, the task normally completes with a result rather than faulting.
        /// </summary>
        public Task<CloudReturnResult<List<string>>> ReportMpmUsageAsync(MpmUsageReport mpmUsageReport, bool forcedUpdate = true)
        {
            return new TaskFactory<CloudReturnResult<List<string>>>()
                .StartNew(() => ReportMpmUsage(mpmUsageReport, forcedUpdate));
        }
    }
}
