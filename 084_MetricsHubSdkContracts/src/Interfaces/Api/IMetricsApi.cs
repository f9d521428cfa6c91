/*
 * Declares the SDK's metrics calls: report one generic payload for a consumer, report many at
 * once, or fetch a PagedMetricsBrief from a GetMetricsDateRangePagedBrief request.
 */
using Metrics.Hub.Contracts.Dto.Controllers.Metrics;
using Metrics.Hub.Contracts.Services.Data;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Metrics.Hub.Sdk.Contracts.Interfaces.Api
{
    public interface IMetricsApi
    {
        Task ReportMetricAsync<T>(ProductType productType, string consumerId, T metricDetails,
            CancellationToken cancellationToken);

        /// <summary>
        /// Keys are consumer ids, so a consumer can appear at most once per call.
        /// </summary>
        Task ReportMetricsAsync<T>(ProductType productType,
            Dictionary<string, T> consumerIdMetricDetailsMap, CancellationToken cancellationToken);

        Task<PagedMetricsBrief> GetMetricsAsync(GetMetricsDateRangePagedBrief getMetricDateRangePagedBried,
            CancellationToken cancellationToken);
    }
}
