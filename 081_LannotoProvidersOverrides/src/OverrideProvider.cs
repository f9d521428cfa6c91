/*
 * Builds the full set of file-backed overrides once, when the provider is constructed, and hands
 * them out as a single OverrideSettings object. Each override gets its own file path under the
 * profile's override folder parent, and the type argument chosen for it decides how its content is
 * converted: string, int? or a data type. Every instance comes from the injected factory and is
 * given back to that same factory in Dispose, so the factory owns their lifetime. No file is read
 * here; reads happen later, when callers invoke GetValue on an individual override.
 */
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Overrides;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System;
using System.IO;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.Overrides
{
    public class OverrideProvider : IOverrideProvider, IDisposable
    {
        /// <summary>
        /// Kept after construction only so that Dispose can release through the same factory that
        /// created each override.
        /// </summary>
        private readonly IOverrideFactory overrideFactory;
        private readonly OverrideSettings overrideSettings;

        /// <summary>
        /// The log provider and folder provider are used only while the settings are built and are
        /// not stored.
        /// </summary>
        public OverrideProvider(ILogProvider logProvider, IProfileFolderProvider profileFolderProvider, IOverrideFactory overrideFactory)
        {
            if (logProvider == null)
                throw new ArgumentNullException(nameof(logProvider));
            if (profileFolderProvider == null)
                throw new ArgumentNullException(nameof(profileFolderProvider));
            if (overrideFactory == null)
                throw new ArgumentNullException(nameof(overrideFactory));

            this.overrideFactory = overrideFactory;
            // Each path is Path.Combine(OverrideFolderParent, specific path); if a specific path
            // is itself rooted, Path.Combine returns it unchanged and the parent folder is
            // ignored. Nullable int types let an absent or unparsable file come back as null
            // instead of 0. The database cache override is created for ConfigCacheDatabase and
            // cast to IOverride<IConfigCacheDatabase>; if the factory's object does not implement
            // that interface, the cast throws InvalidCastException and construction fails.
            overrideSettings = new OverrideSettings()
            {
                DatabaseCacheOverride = (IOverride<IConfigCacheDatabase>)overrideFactory.CreateOverride<ConfigCacheDatabase>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.DatabaseCacheOverridePath)),
                PauseScheduler = overrideFactory.CreateOverride<string>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.PauseSchedulerOverridePath)),
                VolumeBitmapStoreOverrides = overrideFactory.CreateOverride<VolumeBitmapStoreOverrides>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.VolumeBitmapStoreOverridesPath)),
                SnapshotOverride = overrideFactory.CreateOverride<SnapshotOverride>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.SnaphotOverridePath)),
                SessionMaximumDurationMinutes = overrideFactory.CreateOverride<int?>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.SessionMaximumDurationOverridePath)),
                AllowManagedExsiAsStandalone = overrideFactory.CreateOverride<string>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.AllowManagedExsiAsStandaloneOverridePath)),
                AllowCdpOnVmware = overrideFactory.CreateOverride<string>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.AllowCdpOnVmwareOverridePath)),
                EnableCmcMonitoring = overrideFactory.CreateOverride<string>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.EnableCmcMonitoringOverridePath)),
                ApPortalStagingOverride = overrideFactory.CreateOverride<string>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.ApPortalStagingOverridePath)),
                BackupHealthMonitorDisableAbortOverride = overrideFactory.CreateOverride<string>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.BackupHealthMonitorDisableAbortOverridePath)),
                BackupHealthMonitorMaxDurationOverride = overrideFactory.CreateOverride<int?>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.BackupHealthMonitorMaxDurationOverridePath)),
                DisableBackgroundInfrastructureRefresh = overrideFactory.CreateOverride<string>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.DisableBackgroundInfrastructureRefresh)),
                SubscriptionLicensesSyncTimerOverride = overrideFactory.CreateOverride<int?>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.SubscriptionLicensesSyncTimerOverridePath)),
                ApPortalEndUserSubscriptionApiConnectionParametersOverride = overrideFactory.CreateOverride<ApPortalEndUserSubscriptionApiConnectionParameters>(logProvider, Path.Combine(profileFolderProvider.OverrideFolderParent, profileFolderProvider.ApPortalEndUserSubscriptionApiConnectionPath))
            };
        }

        /// <summary>
        /// Returns the same instance on every call, so callers share the override objects and
        /// should not expect a fresh snapshot of file contents from this method.
        /// </summary>
        public OverrideSettings GetOverrides()
        {
            return overrideSettings;
        }

        /// <summary>
        /// Releases exactly the fourteen overrides set in the constructor, in the same order. Any
        /// override added to the initializer above needs a matching Release call here, or the
        /// factory never gets it back.
        /// </summary>
        public void Dispose()
        {
            if (overrideSettings == null)
                return;
            overrideFactory.Release(overrideSettings.DatabaseCacheOverride);
            overrideFactory.Release(overrideSettings.PauseScheduler);
            overrideFactory.Release(overrideSettings.VolumeBitmapStoreOverrides);
            overrideFactory.Release(overrideSettings.SnapshotOverride);
            overrideFactory.Release(overrideSettings.SessionMaximumDurationMinutes);
            overrideFactory.Release(overrideSettings.AllowManagedExsiAsStandalone);
            overrideFactory.Release(overrideSettings.AllowCdpOnVmware);
            overrideFactory.Release(overrideSettings.EnableCmcMonitoring);
            overrideFactory.Release(overrideSettings.ApPortalStagingOverride);
            overrideFactory.Release(overrideSettings.BackupHealthMonitorDisableAbortOverride);
            overrideFactory.Release(overrideSettings.BackupHealthMonitorMaxDurationOverride);
            overrideFactory.Release(overrideSettings.DisableBackgroundInfrastructureRefresh);
            overrideFactory.Release(overrideSettings.SubscriptionLicensesSyncTimerOverride);
            // Last release, matching the last entry of the initializer.
            overrideFactory.Release(overrideSettings.ApPortalEndUserSubscriptionApiConnectionParametersOverride);
        }
    }
}
