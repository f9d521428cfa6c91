/*
 * Host-detail provider that reports a host's operating system type as its version and adds no
 * fields of its own. Its output holds only the type, version and common VM counts that the base
 * class fills in.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Metrics.Providers
{
    internal sealed class GenericHostDetailProvider : HostDetailProvider<MetricHostDetail>
    {
        public GenericHostDetailProvider(IConfig config, IVirtualMachineSummaryProvider vmSummaryProvider) 
            : base(config, vmSummaryProvider) 
        {
        }

        protected override string GetHostVersion(HostBase host)
        {
            return host.HostOperatingSystemType.ToString();
        }

        protected override void Enrich(MetricHostDetail detail, HostBase host) {}
    }
}
