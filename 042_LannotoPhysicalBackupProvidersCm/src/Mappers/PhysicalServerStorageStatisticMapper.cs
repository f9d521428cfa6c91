/*
 * Converts storage-statistic briefs from the platform API into the local
 * PhysicalServerStorageStatistic contract, either one item or a whole list. Null input maps to
 * null. The list form drops null entries, so its output can be shorter than its input. The
 * location type and the primary-location flag are both derived from the brief's LocationType.
 */
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerStorageStatisticMapper
    {
        public static PhysicalServerStorageStatistic ToPhysicalServerStorageStatistic( this PhysicalServerStorageStatisticBrief storageStatsBrief)
        {
            if (storageStatsBrief == null)
            {
                return null;
            }

            // LocationId is turned into its string form. Every location type except BackupAgent is
            // marked as the primary location.
            return new PhysicalServerStorageStatistic()
            {
                ActualSize = storageStatsBrief.ActualSize,
                LocationDescription = storageStatsBrief.LocationDescription,
                LocationId = storageStatsBrief.LocationId.ToString(),
                LocationType = storageStatsBrief.LocationType.ToBackupLocationType(),
                Month = storageStatsBrief.Month,
                OriginalSize = storageStatsBrief.OriginalSize,
                Year = storageStatsBrief.Year,
                IsPrimaryLocation = storageStatsBrief.LocationType.ToIsPrimaryLocation()
            };
        }

        /// <summary>
        /// Only BackupAgent is non-primary; any other enum value returns true.
        /// </summary>
        public static bool ToIsPrimaryLocation(this BackupLocationTypeBrief backupLocationTypeBrief)
        {
            if (backupLocationTypeBrief == BackupLocationTypeBrief.BackupAgent)
            {
                return false;
            }

            return true;
        }

        public static List<PhysicalServerStorageStatistic> ToPhysicalServerStorageStatisticList( this List<PhysicalServerStorageStatisticBrief> storageStatsBriefList)
        {
            if (storageStatsBriefList == null)
            {
                return null;
            }

            List<PhysicalServerStorageStatistic> physicalServerStorageStatistics = new List<PhysicalServerStorageStatistic>();

            // Null elements are skipped rather than mapped. Otherwise the single-item mapper would
            // return null for them and a null entry would be added.
            foreach (var storageStatsBrief in storageStatsBriefList)
            {
                if (storageStatsBrief != null)
                {
                    physicalServerStorageStatistics.Add(storageStatsBrief.ToPhysicalServerStorageStatistic());
                }
            }

            return physicalServerStorageStatistics;
        }
    }
}
