using Lannoto.Contracts.Data.Licensing;

namespace Lannoto.Contracts.Data.Overrides
{
    using Lannoto.Contracts.Data.VSS;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Interfaces.Overrides;

    using Lannoto.Contracts.Data.CBT;

    public class OverrideSettings
    {
        public IOverride<IConfigCacheDatabase> DatabaseCacheOverride { get; set; }
        public IOverride<string> PauseScheduler { get; set; }
        public IOverride<VolumeBitmapStoreOverrides> VolumeBitmapStoreOverrides { get; set; }
        public IOverride<SnapshotOverride> SnapshotOverride { get; set; }

        /// <summary>
        /// Enables / Disables support for Managed ESXi host as standalone (hostd api instead of vcenter apis).
        /// </summary>
        public IOverride<string> AllowManagedExsiAsStandalone { get; set; }

        /// <summary>
        /// Allows CDP to be enabled on VMware hosts.
        /// </summary>
        public IOverride<string> AllowCdpOnVmware { get; set; }

        /// <summary>
        /// Enables / Disables monitoring of CMCs.
        /// </summary>
        public IOverride<string> EnableCmcMonitoring { get; set; }

        /// <summary>
        /// Enables the portal URIs to use the staging url
        /// </summary>
        public IOverride<string> ApPortalStagingOverride { get; set; }

        /// <summary>
        /// Disables auto-aborting backups based on backup time.
        /// </summary>
        public IOverride<string> BackupHealthMonitorDisableAbortOverride { get; set; }

        /// <summary>
        /// Overrides the maximum duration of backups in minutes. After non-disabled automatic abort override this number of minutes the backup will be aborted.
        /// </summary>
        public IOverride<int?> BackupHealthMonitorMaxDurationOverride { get; set; }

        /// <summary>
        /// Overrides the tiemr of the synchronization of the subscription licenses.
        /// </summary>
        public IOverride<int?> SubscriptionLicensesSyncTimerOverride { get; set; }

        /// <summary>
        /// Overrides the maximum duration of a session in minutes.
        /// </summary>
        public IOverride<int?> SessionMaximumDurationMinutes { get; set; }

        /// <summary>
        /// If this is set, background refreshing of infrastructure will be disabled
        /// </summary>
        public IOverride<string> DisableBackgroundInfrastructureRefresh { get; set; }

        /// <summary>
        /// Overrides the API parameters for the AP portal.
        /// </summary>
        public IOverride<ApPortalEndUserSubscriptionApiConnectionParameters> ApPortalEndUserSubscriptionApiConnectionParametersOverride { get; set; }
    }
}
