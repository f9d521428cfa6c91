/*
 * Sends metric reports to the hub's HTTP API and reads stored metrics back. Each report method
 * serializes caller-supplied details to a JSON string, wraps it with the product type and consumer
 * id in a MetricBrief, and sends it by PUT with an API key header through the injected HTTP
 * service. The read method sends a paged date-range query by GET with a different key and
 * deserializes the response body. A non-success status becomes an exception whose message carries
 * the status code, and every exception is logged and rethrown so callers still see the failure.
 */
using Metrics.Hub.Contracts.Dto.Controllers.Metrics;
using Metrics.Hub.Contracts.Services.Data;
using Metrics.Hub.Sdk.Contracts.Interfaces.Api;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Configuration;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Http;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Metrics.Hub.Sdk.Api
{
    /// <summary>
    /// Metrics API.
    /// </summary>
    public class MetricsApi : IMetricsApi
    {
        private readonly IMetricsHubHttpService metricsHubHttpService;
        private readonly ILoggingService loggingService;
        private readonly IConfigurationService configurationService;

        /// <summary>
        /// All three dependencies are required; a null one fails here with ArgumentNullException
        /// instead of surfacing later as a null reference inside a request.
        /// </summary>
        public MetricsApi(ILoggingService loggingService, IConfigurationService configurationService, IMetricsHubHttpService metricsHubHttpService)
        {
            this.loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
            this.configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            this.metricsHubHttpService = metricsHubHttpService ?? throw new ArgumentNullException(nameof(metricsHubHttpService));
        }

        public async Task ReportMetricAsync<T>(ProductType productType, string consumerId, T metricDetails, CancellationToken cancellationToken)
        {
            try
            {
                // Details of any type are flattened to a string with Json.NET defaults, so new {
                // Count = 3 } travels as the text {"Count":3} inside the brief rather than as a
                // nested object.
                string metricDetailsString = JsonConvert.SerializeObject(metricDetails);
                var metricBrief = new MetricBrief(productType, consumerId, metricDetailsString);

                // Report calls authenticate with the configured public key, while GetMetricsAsync
                // uses the private key.
                var headers = new Dictionary<string, string>
                {
                    { "X-Api-Key", this.configurationService.MetricsHubPublicApiPublicApiKey}
                };

                // The endpoint path is appended to the configured base URL by plain string
                // concatenation, so the base value supplies scheme, host and any path prefix.
                var httpResponseMessage = await this.metricsHubHttpService.
                    HandleRequest(HttpMethod.Put, headers, this.configurationService.MetricsHubPublicApiUrl +
                    "/api/metrics/report-metric", metricBrief, cancellationToken);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    // The status enum formats by name in the interpolation, so a 400 response
                    // yields the message GET_METRICS_001_SC_BadRequest; an unnamed code appears as
                    // its number.
                    throw new Exception($"GET_METRICS_001_SC_{httpResponseMessage.StatusCode}");
                }

                this.loggingService.Info("HTTP call was succesful - Report Metric", this, null);
            }
            catch (Exception ex)
            {
                // Catches this method's own status exception as well as serialization, transport
                // and cancellation errors; the bare throw keeps the original stack trace.
                this.loggingService.Info("HTTP call failed - Report Metric", ex, this, null);
                throw;
            }
        }

        /// <summary>
        /// Builds one brief per dictionary entry and sends them all in a single request; keys are
        /// unique, so each consumer id appears at most once, and an empty map still sends a PUT
        /// with an empty list.
        /// </summary>
        public async Task ReportMetricsAsync<T>(ProductType productType, Dictionary<string, T> consumerIdMetricDetailsMap, CancellationToken cancellationToken)
        {

            try
            {

                var metricBriefs = new List<MetricBrief>();

                foreach (var keyValuePair in consumerIdMetricDetailsMap)
                {
                    var metricDetailsString = JsonConvert.SerializeObject(keyValuePair.Value);
                    metricBriefs.Add(new MetricBrief(productType, keyValuePair.Key, metricDetailsString));
                }


                var headers = new Dictionary<string, string>
                {
                    { "X-Api-Key", this.configurationService.MetricsHubPublicApiPublicApiKey}
                };

                var httpResponseMessage = await this.metricsHubHttpService.
                    HandleRequest(HttpMethod.Put, headers, this.configurationService.MetricsHubPublicApiUrl +
                    "/api/metrics/report-metrics", metricBriefs, cancellationToken);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    throw new Exception($"GET_METRICS_001_SC_{httpResponseMessage.StatusCode}");
                }

                this.loggingService.Info("HTTP call was succesful - Report Metric", this, null);
            }
            catch (Exception ex)
            {
                this.loggingService.Info("HTTP call failed - Report Metric", ex, this, null);
                throw;
            }
        }


        /// <summary>
        /// The paged date-range query object is handed to the HTTP service as the payload of a GET
        /// request.
        /// </summary>
        public async Task<PagedMetricsBrief> GetMetricsAsync(GetMetricsDateRangePagedBrief getMetricDateRangePagedBrief, CancellationToken cancellationToken)
        {
            try
            {
                var headers = new Dictionary<string, string>
                {
                    { "X-Api-Key", this.configurationService.MetricsHubPublicApiPrivateApiKey}
                };

                var httpResponseMessage = await this.metricsHubHttpService.
                    HandleRequest(HttpMethod.Get, headers, this.configurationService.MetricsHubPublicApiUrl +
                    "/api/metrics/get-metrics", getMetricDateRangePagedBrief, cancellationToken);
                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    // The body is read only on success, so failed responses never reach
                    // deserialization.
                    var metricsString = await httpResponseMessage.Content.ReadAsStringAsync();
                    this.loggingService.Info("HTTP call was succesful - Get Metrcis", this, null);
                    return JsonConvert.DeserializeObject<PagedMetricsBrief>(metricsString);
                }
                else
                {
                    throw new Exception($"GET_METRICS_002_SC_{httpResponseMessage.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                this.loggingService.Info("HTTP call failed - Get Metrics", ex, this, null);
                throw;
            }
        }
    }
}
