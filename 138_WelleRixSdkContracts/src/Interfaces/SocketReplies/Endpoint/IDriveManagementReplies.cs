/*
 * Declares the endpoint directory and drive reply contract as three operations. Each is a
 * synchronous CloudReturnResult method paired with a Task<CloudReturnResult> async method, and
 * both take the InstructionContext and an EndpointManager response object.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint
{
    /// <summary>
    /// Has the same name as the Baas interface but is a distinct type in another namespace with
    /// different members, so implementing one does not satisfy the other.
    /// </summary>
    public interface IDriveManagementReplies
    {
        CloudReturnResult ReplyToCreateDirectory(
            InstructionContext instructionContext,
            EndpointManagerCreateDirectoryResponse createDirectoryResponse);

        Task<CloudReturnResult> ReplyToCreateDirectoryAsync(
            InstructionContext instructionContext,
            EndpointManagerCreateDirectoryResponse createDirectoryResponse);

        /// <summary>
        /// Retrieved directory data reaches the implementer as a response argument, and the return
        /// value is only a CloudReturnResult.
        /// </summary>
        CloudReturnResult ReplyToRetrieveDirectoryList(
            InstructionContext instructionContext,
            EndpointManagerRetrieveDirectoryListResponse retrieveDirectoryListResponse);

        Task<CloudReturnResult> ReplyToRetrieveDirectoryListAsync(
            InstructionContext instructionContext,
            EndpointManagerRetrieveDirectoryListResponse retrieveDirectoryListResponse);

        CloudReturnResult ReplyToRetrieveDriveList(
            InstructionContext instructionContext,
            EndpointManagerRetrieveDriveListResponse retrieveDriveListResponse);

        Task<CloudReturnResult> ReplyToRetrieveDriveListAsync(
            InstructionContext instructionContext,
            EndpointManagerRetrieveDriveListResponse retrieveDriveListResponse);
    }
}
