/*
 * Declares an internal contract that populates and returns S3 location details for metrics.
 */
using System.Collections.Generic;

namespace Lannoto.Providers.Metrics.Contracts
{
    internal interface IMetricS3Provider
    {
        void PopulateS3LocationDetails();
        List<MetricS3LocationDetail> GetS3LocationDetails();
    }
}
