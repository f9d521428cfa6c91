/*
 * Converts the cloud contract's brief authentication details into the WelleRix physical server API
 * type.
 */
using WelleRix.Contracts.Dto.PhysicalServerApi;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerAuthenticationDetailsBriefMapper
    {
        /// <summary>
        /// Returns null for null input. Otherwise it copies only AccessKey and always sets
        /// InstallationSupportsVellaRel to true, whatever the source holds.
        /// </summary>
        public static PhysicalServerAuthenticationDetails ToPhysicalServerAuthenticationDetails(
            this PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetailsBrief)
        {
            if (physicalServerAuthenticationDetailsBrief == null)
            {
                return null;
            }
            return new PhysicalServerAuthenticationDetails
            {
                AccessKey = physicalServerAuthenticationDetailsBrief.AccessKey,
                InstallationSupportsVellaRel = true
            };
        }
    }
}
