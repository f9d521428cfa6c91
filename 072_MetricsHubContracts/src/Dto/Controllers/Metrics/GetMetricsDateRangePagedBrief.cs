/*
 * Carries a paged query for metrics of one product type between a start and end date. The
 * constructor fills every field, so a request with nothing bound still has a usable shape.
 */
using Metrics.Hub.Contracts.Services.Data;
using System;
using System.ComponentModel.DataAnnotations;

namespace Metrics.Hub.Contracts.Dto.Controllers.Metrics
{
    public class GetMetricsDateRangePagedBrief
    {
        public GetMetricsDateRangePagedBrief()
        {
            this.ProductType = ProductType.Unknown;
            // Each date takes its own UtcNow call, so EndDate can be slightly later than
            // StartDate.
            this.StartDate = DateTime.UtcNow;
            this.EndDate = DateTime.UtcNow;
            // Page counts from zero. With PageSize at one, the default asks for the first page
            // holding a single item.
            this.Page = 0;
            this.PageSize = 1;
        }

        [Required]
        public ProductType ProductType { get; set; }

        [Required]
        public DateTime StartDate { get; set; }

        [Required]
        public DateTime EndDate { get; set; }

        [Required]
        public int Page { get; set; }

        [Required]
        public int PageSize { get; set; }
    }
}
