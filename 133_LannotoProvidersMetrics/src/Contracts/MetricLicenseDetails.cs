/*
 * Carries one license's type and SMA status for the metric payload.
 */
using System;

namespace Lannoto.Providers.Metrics.Contracts
{
    public class MetricLicenseDetails
    {
        public string Type { get; set; }
        public string SmaStatus { get; set; }
    }
}
