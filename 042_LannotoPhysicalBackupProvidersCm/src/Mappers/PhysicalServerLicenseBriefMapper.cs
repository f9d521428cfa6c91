/*
 * Reduces a cloud PhysicalServerLicense to the brief form used by the API; a null license maps to
 * null.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerLicenseBriefMapper
    {
        /// <summary>
        /// Converts from Cloud PhysicalServerLicense to PhysicalServerLicenseBrief
        /// </summary>
        /// <param name="physicalServerLicense">Cloud PhysicalServerLicense</param>
        /// <returns>PhysicalServerLicenseBrief</returns>
        public static PhysicalServerLicenseBrief ToPhysicalServerLicenseBrief(this PhysicalServerLicense physicalServerLicense)
        {
            if (physicalServerLicense == null)
            {
                return null;
            }

            // Key is the only field copied; every other property of the license is dropped.
            return new PhysicalServerLicenseBrief()
            {
                Key = physicalServerLicense.Key
            };
        }
    }
}
