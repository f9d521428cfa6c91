/*
 * Sends an HTTP request with caller-supplied headers and an optional JSON body through one shared
 * HttpClient, and returns the raw response. Any exception while building or sending is logged at
 * Info level and turned into a null result, so callers must check for null rather than catch.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Http;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Logging;
using Newtonsoft.Json;

namespace Metrics.Hub.Sdk.Services.Http
{
    public class MetricsHubHttpService : IMetricsHubHttpService
    {
        private readonly ILoggingService loggingService;
        /// <summary>
        /// Created once in the constructor and reused for every request.
        /// </summary>
        private readonly HttpClient httpClient;

        public MetricsHubHttpService(ILoggingService loggingService)
        {
            this.loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));

            this.httpClient = new HttpClient();
        }

        public async Task<HttpResponseMessage> HandleRequest<T>(HttpMethod httpMethod, Dictionary<string, string> httpRequestHeaders, string url, T data, CancellationToken cancellationToken) where T : class
        {
            try
            {
                using (var httpRequest = new HttpRequestMessage(httpMethod, url))
                {
                    foreach (var requestHeader in httpRequestHeaders)
                    {
                        httpRequest.Headers.Add(requestHeader.Key, requestHeader.Value);
                    }

                    // A null payload sends the request with no body, so no Content-Type is set.
                    if (data != null)
                    {
                        httpRequest.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                    }

                    return await this.httpClient.SendAsync(httpRequest, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Cancellation and a null header dictionary also land here, and both end with null
                // returned.
                this.loggingService.Info("Http call failed - HttpGet", ex, this, null);
            }

            return null;
        }
    }
}
