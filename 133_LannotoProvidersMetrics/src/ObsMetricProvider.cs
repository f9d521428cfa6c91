/*
 * Builds the payload for the offsite backup server product, which the base class timer sends.
 * GetMetrics sets the agent id, build version and OS version. PopulateWithProviderData then adds
 * the configured account count, a connection status derived from the CMC status's MSP details, and
 * one entry per replication host. Unlike MetricProvider, this payload has no theme counters, host
 * details or S3 data.
 */
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Providers.Metrics.Providers;
using System;
using System.Diagnostics;
using System.Reflection;
using Metrics.Hub.Contracts.Services.Data;

namespace Lannoto.Providers.Metrics
{
    public class ObsMetricProvider : BaseMetricProvider
    {
        private readonly IAosCmcManager _aosCmcManager;
        private readonly ObsAccountMetricsProvider _accountMetricsProvider;
        private readonly ReplicationHostMetricsProvider _replicationHostMetricsProvider;
        private readonly ObsConnectionStatusProvider _connectionStatusProvider;
        public ObsMetricProvider(
            IConfigProvider configProvider,
            string agentId,
            IAosCmcManager aosCmcManager,
            string profileFolderPath
        ) : base(agentId, profileFolderPath, ProductType.OffsiteBackupServer)
        {
            _aosCmcManager = aosCmcManager;

            _accountMetricsProvider = new ObsAccountMetricsProvider(configProvider);
            _replicationHostMetricsProvider = new ReplicationHostMetricsProvider(configProvider);
            // The connection status provider keeps no state, so one instance serves every report.
            _connectionStatusProvider = new ObsConnectionStatusProvider();
        }

        protected override IMetricPayload GetMetrics() 
        {
            var payload = new OBSMetricPayload 
            { 
                AgentId = agentId,
                BuildVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                AgentHostOSVersion = Common.Utils.AltEnvironment.EnvironmentInfo.Version.ToString()
            };
            PopulateWithProviderData(payload);
            return payload;
                
        }

        private void PopulateWithProviderData(OBSMetricPayload payload)
        {
            // Null MSP details map to Unmanaged, and a false managed flag maps to DirectCustomer.
            // Any other value maps to MspCustomer. The enum's integer value goes into
            // AgentConnectionStatus.
            var mspDetails = _aosCmcManager.GetCmcStatus().MspDetails;
            payload.AccountConfigured = _accountMetricsProvider.GetConfiguredAccountCount();
            payload.AgentConnectionStatus = (int)_connectionStatusProvider.Map(mspDetails);
            payload.ReplicationHostDetails = _replicationHostMetricsProvider.GetAllReplicationHostDetails();
        }
    }


}
