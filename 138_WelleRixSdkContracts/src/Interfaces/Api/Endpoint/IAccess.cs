/*
 * Endpoint manager access contract: Msp details, registration, public key, time zone and
 * unregistration, each blocking and Task-returning.
 */
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.EndpointApi;

using WelleRix.Sdk.Contracts.Data.Results;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint
{
    public interface IAccess
    {
        /// <summary>
        /// Only this pair and Register carry data: an EndpointManagerMspDetails and a string; the
        /// rest return plain results.
        /// </summary>
        CloudReturnResult<EndpointManagerMspDetails> GetMspDetails(
            EndpointManagerAuthenticationDetails endpointManagerAuthenticationDetails);

        Task<CloudReturnResult<EndpointManagerMspDetails>> GetMspDetailsAsync(
            EndpointManagerAuthenticationDetails endpointManagerAuthenticationDetails);

        CloudReturnResult<string> Register(EndpointManagerInformation endpointManagerInformation);

        Task<CloudReturnResult<string>> RegisterAsync(
            EndpointManagerInformation endpointManagerInformation);

        /// <summary>
        /// Named unlike Baas IAccess's SavePublicKey and SetTimezone, so code written against one
        /// does not compile against the other.
        /// </summary>
        CloudReturnResult SetPublicKey(string publicKey);

        Task<CloudReturnResult> SetPublicKeyAsync(string publicKey);

        CloudReturnResult SetTimeZone(EndpointManagerTimeZone endpointManagerTimeZone);

        Task<CloudReturnResult> SetTimeZoneAsync(EndpointManagerTimeZone endpointManagerTimeZone);

        CloudReturnResult Unregister();

        Task<CloudReturnResult> UnregisterAsync();
    }
}
