/*
 * Declares the endpoint installation and customer encryption reply contract as seven operations,
 * each available as a synchronous CloudReturnResult method and a Task<CloudReturnResult> async
 * method with identical parameters. Four operations take only the InstructionContext. Retrieving
 * installation configuration, setting the customer encryption key and testing customer encryption
 * also pass an EndpointManager response object.
 */
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint
{
    /// <summary>
    /// Implementers must provide all fourteen members, and any pair added here needs both its forms
    /// in every implementation.
    /// </summary>
    public interface IInstallationReplies
    {
        CloudReturnResult ReplyToGenerateAndSendErrorReports(
                    InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToGenerateAndSendErrorReportsAsync(
            InstructionContext instructionContext);

        CloudReturnResult ReplyToStartInstallation(
            InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToStartInstallationAsync(
            InstructionContext instructionContext);

        /// <summary>
        /// Among the installation steps, only configuration retrieval carries a payload; starting
        /// and configuring installation send the context alone.
        /// </summary>
        CloudReturnResult ReplyToRetrieveInstallationConfiguration(
            InstructionContext instructionContext,
            EndpointManagerRetrieveInstallationConfigurationResponse retrieveInstallationConfigurationResponse);

        Task<CloudReturnResult> ReplyToRetrieveInstallationConfigurationAsync(
            InstructionContext instructionContext,
            EndpointManagerRetrieveInstallationConfigurationResponse retrieveInstallationConfigurationResponse);

        CloudReturnResult ReplyToConfigureInstallation(
            InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToConfigureInstallationAsync(
            InstructionContext instructionContext);

        /// <summary>
        /// The key-set and test replies use separate response types,
        /// EndpointManagerCustomerEncryptionKeySetResponse and
        /// EndpointManagerTestCustomerEncryptionKeyResponse, so their payloads can differ.
        /// </summary>
        CloudReturnResult ReplyToCustomerEncryptionKeySet(
            InstructionContext instructionContext,
            EndpointManagerCustomerEncryptionKeySetResponse customerEncryptionKeySetResponse);

        Task<CloudReturnResult> ReplyToCustomerEncryptionKeySetAsync(
            InstructionContext instructionContext,
            EndpointManagerCustomerEncryptionKeySetResponse customerEncryptionKeySetResponse);

        /// <summary>
        /// Sits between the key-set and test pairs but, unlike both of them, takes no payload.
        /// </summary>
        CloudReturnResult ReplyToConfigureCustomerEncryption(
            InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToConfigureCustomerEncryptionAsync(
            InstructionContext instructionContext);

        CloudReturnResult ReplyToTestCustomerEncryption(
            InstructionContext instructionContext,
            EndpointManagerTestCustomerEncryptionKeyResponse testCustomerEncryptionKeyResponse);

        Task<CloudReturnResult> ReplyToTestCustomerEncryptionAsync(
            InstructionContext instructionContext,
            EndpointManagerTestCustomerEncryptionKeyResponse testCustomerEncryptionKeyResponse);
    }
}
