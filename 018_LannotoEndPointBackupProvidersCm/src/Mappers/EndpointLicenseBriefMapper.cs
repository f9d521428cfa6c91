/*
 * Copies an SDK endpoint license into the agent's license brief, storing the license's default
 * customer entity id as MyMspCustomerId. A null license gives null.
 */
using WelleRix.Contracts.Dto.EndpointApi;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class EndpointLicenseBriefMapper
    {
        public static PhysicalServerLicenseBrief ToEndpointLicenseBrief(
            this EndpointManagerLicense endpointManagerLicense)
        {
            return endpointManagerLicense == null ? null : new PhysicalServerLicenseBrief
                   {
                       Key = endpointManagerLicense.Key,
                       MyMspCustomerId = endpointManagerLicense.DefaultCustomerEntityId
                   };
        }
    }
}
