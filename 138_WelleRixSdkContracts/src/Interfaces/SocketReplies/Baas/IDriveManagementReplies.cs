/*
 * Declares the Baas drive and folder reply contract as three operations. Each operation comes as a
 * synchronous method returning CloudReturnResult and an async twin returning
 * Task<CloudReturnResult>, and both take the same two parameters: the InstructionContext first,
 * then a response object.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas
{
    /// <summary>
    /// Shares its name with the Endpoint namespace interface, so code that imports both namespaces
    /// must qualify which one it means.
    /// </summary>
    public interface IDriveManagementReplies
    {
        CloudReturnResult ReplyToDirectoryList(
            InstructionContext instructionContext,
            DirectoryListResponse directoryListResponse);

        Task<CloudReturnResult> ReplyToDirectoryListAsync(
            InstructionContext instructionContext,
            DirectoryListResponse directoryListResponse);

        CloudReturnResult ReplyToGetDriveList(
            InstructionContext instructionContext,
            DriveListResponse driveListResponse);

        Task<CloudReturnResult> ReplyToGetDriveListAsync(
            InstructionContext instructionContext,
            DriveListResponse driveListResponse);

        CloudReturnResult ReplyToCreateNewFolder(
            InstructionContext instructionContext,
            CreateNewFolderResponse createNewFolderResponse);

        Task<CloudReturnResult> ReplyToCreateNewFolderAsync(
            InstructionContext instructionContext,
            CreateNewFolderResponse createNewFolderResponse);
    }
}
