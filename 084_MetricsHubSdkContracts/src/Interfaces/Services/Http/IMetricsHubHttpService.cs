/*
 * Sends one HTTP request with the given method, headers, URL and reference-type body, and returns
 * the raw response to the caller.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Metrics.Hub.Sdk.Contracts.Interfaces.Services.Http
{
    public interface IMetricsHubHttpService
    {
        Task<HttpResponseMessage> HandleRequest<T>(HttpMethod httpMethod,
            Dictionary<string, string> httpRequestHeaders, string url, T data, CancellationToken cancellationToken)
            where T : class;
    }
}
