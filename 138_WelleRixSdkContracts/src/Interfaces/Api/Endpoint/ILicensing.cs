/*
 * Endpoint licensing contract that fetches the latest subscription-based license as an
 * EndpointManagerLicense payload, either blocking or Task-returning.
 */
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.EndpointApi;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint
{
    public interface ILicensing
    {
        CloudReturnResult<EndpointManagerLicense> RetrieveLatestSubscriptionBasedLicenseKey();

        Task<CloudReturnResult<EndpointManagerLicense>> RetrieveLatestSubscriptionBasedLicenseKeyAsync();
    }
}
