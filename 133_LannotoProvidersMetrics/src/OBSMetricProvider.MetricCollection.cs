/*
 * Builds the offline backup server's metric payload: build and OS version, configured account
 * count, management connection state, and details for each replication host. GetMetrics sets the
 * fixed fields first. PopulateWithProviderData then queries the management manager and opens two
 * read config units of work, one for the account count and one for the hosts and their link
 * counts.
 */
using System.Diagnostics;
using System.Reflection;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Store.Contracts;
using global::Metrics.Hub.Contracts.Services.Data;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config.Repositories;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Vmb.SharedContracts.Data;
using MoreLinq;

namespace Lannoto.Providers.Metrics
{
    public class OBSMetricProvider : BaseMetricProvider
    {
        private readonly IConfigProvider configProvider;
        private readonly IAosCmcManager aosCmcManager;

        public OBSMetricProvider(IConfigProvider configProvider, string agentId, IAosCmcManager aosCmcManager, string profileFolderPath)
            : base(agentId, profileFolderPath, ProductType.OfflineBackupServer)
        {
            this.configProvider = configProvider;
            this.aosCmcManager = aosCmcManager;
        }

        protected override IMetricPayload GetMetrics()
        {
            var payload = new OBSMetricPayload
            {
                AgentId = agentId,
                BuildVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                AgentHostOSVersion = AltEnvironment.EnvironmentInfo.Version.ToString()
            };

            PopulateWithProviderData(payload);

            return payload;
        }

        private void PopulateWithProviderData(OBSMetricPayload payload)
        {
            var mspStatus = aosCmcManager.GetCmcStatus();
            // MspDetails may be null, and GetConnectionStatus maps a null value to None.
            var mspDetails = mspStatus.MspDetails;

            using (var configUow = configProvider.GetConfigUow(true))
            {
                payload.AccountConfigured = configUow.UserAccounts.GetAccountCount();
            }
            // The enum is sent as its integer value, so reordering the CustomerEntityType members
            // changes the reported number.
            payload.AgentConnectionStatus = (int)GetConnectionStatus(mspDetails);
            payload.ReplicationHostDetails = GetAllReplicationHostDetails();
        }

        private List<MetricReplicationHostDetails> GetAllReplicationHostDetails()
        {
            List<ReplicationHost> configHosts;
            Dictionary<string, int> hostConfiguredCount;
            using (var configUow = configProvider.GetConfigUow(true))
            {
                configHosts = configUow.ReplicationHosts.Get();
                // Both reads share one unit of work, which is disposed before the loop. The loop
                // uses only the returned list and dictionary.
                hostConfiguredCount = configUow.AccountHostLinks.GetConfiguredByHostIdCount();
            }

            var metricHostDetails = new List<MetricReplicationHostDetails>();
            foreach (var host in configHosts)
            {
                // Each configured host yields exactly one entry. A host id missing from the count
                // dictionary reports 0; for example, hosts A and B with counts {A:3} give 3 and 0.
                // Version carries the operating system type, not a software version.
                var metricHostDetail = new MetricReplicationHostDetails
                {
                    Type             = host.HostType.ToString(),
                    Version          = host.HostOperatingSystemType.ToString(),
                    HostConfigured   = hostConfiguredCount.ContainsKey(host.Id) ? hostConfiguredCount[host.Id] : 0,
                };
                
                metricHostDetails.Add(metricHostDetail);
            }

            return metricHostDetails;
        }

        private CustomerEntityType GetConnectionStatus(MspDetails mspDetails)
        {
            // Null details give None. Otherwise ManagedByVellaRel true gives Managed and false
            // gives Unmanaged.
            return mspDetails == null ? CustomerEntityType.None : mspDetails.ManagedByVellaRel ? CustomerEntityType.Managed : CustomerEntityType.Unmanaged;
        }
    }
}
