/*
 * Wraps two tenant calls against the remote service, one listing inactive tenants and one purging
 * them, each in a synchronous and a task-based form. Every call goes through the RoeClient's
 * lazily built base client. The call is selected by an MpmApiCallIdentifier whose route the
 * RoeClient holds in its rules table. Replies are passed to CloudReturnResultMapper. Exceptions
 * are logged and converted into a failed result instead of being thrown, so callers normally get a
 * result object back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Mpm.General;
using Newtonsoft.Json;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Mpm;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Mpm.Roe;
using WelleRix.Sdk.Contracts.Data.Http;

namespace WelleRix.Sdk.Mpm.Api
{
    /// <summary>
    /// Mpm SDK API class containing the tenant REST API calls
    /// </summary>
    public class Mpm : IMpm
    {
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// Unlike Billing, this constructor rejects null dependencies, so a bad setup fails here
        /// rather than at the first call.
        /// </summary>
        internal Mpm(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        /// Gets all tenants which are deemed inactive
        /// </summary>
        /// <returns>
        /// Returned inactive tenants as a generic list of strings
        /// </returns>
        public CloudReturnResult<List<string>> GetInactiveTenants()
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType()
                        .ToString(), MethodBase.GetCurrentMethod().Name), "Processing GetInactiveTenants request");
                // A GET with no body; the route for GetInactiveTenants comes from the RoeClient
                // rules table.
                var httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get, MpmApiCallIdentifier.GetInactiveTenants, null, null);
                // Default empty list, kept unless the status is exactly 200 OK.
                var report = new List<string>();
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    report = JsonConvert.DeserializeObject<List<string>>(httpResponse.ResponseData);
                                // The label is rebuilt through reflection here rather than reused,
                                // so each log line repeats that lookup.
                                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType()
                        .ToString(), MethodBase.GetCurrentMethod().Name),
                        "HTTP call was successful - Returning Inactive Tenant IDs.");
                }

                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse, report,
                    null);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType()
                        .ToString(), MethodBase.GetCurrentMethod().Name));
                // The generic overload keeps the List<string> result type even though no data is
                // available.
                return CloudReturnResultMapper.ToCloudReturnResult<List<string>>(ex, null);
            }
        }

        public Task<CloudReturnResult<List<string>>> GetInactiveTenantsAsync()
        {
            // Passes the method group directly, so the task's outcome is whatever
            // GetInactiveTenants returns.
            return new TaskFactory<CloudReturnResult<List<string>>>()
                .StartNew(GetInactiveTenants);
        }

        public CloudReturnResult PurgeTenants(PurgeTenantsMpmRequest purgeTenantsRequest)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType()
                        .ToString(), MethodBase.GetCurrentMethod().Name), "Processing PurgeTenants request");
                // Sends the request object as the body of a DELETE under PurgeInactiveTenants.
                var httpResponse = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Delete, MpmApiCallIdentifier.PurgeInactiveTenants, purgeTenantsRequest, null);

                // No payload is read from the reply; only the response itself is mapped.
                return CloudReturnResultMapper.ToCloudReturnResult(httpResponse,
                    null);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType()
                        .ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        public Task<CloudReturnResult> PurgeTenantsAsync(PurgeTenantsMpmRequest purgeTenantsRequest)
        {
            // Same task wrapper as the one above, capturing the request in a closure.
            return new TaskFactory<CloudReturnResult>().StartNew(() => PurgeTenants(purgeTenantsRequest));
        }
    }
}
