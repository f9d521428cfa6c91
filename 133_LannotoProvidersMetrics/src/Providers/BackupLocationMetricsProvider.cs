/*
 * Counts VMs per backup location type and locations per drive-rotation pool for the VmBackup
 * payload. Each pool gets a label taken from its first location, and pools that share a label add
 * their VM counts into one entry.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Metrics.Providers
{
    internal sealed class BackupLocationMetricsProvider
    {
        private readonly IConfig _config;

        public BackupLocationMetricsProvider(IConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Both dictionaries are filled in one pass over the pools, inside a single unit of work.
        /// </summary>
        public (Dictionary<string, int> VmsPerBackupLocationType, Dictionary<string, int> LocationsPerDriveRotation) GetAllVmsForBackupLocations()
        {
            var locationsPerDriveRotation = new Dictionary<string, int>();
            var vmsPerBackupLocationType = new Dictionary<string, int>();

            using (var uow = _config.GetConfigUow(true))
            {
                foreach (var backupLocationPool in uow.BackupLocationPools.Get())
                {
                    var backupLocationType = GetBackupLocationType(backupLocationPool);
                    if (backupLocationPool.IsDriveRotation())
                    {
                        // The key is the pool ID and the value is the number of locations in that
                        // pool.
                        locationsPerDriveRotation.Add(backupLocationPool.ID, backupLocationPool.BackupLocations.Count);
                    }
                    // Labels repeat across pools. For example, two primary Local pools with 3 and
                    // 5 VMs both map to Local, giving Local = 8.
                    if (!vmsPerBackupLocationType.ContainsKey(backupLocationType))
                    {
                        vmsPerBackupLocationType.Add(backupLocationType, 0);
                    }
                    // The VM count is looked up by the pool's ID together with its primary flag.
                    vmsPerBackupLocationType[backupLocationType] += uow.VirtualMachines.GetVmsByBackupLocationPoolCount(backupLocationPool.ID,
                                                                backupLocationPool.IsPrimary);
                }
            }

            return (vmsPerBackupLocationType, locationsPerDriveRotation);
        }

        private string GetBackupLocationType(BackupLocationPool backupLocationPool) 
        {
            // Only the first location decides the label. A pool with no locations makes First
            // throw InvalidOperationException.
            var locationType = backupLocationPool.BackupLocations.First();
            var backupLocationType = "";
            switch (locationType.LocationType)
            {
                case LocationType.Cloud:
                    backupLocationType = ((CloudBackupLocation)locationType).CloudType.ToString();
                    break;
                case LocationType.S3:
                    backupLocationType = ((S3BackupLocation)locationType).S3Type.ToString();
                    break;
                case LocationType.Local:
                case LocationType.Network:
                    // A drive-rotation pool is counted under its own pool label instead of a
                    // location type name.
                    if (backupLocationPool.IsDriveRotation())
                    {
                        backupLocationType = backupLocationPool.PoolLabel;
                    }
                    else
                    {
                        backupLocationType = locationType.LocationType.ToString();
                        if (!backupLocationPool.IsPrimary)
                        {
                            // A non-primary Local pool becomes LocalOffsite, and a non-primary
                            // Network pool becomes NetworkOffsite.
                            backupLocationType += "Offsite";
                        }
                    }
                    break;
                default:
                    backupLocationType = locationType.LocationType.ToString();
                    break;

            }
            // The Immutable suffix is added after any case. For example, an immutable non-primary
            // Local location gives LocalOffsiteImmutable.
            if (locationType.IsImmutable)
            {
                backupLocationType += "Immutable";
            }

            return backupLocationType;
        }
    }
}
