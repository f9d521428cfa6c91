/*
 * Baas access contract covering Msp details, registration and unregistration, public key, timezone
 * and heartbeat; every call except Heartbeat comes as a blocking method and a Task-returning twin.
 */
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.Api;
using WelleRix.Contracts.Dto.BaasApi;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Baas
{
    public interface IAccess
    {
        CloudReturnResult<MspDetailsResponse> MspDetail(
            BaasAuthenticationDetails authenticationDetails);

        Task<CloudReturnResult<MspDetailsResponse>> MspDetailAsync(
            BaasAuthenticationDetails authenticationDetails);

        /// <summary>
        /// Registration yields a string payload in CloudReturnResult&lt;string&gt;.
        /// </summary>
        CloudReturnResult<string> Register(OffsiteServerInformation offsiteServerInfo);

        Task<CloudReturnResult<string>> RegisterAsync(OffsiteServerInformation offsiteServerInfo);

        CloudReturnResult Unregister();

        Task<CloudReturnResult> UnregisterAsync();

		CloudReturnResult SavePublicKey(string publicKey);

		Task<CloudReturnResult> SavePublicKeyAsync(string publicKey);

		CloudReturnResult SetTimezone(OffsiteServerTimezone timezone);
        
		Task<CloudReturnResult> SetTimezoneAsync(OffsiteServerTimezone timezone);
        
		/// <summary>
		/// Returns void with no async form, so the caller gets no outcome.
		/// </summary>
		void Heartbeat();
    }
}
