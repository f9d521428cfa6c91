/*
 * Declares the contract that turns one configured host into a MetricHostDetail.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Metrics.Contracts
{
    public interface IMetricHostDetailProvider
    {
        MetricHostDetail GetHostDetail(HostBase host);
    }
}
