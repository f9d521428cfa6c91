using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using System;
using System.Collections.Generic;
using System.Net;

namespace WelleRix.Sdk.Contracts.Interfaces.Roe
{
    /// <summary>
    /// HTTP client driven by rules of engagement keyed per API; T is the enum type of the API
    /// identifiers.
    /// </summary>
    public interface IBaseRoeClient<T> where T : struct
    {
        /// <summary>
        /// Called when API request returns code 401 (Unauthorised)
        /// </summary>
        public event Action OnUnauthorized;

        /// <summary>
        /// Call an API method
        /// </summary>
        /// <param name="method">Http method type</param>
        /// <param name="apiCallIdentifier">ENUM identifier for API method to be called</param>
        /// <param name="requestData">Request data (body)</param>
        /// <param name="headers">Additional headers</param>
        /// <param name="args">Arguments to be passed to the method call (for example: ID, Date parameter etc)</param>
        public HttpResponse ProcessRequest(HttpMethodType method, T apiCallIdentifier, object requestData = null, Dictionary<string, string> headers = null, params object[] args);

        /// <summary>
        /// This overload takes the route URL and API identifier directly instead of looking them up
        /// by enum.
        /// </summary>
        public HttpResponse ProcessRequest(HttpMethodType method, string routeUrl, ApiIdentifier apiIdentifier, object requestData = null, Dictionary<string, string> headers = null, params object[] args);

        /// <summary>
        /// Add additional headers to client
        /// </summary>
        /// <param name="webHeaderCollection">HTTP headers</param>
        public void ProcessHeaders(WebHeaderCollection webHeaderCollection);

        /// <summary>
        /// Dictionary that stores ENUM API identifiers and their corresponding Rules of Engagement
        /// </summary>
        public Dictionary<string, SdkRulesOfEngagement<T>> RulesOfEngagement { get; set; }

        /// <summary>
        /// Switches the region used for later requests.
        /// </summary>
        public void SetRegionId(string regionId);
    }
}
