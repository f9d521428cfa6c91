/*
 * Converts SDK storage-statistic briefs into the agent's per-location monthly storage statistics.
 * It reuses BackupLocationTypeBriefMapper for the location type and derives whether each location
 * is primary.
 */
using System.Collections.Generic;
using WelleRix.Contracts.Dto.EndpointApi;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerStorageStatisticMapper
    {
        public static EndpointManagerStorageStatistic ToEndpointManagerStorageStatistic(
            this EndpointStorageStatisticBrief storageStatsBrief)
        {
            // A null brief gives null. LocationId is stored in its string form, and the brief's
            // location type feeds both LocationType and IsPrimaryLocation.
            return storageStatsBrief == null ? null : new EndpointManagerStorageStatistic
                       {
                           ActualSize = storageStatsBrief.ActualSize,
                           LocationDescription = storageStatsBrief.LocationDescription,
                           LocationId = storageStatsBrief.LocationId.ToString(),
                           LocationType = storageStatsBrief.LocationType.ToBackupLocationType(),
                           Month = storageStatsBrief.Month,
                           OriginalSize = storageStatsBrief.OriginalSize,
                           Year = storageStatsBrief.Year,
                           IsPrimaryLocation = storageStatsBrief.LocationType.ToIsPrimaryLocation(),
                       };
        }

        /// <summary>
        /// Every location type except OffsiteLocal counts as primary. Usb, Nas, OffsiteVirtual and
        /// even Removed give true, while OffsiteLocal gives false.
        /// </summary>
        public static bool ToIsPrimaryLocation(this BackupLocationTypeBrief backupLocationTypeBrief)
        {
            return (backupLocationTypeBrief != BackupLocationTypeBrief.OffsiteLocal);
        }

        /// <summary>
        /// A null list gives null. Null entries are dropped and the order of the rest is kept.
        /// </summary>
        public static List<EndpointManagerStorageStatistic>
            ToEndpointManagerStorageStatisticList(this List<EndpointStorageStatisticBrief> storageStatsBriefList)
        {
            if (storageStatsBriefList == null)
            {
                return null;
            }
            var result = new List<EndpointManagerStorageStatistic>();

            foreach (var batchResult in storageStatsBriefList)
            {
                if (batchResult != null)
                {
                    result.Add(batchResult.ToEndpointManagerStorageStatistic());
                }
            }

            return result;
        }

    }

}
