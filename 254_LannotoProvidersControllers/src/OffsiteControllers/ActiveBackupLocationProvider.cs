/*
 * Picks the backup location that an offsite copy or replication job writes to, and rewrites local
 * drive locations as locations the host can reach over the network. Create builds an instance from
 * the job's preloaded config and copy parameters. TargetBackupLocationPool lazily finds the
 * secondary pool with the requested ID, and ActiveTargetBackupLocation lazily resolves either the
 * override or that pool's active location. ConvertLocalSharedLocationsToNetworkLocations changes
 * the override, the primary pool and the target pool in place, and records each shared network
 * location against its original local one for TryGetUnsharedLocation. Once
 * ActiveTargetBackupLocation has a value, it is not recomputed after a later conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using PreloadedConfig = Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using OffsiteCopyParameters = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.OffsiteCopyParameters;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DriveSharing;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Common.Tracing;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    public class ActiveBackupLocationProvider
    {
        private readonly IProviderFactory providerFactory;
        private readonly string hostId;
        private readonly HostType hostType;
        private readonly HostOperatingSystemType hostOperatingSystem;
        private readonly string hostAddress;
        private readonly IDriveSharing driveSharing;
        private readonly ILogProvider logger;

        private BackupLocationPool targetBackupLocationPool;
        private BackupLocation activeTargetBackupLocation;
        private readonly List<BackupLocationPool> secondaryRepositoryPools;
        private readonly string backupLocationPoolId;
        private BackupLocation backupLocationOverride;
        private readonly BackupLocationPool primaryRepositoryPool;
        private readonly bool isPrimary;

        /// <summary>
        /// Maps each shared network location back to the local location it came from. Only
        /// NetworkBackupLocation results are recorded, and the first mapping for a key is kept.
        /// </summary>
        private readonly Dictionary<BackupLocation, BackupLocation> backupLocationsUnshared =
            new Dictionary<BackupLocation, BackupLocation>();

        #region Factory

        /// <summary>
        /// Only OffsiteBackup and ReplicateFromPrimary jobs are accepted; any other operation type
        /// throws NotSupportedException.
        /// </summary>
        public static ActiveBackupLocationProvider Create(IProviderFactory providerFactory, Job job, IDriveSharing driveSharing, ILogProvider logger)
        {
            if (job.JobType.OperationType == JobOperationType.OffsiteBackup ||
                job.JobType.OperationType == JobOperationType.ReplicateFromPrimary)
            {
                // Both casts throw InvalidCastException if the job carries config or parameters of
                // another type.
                var preloadedConfig = (PreloadedConfig.OffsiteCopyPreloadedConfig) job.PreloadedConfig;
                var parameters = (OffsiteCopyParameters)job.OperationParameters;
                return new ActiveBackupLocationProvider(
                    providerFactory,
                    job.HostId,
                    job.HostType, 
                    job.HostOperatingSystem, 
                    preloadedConfig.HostMachine.HostAddress,
                    preloadedConfig.SecondaryRepositoryPools,
                    parameters.OffsiteBackupLocationPoolId,
                    parameters.OffsiteLocationOverride,
                    preloadedConfig.PrimaryRepositoryPool, 
                    false,
                    driveSharing, 
                    logger);


            }
            throw new NotSupportedException($"OperationType {job.JobType.OperationType} is not supported");
        }

        #endregion Factory

        public ActiveBackupLocationProvider(
            IProviderFactory providerFactory,
            string hostId,
            HostType hostType,
            HostOperatingSystemType hostOperatingSystem,
            string hostAddress,
            List<BackupLocationPool> secondaryRepositoryPools,
            string backupLocationPoolId, 
            BackupLocation backupLocationOverride,
            BackupLocationPool primaryRepositoryPool,
            bool isPrimary,
            IDriveSharing driveSharing, 
            ILogProvider logger)
        {
            this.providerFactory = providerFactory;
            this.hostId = hostId;
            this.hostType = hostType;
            this.hostOperatingSystem = hostOperatingSystem;
            this.hostAddress = hostAddress;
            this.secondaryRepositoryPools = secondaryRepositoryPools;
            this.backupLocationPoolId = backupLocationPoolId;
            this.backupLocationOverride = backupLocationOverride;
            this.primaryRepositoryPool = primaryRepositoryPool;
            this.isPrimary = isPrimary;
            this.driveSharing = driveSharing;
            this.logger = logger;
        }

        public BackupLocation GetActiveLocation(BackupLocationPool backupLocationPool)
        {
            if (backupLocationPool == null) throw new ArgumentNullException(nameof(backupLocationPool));
            // Active-location selection is delegated to the factory's pool manager.
            return providerFactory.BackupLocationPoolManager.GetActiveLocation(backupLocationPool);
        }

        public BackupLocationPool TargetBackupLocationPool
        {
            get
            {
                // The lookup runs only while no pool is cached. If the pool ID is null or empty,
                // or there are no secondary pools, the result stays null and the check runs again
                // on the next read.
                if (targetBackupLocationPool == null && !String.IsNullOrEmpty(backupLocationPoolId) && secondaryRepositoryPools != null)
                {
                    var backupLocationPoolTheCopySystemChose = secondaryRepositoryPools
                        .Where(x => x.ID.Equals(backupLocationPoolId, StringComparison.OrdinalIgnoreCase)).ToArray();
                    // First throws InvalidOperationException when no secondary pool has the
                    // requested ID. When several match, the first is used and all of them are
                    // traced as candidates.
                    targetBackupLocationPool = backupLocationPoolTheCopySystemChose.First();
                    Tracer.Info($"Offsite backup location pool: {backupLocationPoolId}",
                        new Dictionary<string, object>
                        {
                            {"Selected Target Pool", targetBackupLocationPool.ID},
                            { "Candidates", backupLocationPoolTheCopySystemChose.Select(c => c.ID)}
                        }, this);
                }

                return targetBackupLocationPool;
            }
        }

        public BackupLocation ActiveTargetBackupLocation
        {
            get
            {
                if (activeTargetBackupLocation == null)
                {
                    // An override takes precedence over pool selection, so no target pool is
                    // needed when one is set.
                    if (backupLocationOverride == null)
                    {
                        var activeTargetBackupLocationPool = TargetBackupLocationPool;

                        if (activeTargetBackupLocationPool == null)
                        {
                            // Raised when no target pool can be resolved, either because no pool
                            // ID was given or because there are no secondary pools.
                            throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_064");
                        }
                        activeTargetBackupLocation = GetActiveLocation(activeTargetBackupLocationPool);
                    }
                    else
                    {
                        //Locations that are not in pools are used as is, e.g. vmb locations
                        activeTargetBackupLocation = backupLocationOverride;
                    }
                }

                return activeTargetBackupLocation;
            }
        }

        private BackupLocation PerformSharingIfNecessaryAndGetAccessibleLocation(LocalBackupLocation localBackupLocation)
            => driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(localBackupLocation, hostType, hostOperatingSystem, hostId, hostAddress, isPrimary, false);


        public void ConvertLocalSharedLocationsToNetworkLocations()
        {
            // The override is converted first. It is not recorded in backupLocationsUnshared, so
            // TryGetUnsharedLocation cannot map it back.
            var localBackupLocation = backupLocationOverride as LocalBackupLocation;
            if (localBackupLocation != null)
            {
                var accessibleLocation = PerformSharingIfNecessaryAndGetAccessibleLocation(localBackupLocation);
                backupLocationOverride = accessibleLocation;
            }

            // The primary pool is required even when an override is set; a null pool stops the
            // conversion after the override has been changed.
            if (primaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_064");
            }

            var convertedBackupLocations = new List<BackupLocation>();
            foreach (var originalLocation in primaryRepositoryPool.BackupLocations)
            {
                var localLocation = originalLocation as LocalBackupLocation;
                if (localLocation != null)
                {
                    var convertedLocation = PerformSharingIfNecessaryAndGetAccessibleLocation(localLocation);
                    // The ContainsKey check avoids the ArgumentException that Add would throw when
                    // two drives convert to an equal network location.
                    if (convertedLocation is NetworkBackupLocation && !backupLocationsUnshared.ContainsKey(convertedLocation)) backupLocationsUnshared.Add(convertedLocation, originalLocation);
                    convertedBackupLocations.Add(convertedLocation);
                }
                else
                    convertedBackupLocations.Add(originalLocation);
            }

            // The list is replaced in place, so any other holder of this pool object sees the
            // converted locations.
            primaryRepositoryPool.BackupLocations.Clear();
            primaryRepositoryPool.BackupLocations.AddRange(convertedBackupLocations);

            // The target pool is converted last, after the override and the primary pool.
            ConvertTargetBackupLocationPoolToNetworkLocations();
        }

        private void ConvertTargetBackupLocationPoolToNetworkLocations()
        {
            // Reading the property here can trigger the lazy pool lookup, including its
            // InvalidOperationException when the ID matches nothing.
            if (TargetBackupLocationPool == null)
            {
                Tracer.Info("TargetBackupLocationPool not initialized. Nothing to convert", this);
                return;
            }

            var networkBackupLocations = new List<BackupLocation>();
            foreach (var backupLocation in TargetBackupLocationPool.BackupLocations)
            {
                // Each location is converted inside its own try, so a failing drive is left out
                // and the others are still kept.
                try
                {
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation == null)
                    {
                        networkBackupLocations.Add(backupLocation);
                    }
                    else
                    {
                        var accessibleLocation = PerformSharingIfNecessaryAndGetAccessibleLocation(localBackupLocation);
                        if (accessibleLocation is NetworkBackupLocation && !backupLocationsUnshared.ContainsKey(accessibleLocation))
                            backupLocationsUnshared.Add(accessibleLocation, backupLocation);
                        networkBackupLocations.Add(accessibleLocation);
                    }
                }
                catch (Exception exception)
                {
                    Tracer.Warn(
                        "Failed to convert a shared offsite physical drive in drive rotation to a network location.  If there are other drives in the rotation then these will be used.  If there is only one then the operation will fail.",
                        exception, this);
                }
            }

            TargetBackupLocationPool.BackupLocations.Clear();
            TargetBackupLocationPool.BackupLocations.AddRange(networkBackupLocations);

            // Throws when every location failed to convert, and also when the pool had no
            // locations to begin with.
            if (!TargetBackupLocationPool.BackupLocations.Any())
            {
                Tracer.Error("Drive must be shared in order for the host to access it", this);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_001");
            }
        }

        public bool TryGetUnsharedLocation(BackupLocation sharedLocation, out BackupLocation unsharedLocation)
        {
            // Returns false and a null out value for any location that was not recorded during
            // conversion.
            return backupLocationsUnshared.TryGetValue(sharedLocation, out unsharedLocation);
        }

        public BackupLocation TryGetUnsharedLocation(BackupLocation sharedLocation)
        {
            // Falls back to the input, so a location that was never converted is returned
            // unchanged.
            return backupLocationsUnshared.TryGetValue(sharedLocation, out var unsharedLocation) ? unsharedLocation : sharedLocation;
        }
    }
}
