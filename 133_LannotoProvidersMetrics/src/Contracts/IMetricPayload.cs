/*
 * Lists the identity and status fields that every metric payload type exposes.
 */
namespace Lannoto.Providers.Metrics.Contracts
{
    public interface IMetricPayload
    {
        string AgentId { get; }
        string BuildVersion { get; }
        string AgentHostOSVersion { get; }
        int AgentConnectionStatus { get; }
    }
}
