/*
 * Copies a free-space alert from the API brief form into the cloud contract
 * PhysicalServerFreeSpaceAlert, field for field: location id and name plus free and total drive
 * space. A null brief returns null. No values are converted or checked, so a free space larger
 * than the total passes through unchanged.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerFreeSpaceAlertBriefMapper
    {
        /// <summary>
        /// Converts from PhysicalServerFreeSpaceAlertBrief to Cloud PhysicalServerFreeSpaceAlert
        /// </summary>
        /// <param name="physicalServerFreeSpaceAlertBrief">PhysicalServerFreeSpaceAlertBrief</param>
        /// <returns>Cloud PhysicalServerFreeSpaceAlert</returns>
        public static PhysicalServerFreeSpaceAlert ToPhysicalServerFreeSpaceAlert(this PhysicalServerFreeSpaceAlertBrief physicalServerFreeSpaceAlertBrief)
        {
            if (physicalServerFreeSpaceAlertBrief == null)
            {
                return null;
            }

            // Drive-space values are copied as received, with no unit conversion.
            return new PhysicalServerFreeSpaceAlert()
            {
                LocationId = physicalServerFreeSpaceAlertBrief.LocationId,
                LocationName = physicalServerFreeSpaceAlertBrief.LocationName,
                FreeDriveSpace = physicalServerFreeSpaceAlertBrief.FreeDriveSpace,
                TotalDriveSpace = physicalServerFreeSpaceAlertBrief.TotalDriveSpace
            };
        }
    }
}
