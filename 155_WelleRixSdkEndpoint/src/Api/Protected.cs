/*
 * Tells the endpoint API to record the last infrastructure update, optionally flagged as a
 * failure. The request uses the cached JSON web token and entity id. Unlike the other API classes,
 * there is no registration guard, and nothing is returned to the caller. Success, a non-200 status
 * and any exception are only written to the trace log. The async variant runs the same method
 * inside a task.
 */
using System;
using System.Net;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using MethodBase = System.Reflection.MethodBase;
using Task = System.Threading.Tasks.Task;
using TaskFactory = System.Threading.Tasks.TaskFactory;

namespace WelleRix.Sdk.Endpoint.Api
{
    /// <summary>
    ///     Class to facilitate interactions related to tasks that require authentication with JWE
    /// </summary>
    internal class Protected : IProtected
    {
        private readonly ICacheProvider cacheProvider;
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// A null dependency fails here at construction rather than later inside a request.
        /// </summary>
        internal Protected(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #region Public methods

        /// <summary>
        ///     Updates the last infrastructure update date held by the FMM
        /// </summary>
        public void UpdateLastInfrastructureUpdate(bool infrastructureFailure = false)
        {
            try
            {
                // Both values come straight from the cache with no registered-client check.
                // Whatever the cache holds, including null, is passed on to the request.
                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var entityId = cacheProvider.GetEntityId();

                // There is no request body. The failure flag is forwarded as a trailing argument
                // after the entity id, and GET is the HTTP method used.
                var response = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Get, EndpointApiCallIdentifier.UpdateLastInfrastructureUpdate, null
                    , JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId, infrastructureFailure);

                // Only 200 counts as success. Any other status falls through to the "failed"
                // trace, and the caller cannot tell the difference.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "HTTP Call Successful");
                    return;
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "HTTP Call Failed");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the method always returns normally
                // unless logging itself throws.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
        }

        /// <summary>
        ///     Updates the last infrastructure update date held by the FMM asynchronously
        /// </summary>
        public Task UpdateLastInfrastructureUpdateAsync(bool infrastructureFailure = false)
        {
            // The returned Task completes once the synchronous call finishes. Because that call
            // swallows its own errors, a failed update normally still gives a successfully
            // completed task.
            var task = new TaskFactory();
            return task.StartNew(() => UpdateLastInfrastructureUpdate(infrastructureFailure));
        }

        #endregion
    }
}
