/*
 * Describes one metric record: the product it belongs to, the consumer that produced it, its
 * details text and an optional timestamp.
 */
using Metrics.Hub.Contracts.Services.Data;
using System;
using System.ComponentModel.DataAnnotations;

namespace Metrics.Hub.Contracts.Dto.Controllers.Metrics
{
    public class MetricBrief
    {
        /// <summary>
        /// Sets the three required fields, while Timestamp stays null unless assigned afterwards.
        /// </summary>
        public MetricBrief(ProductType productType, string consumerId, string metricDetails)
        {
            this.ProductType = productType;
            this.ConsumerId = consumerId;
            this.MetricDetails = metricDetails;
		}
        [Required]
        public string ConsumerId { get; set; }
        
        [Required]
        public ProductType ProductType { get; set; }

        [Required]
        public string MetricDetails { get; set; }

        /// <summary>
        /// Nullable, so a record may carry no time at all.
        /// </summary>
        public DateTime? Timestamp { get; set; }
    }
}
