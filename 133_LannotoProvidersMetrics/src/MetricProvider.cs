/*
 * Builds the VmBackup metrics payload that the base class sends on each timer tick. The
 * constructor creates one helper provider for each metric area, and all of them share the same
 * config source. GetMetrics fills in the build version, OS version and theme counters. It starts
 * the background S3 size scan, then adds chart, licensing, host, backup location, license,
 * notification and S3 data to the same payload. Host details come from a factory that picks a
 * provider by host type. A host whose provider throws is logged and left out of the payload.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Providers.Metrics.Factories;
using Lannoto.Providers.Metrics.Providers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Metrics.Hub.Contracts.Services.Data;

namespace Lannoto.Providers.Metrics
{
    /// <summary>
    /// Responsible for the top-level management of the 'metric agent'.
    /// Consumers reporting metrics from a thing that uses Metrics.Hub
    /// </summary>
    public class MetricProvider : BaseMetricProvider
    {
        private readonly IConfig _configProvider;
        private readonly IChartsProvider _chartsProvider;
        private readonly ILicensing _licensingProvider;
        private readonly IMetricS3Provider _metricS3Provider;
        private readonly MetricHostDetailProviderFactory _hostDetailProviderFactory;
        private readonly BackupLocationMetricsProvider _backupLocationMetricsProvider;
        private readonly LicenseMetricsProvider _licenseMetricsProvider;
        private readonly NotificationMetricsProvider _notificationMetricsProvider;

        public MetricProvider(
            IConfig configProvider,
            IVirtualMachineSummaryProvider vmSummaryProvider,
            IChartsProvider chartsProvider,
            ILicensing licensingProvider,
            string profileFolderPath,
            string agentId
        ) : base(agentId, profileFolderPath, ProductType.VmBackup)
        {
            _configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
            _chartsProvider = chartsProvider ?? throw new ArgumentNullException(nameof(chartsProvider));
            _licensingProvider = licensingProvider ?? throw new ArgumentNullException(nameof(licensingProvider));

            // The S3 provider is kept for the life of this object because it holds its background
            // task from PopulateS3LocationDetails until GetS3LocationDetails collects it.
            _metricS3Provider = new MetricS3Provider(_configProvider);
            _backupLocationMetricsProvider = new BackupLocationMetricsProvider(_configProvider);
            _licenseMetricsProvider = new LicenseMetricsProvider(_configProvider);
            _hostDetailProviderFactory = new MetricHostDetailProviderFactory(_configProvider, vmSummaryProvider);
            _notificationMetricsProvider = new NotificationMetricsProvider(_configProvider);
        }

        protected override IMetricPayload GetMetrics()
        {
            // The build version is the file version of the assembly that contains this code. The
            // theme counters are read at the moment the payload is built.
            var payload = new MetricPayload {
                AgentId = agentId,
                BuildVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                AgentHostOSVersion =  Common.Utils.AltEnvironment.EnvironmentInfo.Version.ToString(),
                DarkModeUsage = ThemeUsage.Instance.DarkMode,
                LightModeUsage = ThemeUsage.Instance.LightMode
            };
            // The S3 scan starts before the other queries so it runs alongside them.
            // GetS3LocationDetails, the last step in PopulateWithProviderData, waits up to thirty
            // minutes for the result.
            _metricS3Provider.PopulateS3LocationDetails();
            PopulateWithProviderData(payload);
            return payload;

        }

        private void PopulateWithProviderData(MetricPayload payload)
        {
            // Only the first chart entry from a default query is used. If the query returns no
            // entries, the two size fields keep their defaults.
            var chart = _chartsProvider.QueryDeduplicationRatioChart(new Lannoto.Contracts.Data.History.ChartQuery()).FirstOrDefault();
            var vmsForBackupLocations = _backupLocationMetricsProvider.GetAllVmsForBackupLocations();
            if (chart != null)
            {
                payload.TotalSourceSizeOfVms = chart.Original;
                payload.TotalBackupSizeOfVms = chart.Treated;
            }

            // The connection status is sent as the integer value of the customer entity type, the
            // same encoding ObsMetricProvider uses.
            payload.AgentConnectionStatus = (int)_licensingProvider.GetCustomerEntityType();
            payload.HostsDetails = GetAllHostDetails();
            payload.LicensesInfo = _licenseMetricsProvider.GetLicenseDetails();
            payload.VmsPerBackupLocationType = vmsForBackupLocations.VmsPerBackupLocationType;
            payload.LocationsPerDriveRotation = vmsForBackupLocations.LocationsPerDriveRotation;
            payload.NotificationDetails = _notificationMetricsProvider.GetNotificationDetails();
            payload.S3LocationDetails = _metricS3Provider.GetS3LocationDetails();
        }

        /// <summary>
        /// The list has one entry for each host that succeeded, so it can be shorter than the
        /// configured host list, or empty.
        /// </summary>
        private List<MetricHostDetail> GetAllHostDetails()
        {
            IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.HostBase> hosts;
            using (var uow = _configProvider.GetConfigUow(true))
            {
                hosts = uow.Hosts.GetBase();
            }

            var details = new List<MetricHostDetail>();
            foreach (var host in hosts)
            {
                // An error from the factory or from a host's provider is traced as a warning for
                // that host only, so the remaining hosts are still collected.
                try
                {
                    var provider = _hostDetailProviderFactory.Create(host.HostType);
                    var detail = provider.GetHostDetail(host);
                    details.Add(detail);
                }
                catch (Exception e)
                {
                    Common.Tracing.Tracer.Warn($"Could not retrieve host information for host type {host.HostType}", e, this);
                }
            }

            return details;
        }

        
    }
}
