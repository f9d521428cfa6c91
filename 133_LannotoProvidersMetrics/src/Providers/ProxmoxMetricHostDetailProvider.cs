/*
 * Host-detail provider for Proxmox hosts. The version is the release reported by an environment
 * that the factory creates for the host. Enrich adds VM counts grouped by storage tag. Each of the
 * two steps opens and disposes its own environment. Failures are traced and then rethrown, so
 * MetricProvider drops that host from the payload.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Providers.Metrics.Factories;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Common.Tracing;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Metrics.Providers
{
    internal class ProxmoxMetricHostDetailProvider : HostDetailProvider<ProxmoxMetricHostDetail>
    {
        private readonly IProxmoxEnvironmentFactory _envFactory;

        /// <summary>
        /// This constructor uses the SSH-based environment factory. The other overload accepts any
        /// factory.
        /// </summary>
        public ProxmoxMetricHostDetailProvider(IConfig config, IVirtualMachineSummaryProvider vmSummaryProvider)
            : this(config, vmSummaryProvider, new SshProxmoxEnvironmentFactory())
        {
        }

        public ProxmoxMetricHostDetailProvider(
            IConfig config,
            IVirtualMachineSummaryProvider vmSummaryProvider,
            IProxmoxEnvironmentFactory envFactory
        ) : base(config, vmSummaryProvider)
        {
            _envFactory = envFactory ?? throw new ArgumentNullException(nameof(envFactory));
        }

        protected override string GetHostVersion(HostBase host)
        {
            try
            {
                using (var env = _envFactory.Create(host))
                {
                    return env.GetReleaseVersion();
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Could not get Proxmox host version", e, this);
                throw;
            }
        }

        protected override void Enrich(ProxmoxMetricHostDetail detail, HostBase host) 
        {
            try
            {
                using (var env = _envFactory.Create(host))
                {
                    var resources = env.GetStorageResources(host);

                    Dictionary<string, int> vmsPerStorageType = new Dictionary<string, int>();
                    // Storages with no VMs are left out, and storages that share a tag are summed.
                    // For example, two storages tagged ssd with 2 and 3 VMs give ssd = 5. Counts
                    // are distinct within each storage only, so a VM on two storages with the same
                    // tag counts twice.
                    foreach (var (storageType, storageName, storageTag) in resources)
                    {
                        var vmsCount = env.GetDistinctVmCountForStorage(storageType, storageName);
                        if (vmsCount > 0)
                        {
                            vmsPerStorageType[storageTag] = vmsPerStorageType.TryGetValue(storageTag, out var v) ? v + vmsCount : vmsCount;
                        }
                    }

                    detail.VmsPerStorageType = vmsPerStorageType;
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Could not get Proxmox storage metrics", e, this);
                throw;
            }
        }
    }
}
