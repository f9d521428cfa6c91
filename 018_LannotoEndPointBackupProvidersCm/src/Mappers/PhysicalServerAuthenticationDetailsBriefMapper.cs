/*
 * Builds the SDK's endpoint authentication details from the agent's brief, carrying over only the
 * access key. A null brief gives null.
 */
using WelleRix.Contracts.Dto.EndpointApi;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerAuthenticationDetailsBriefMapper
    {
        public static EndpointManagerAuthenticationDetails ToEndpointAuthenticationDetails(
            this EndpointBackupAuthenticationDetailsBrief physicalServerAuthenticationDetailsBrief)
        {
            return physicalServerAuthenticationDetailsBrief == null ? null : new EndpointManagerAuthenticationDetails
           {
               AccessKey = physicalServerAuthenticationDetailsBrief.AccessKey
           };
        }
    }

}
