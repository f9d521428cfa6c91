using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using Newtonsoft.Json;

namespace WelleRix.Sdk.PhysicalServer.Api
{
    /// <summary>
    /// Endpoints for physical servers 
    /// </summary>
    internal class Licensing : ILicensing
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
        /// Initializes a new instance of <see cref="Licensing"/>
        /// </summary>
        /// <param name="logProvider">Instance of a provider that wraps over a chosen logging framework</param>
        /// <param name="cacheProvider">Instance of a provider that wraps over a chosen caching framework</param>
        /// <param name="roeClient">Instance of the RoE client, used to send the request through to the API</param>
        internal Licensing(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #region RetrieveLatestSubscriptionBasedLicenseKey - Non Blocking

        /// <inheritdoc />
        public CloudReturnResult<PhysicalServerLicense> RetrieveLatestSubscriptionBasedLicenseKey()
        {
            try
            {
                var entityId = cacheProvider.GetEntityId();

                // An unregistered client gets a not-registered result with a null licence, and no
                // request is made.
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    return RequestGuard.NotRegistered<PhysicalServerLicense>(null);
                }

                var jsonWebToken = cacheProvider.GetJsonWebToken();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name), 
                    "Processing RetrieveLatestSubscriptionBasedLicenseKey Request");

                var response = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Get,
                    PhysicalServerApiCallIdentifier.GetLatestSubscriptionBasedLicenseKey, null,
                    JsonWebTokenMapper.MapAsHeaders(jsonWebToken), entityId);

                // The licence stays null unless the call returns OK, so a non-OK result carries no
                // licence along with the status code.
                PhysicalServerLicense retVal = null;

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The body is deserialized only on OK. A malformed body throws here and is
                    // turned into an error result by the catch below.
                    retVal = JsonConvert.DeserializeObject<PhysicalServerLicense>(response.ResponseData);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod()?.Name), "HTTP Call Succesful");
                }

                return response.ToCloudReturnResult(retVal);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod()?.Name));

                // Failures never throw to the caller; they come back as a result with a null
                // licence and the exception mapped into it.
                return ex.ToCloudReturnResult<PhysicalServerLicense>(null);
            }
        }

        /// <inheritdoc />
        public Task<CloudReturnResult<PhysicalServerLicense>> RetrieveLatestSubscriptionBasedLicenseKeyAsync() =>
            new TaskFactory<CloudReturnResult<PhysicalServerLicense>>().StartNew(() => RetrieveLatestSubscriptionBasedLicenseKey());

        #endregion
    }
}
