/*
 * Picks the host-detail provider that matches a host type. HyperV and VMware share
 * GenericHostDetailProvider, and Proxmox gets ProxmoxMetricHostDetailProvider. Every provider
 * receives the same config and VM summary provider, and both are required at construction. Any
 * other host type raises ArgumentException.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Providers.Metrics.Providers;
using Lannoto.Store.Utils;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Metrics.Factories
{
    internal class MetricHostDetailProviderFactory
    {
        private readonly IConfig _config;
        private readonly IVirtualMachineSummaryProvider _vmSummaryProvider;
        /// <summary>
        /// Holds the built providers keyed by host type, so that repeated calls for the same type
        /// can reuse one instance.
        /// </summary>
        private readonly Dictionary<HostType, IMetricHostDetailProvider> _cache = new Dictionary<HostType, IMetricHostDetailProvider>();

        public MetricHostDetailProviderFactory(IConfig config, IVirtualMachineSummaryProvider vmSummaryProvider)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _vmSummaryProvider = vmSummaryProvider ?? throw new ArgumentNullException(nameof(vmSummaryProvider));
        }

        public IMetricHostDetailProvider Create(HostType hostType)
        {
            // The lambda only builds a provider, and GetOrAdd calls it for a key that _cache does
            // not yet hold.
            return _cache.GetOrAdd(hostType, () =>
            {
                switch (hostType)
                {
                    case HostType.HyperV:
                    case HostType.VMware:
                        return new GenericHostDetailProvider(_config, _vmSummaryProvider);

                    case HostType.Proxmox:
                        return new ProxmoxMetricHostDetailProvider(_config, _vmSummaryProvider);

                    default:
                        // Any host type not listed above, including newly added enum values, ends
                        // here.
                        throw new ArgumentException("Host not supported");
                }
            });
        }
    }
}
