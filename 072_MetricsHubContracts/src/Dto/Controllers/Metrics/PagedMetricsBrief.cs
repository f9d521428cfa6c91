/*
 * Holds one page of metric records and a total count across all pages, from which a caller can
 * work out the page count.
 */
using Metrics.Hub.Contracts.Services.Data;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Metrics.Hub.Contracts.Dto.Controllers.Metrics
{
    public class PagedMetricsBrief
    {
        public PagedMetricsBrief()
        {
            // Starts as an empty list rather than null, so callers can add to it or iterate it
            // without a null check.
            this.Metrics = new List<MetricBrief>();
            this.TotalMetrics = 0;
        }
        [Required]
        public List<MetricBrief> Metrics { get; set; }

        [Required]
        public long TotalMetrics { get; set; }
    }
}
