/*
 * Picks the cleanup parallelism for a backup location type's storage medium: one method for
 * deleting blocks and one for deleting files. Both map the location through GetStorageMedium and
 * return the Azure or S3 option. Any other medium throws NotSupportedException, so a new medium
 * needs a case in both methods.
 */
using Lannoto.Store.Contracts.OptionSupport;
using System;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public static class RetentionCleanupOptionsExtensions
    {
        public static int GetDeleteBlocksDegreeOfParallelism(this IRetentionCleanupOptions options, BackupLocationType locationType)
        {
            // Example: a location whose medium is S3 returns S3DeleteBlocksDegreeOfParallelism,
            // which RetentionCleanupOptions sets to 16 by default.
            switch (locationType.GetStorageMedium())
            {
                case StorageMedium.Azure:
                    return options.AzureDeleteBlocksDegreeOfParallelism;
                case StorageMedium.S3:
                    return options.S3DeleteBlocksDegreeOfParallelism;
                default:
                    throw new NotSupportedException($"Backup location type {locationType} not supported");
            }
        }

        public static int GetDeleteFilesDegreeOfParallelism(this IRetentionCleanupOptions options, BackupLocationType locationType)
        {
            switch (locationType.GetStorageMedium())
            {
                case StorageMedium.Azure:
                    return options.AzureDeleteFilesDegreeOfParallelism;
                case StorageMedium.S3:
                    return options.S3DeleteFilesDegreeOfParallelism;
                default:
                    throw new NotSupportedException($"Backup location type {locationType} not supported");
            }
        }
    }
}
