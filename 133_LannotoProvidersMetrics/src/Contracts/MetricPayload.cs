/*
 * Defines the main metric payload, which extends the common IMetricPayload fields with VM size
 * totals, UI theme usage counters, licenses, per-host details, backup location counts, S3
 * locations and notification settings. It is a plain settable data holder, and every list and
 * dictionary stays null unless a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Metrics.Contracts
{
    public class MetricPayload: IMetricPayload
    {
        public string AgentId { get; set; }
        public string BuildVersion { get; set; }
        public string AgentHostOSVersion { get; set; }
        public int AgentConnectionStatus { get; set; }
        public long TotalSourceSizeOfVms { get; set; }
        public long TotalBackupSizeOfVms { get; set; }
        /// <summary>
        /// Theme usage counters are unsigned 64-bit, while the size totals above are signed long.
        /// </summary>
        public UInt64 DarkModeUsage { get; set; }
        public UInt64 LightModeUsage { get; set; }
        public List<MetricLicenseDetails> LicensesInfo { get; set; }
        public List<MetricHostDetail> HostsDetails { get; set; }

        /// <summary>
        /// Both dictionaries map a category name to a count.
        /// </summary>
        public Dictionary<string, int> VmsPerBackupLocationType { get; set; }
        public Dictionary<string, int> LocationsPerDriveRotation { get; set; }
        public List<MetricS3LocationDetail> S3LocationDetails { get; set; }
        public List<MetricNotificationDetail> NotificationDetails { get; set; }
    }
}
