/*
 * Builds the metrics record for one host by merging per-host VM counts from the configuration
 * store with the host's total VM count from the summary provider. GetHostDetail reads both
 * configuration dictionaries inside a single config unit of work, then asks the summary provider
 * for the total. It then calls two virtual hooks: GetPreprocessedHostDetail creates the record,
 * which subclasses can return as a richer derived type, and GetHostVersion supplies the version.
 * Last, it fills the fields common to every host type.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Vmb.SharedContracts.Data.Config;
using MoreLinq;
using Renci.SshNet;

namespace Lannoto.Providers.Metrics
{
    internal class HostDetailProvider : IMetricHostDetailProvider
    {
        protected readonly IConfig _config;
        protected readonly IVirtualMachineSummaryProvider _vmSummaryProvider;

        public HostDetailProvider(IConfig config, IVirtualMachineSummaryProvider vmSummaryProvider)
        {
            _config = config;
            _vmSummaryProvider = vmSummaryProvider;
        }

        public MetricHostDetail GetHostDetail(HostBase host)
        {
            Dictionary<string, (int CdpEnabledVms, int ReplicationEnabledVms, int GfsRetentionEnabledVms)> hostVmsMetricDetails;
            Dictionary<string, int> configuratedVms;
            using (var configUow = _config.GetConfigUow(true))
            {
                hostVmsMetricDetails = configUow.VirtualMachines.GetHostsVmMetricsDetails();
                configuratedVms      = configUow.VirtualMachines.GetConfiguratedVmsCount();
            }

            var countAll = _vmSummaryProvider.CountAll(host.ID);

            // A host with no entry in the configured-VM dictionary counts as having zero
            // configured VMs.
            if (!configuratedVms.TryGetValue(host.ID, out var configuratedVmCount))
            {
                configuratedVmCount = 0;
            }

            // The hook runs before the common fields are assigned, so these assignments overwrite
            // any value the hook set for the same properties.
            var metricHostDetail = GetPreprocessedHostDetail(host);
            metricHostDetail.Type              = host.HostType.ToString();
            metricHostDetail.Version           = GetHostVersion(host);
            metricHostDetail.VmsConfigured     = configuratedVmCount;
            // No lower bound is applied: with 10 VMs in total and 3 configured this gives 7, and
            // if configured exceeded the total the result would be negative.
            metricHostDetail.VmsUnconfigured   = countAll - configuratedVmCount;

            // When the host has no entry, the CDP, replication and GFS counts keep whatever
            // defaults the newly created record has.
            if (hostVmsMetricDetails.TryGetValue(host.ID, out var vmsOption))
            {
                metricHostDetail.CdpEnabledVms         = vmsOption.CdpEnabledVms;
                metricHostDetail.ReplicationEnabledVms = vmsOption.ReplicationEnabledVms;
                metricHostDetail.GfsRetentionEnabledVms = vmsOption.GfsRetentionEnabledVms;
            }

            return metricHostDetail;
        }

        /// <summary>
        /// Default hook returns a plain record; overrides may return a subclass carrying
        /// host-type-specific data.
        /// </summary>
        protected virtual MetricHostDetail GetPreprocessedHostDetail(HostBase host)
        {
            return new MetricHostDetail();
        }

        /// <summary>
        /// Default version is just the host's operating system type name.
        /// </summary>
        protected virtual string GetHostVersion(HostBase host)
        {
            return host.HostOperatingSystemType.ToString();
        }
    }
}
