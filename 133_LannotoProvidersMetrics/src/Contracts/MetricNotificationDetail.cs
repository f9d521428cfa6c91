/*
 * Carries the server address of one notification setup for metrics.
 */
namespace Lannoto.Providers.Metrics.Contracts
{
    public class MetricNotificationDetail
    {
        public string ServerAddress { get; set; }
    }
}
