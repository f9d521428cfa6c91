/*
 * Declares the agent-side access calls of the VM backup API. Each call comes as a pair: a blocking
 * method and a Task-returning twin that take the same arguments and yield the same
 * CloudReturnResult type. Connection testing, registration and MSP detail lookup all take an
 * AgentInformation. Unregister takes nothing, so the caller supplies no identity when it is
 * called.
 */
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.AgentApi.Access;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup
{
    public interface IAccess
    {
        CloudReturnResult<AgentAuthenticationResponse> TestConnection(AgentInformation agentInformation);

        Task<CloudReturnResult<AgentAuthenticationResponse>> TestConnectionAsync(AgentInformation agentInformation);

        CloudReturnResult<ApiInformationResponse> GetMinimumSupportedVersion(string clientVersion);

        Task<CloudReturnResult<ApiInformationResponse>> GetMinimumSupportedVersionAsync(string clientVersion);

        CloudReturnResult SetTimeZone(AgentTimezone agentTimezone);

        Task<CloudReturnResult> SetTimeZoneAsync(AgentTimezone agentTimezone);

        /// <summary>
        /// The key is passed as a plain string, and the interface sets no format for it.
        /// </summary>
        CloudReturnResult SetPublicKey(string publicKey);

        Task<CloudReturnResult> SetPublicKeyAsync(string publicKey);

        CloudReturnResult<AgentAuthenticationResponse> Register(AgentInformation agentInformation);

        Task<CloudReturnResult<AgentAuthenticationResponse>> RegisterAsync(AgentInformation agentInformation);

        CloudReturnResult Unregister();

        Task<CloudReturnResult> UnregisterAsync();

        CloudReturnResult<AgentMspDetailsResponse> GetMspDetails(AgentInformation agentInformation);

        Task<CloudReturnResult<AgentMspDetailsResponse>> GetMspDetailsAsync(AgentInformation agentInformation);
    }
}
