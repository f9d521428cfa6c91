using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Metrics.Providers
{
    /// <summary>
    /// Responsible for retrieving host details for all configured Agent hosts.
    /// </summary>
    /// <remarks>
    /// This implementation uses the Template Method design pattern. It defines
    /// the key steps for retrieving host details and declares some steps as 
    /// abstract methods, which means that subclasses are responsible for defining
    /// how the abstract methods should be implemented.
    /// </remarks>
    internal abstract class HostDetailProvider<TDetail> : IMetricHostDetailProvider
        where TDetail : MetricHostDetail, new()
    {
         private readonly IConfig _config;
         private readonly IVirtualMachineSummaryProvider _vmSummaryProvider;
         
         protected abstract string GetHostVersion(HostBase host);
         protected abstract void Enrich(TDetail detail, HostBase host);

         protected HostDetailProvider(IConfig config, IVirtualMachineSummaryProvider vmSummaryProvider)
         {
             _config = config ?? throw new ArgumentNullException(nameof(config));
             _vmSummaryProvider = vmSummaryProvider ?? throw new ArgumentNullException(nameof(vmSummaryProvider));
         }

         /// <summary>
         /// Fixed order: the version is read first, then the common VM counts, then the
         /// subclass-specific data. An exception at any step bubbles up to the caller, which drops
         /// the host.
         /// </summary>
         public MetricHostDetail GetHostDetail(HostBase host)
         {
            var detail = new TDetail
            {
                Type = host.HostType.ToString(),
                Version = GetHostVersion(host)
            };

            PopulateCommonMetrics(detail, host);

            Enrich(detail, host);

            return detail;
         } 

        /// <summary>
        /// Both dictionaries cover all hosts and are reloaded for every host, so the cost grows
        /// with the number of hosts.
        /// </summary>
        private void PopulateCommonMetrics(TDetail detail, HostBase host) 
        {
            // properties related to VMs on a per-host level
            (int CdpCount, int ReplicationCount, int GFSCount) vmMetricsForHost;
            Dictionary<string, (int, int, int)> hostsVmMetricsDetails;
            Dictionary<string, int> hostsVmConfigurationDetails;

            using (var uow = _config.GetConfigUow(true))
            {
                hostsVmMetricsDetails = uow.VirtualMachines.GetHostsVmMetricsDetails();
                hostsVmConfigurationDetails = uow.VirtualMachines.GetConfiguratedVmsCount();
            }

            int totalHostVmsCount = _vmSummaryProvider.CountAll(host.ID);
            hostsVmConfigurationDetails.TryGetValue(host.ID, out int hostVmsConfiguredCount);

            detail.VmsConfigured = hostVmsConfiguredCount;
            // Clamped at zero because the live count and the configured count come from different
            // sources. For example, 5 live and 7 configured gives 0, not -2.
            detail.VmsUnconfigured = Math.Max(0, totalHostVmsCount - hostVmsConfiguredCount);

            // A host that is missing from the metrics dictionary keeps zero for the CDP,
            // replication and GFS counts.
            if (hostsVmMetricsDetails.TryGetValue(host.ID, out vmMetricsForHost))
            {
                detail.CdpEnabledVms = vmMetricsForHost.CdpCount;
                detail.ReplicationEnabledVms = vmMetricsForHost.ReplicationCount;
                detail.GfsRetentionEnabledVms = vmMetricsForHost.GFSCount;
            }
        }
    }
}
