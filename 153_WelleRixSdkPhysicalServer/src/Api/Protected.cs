using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.PhysicalServer.Api
{
    /// <summary>
    /// Protected API methods for physical servers that should NOT be exposed to the public due to the security the operate on
    /// </summary>
    internal class Protected : IProtected
    {
        /// <summary>
        /// Instance of a provider that wraps over a chosen logging framework
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Instance of a provider that wraps over a chosen caching framework
        /// </summary>
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// Instance of the RoE client, used to send the request through to the API
        /// </summary>
        private readonly RoeClient roeClient;
        
        /// <summary>
        /// Initializes a new instance of <see cref="Protected"/>
        /// </summary>
        /// <param name="logProvider">Instance of a provider that wraps over a chosen logging framework</param>
        /// <param name="cacheProvider">Instance of a provider that wraps over a chosen caching framework</param>
        /// <param name="roeClient">Instance of the RoE client, used to send the request through to the API</param>
        internal Protected(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            // All three dependencies are mandatory, and a null one is rejected when the object is
            // constructed.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #region UpdateLastInfrastructureUpdate - Non Blocking

        /// <inheritdoc />
        public void UpdateLastInfrastructureUpdate(bool infrastructureFailure = false)
        {
            // There is no registration check here, because this is called internally after a sync
            // has already passed its guard.
            try
            {
                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var entityId = cacheProvider.GetEntityId();

                // The failure flag is passed as a route argument, so true asks the console to
                // re-check the infrastructure.
                var response = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Get,
                    PhysicalServerApiCallIdentifier.UpdateLastInfrastructureUpdate, null,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId, infrastructureFailure);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "HTTP Call Successful");
                }
                else
                {
                    // A non-OK response is only logged. Callers get no result and are never told
                    // the update failed.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "HTTP Call Failed");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed after logging, so a fire-and-forget caller like
                // SyncData is never disturbed by this call failing.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name));
            }
        }

        /// <inheritdoc />
        public Task UpdateLastInfrastructureUpdateAsync(bool infrastructureFailure = false) =>
            new TaskFactory().StartNew(() => UpdateLastInfrastructureUpdate(infrastructureFailure));

        #endregion
    }
}
