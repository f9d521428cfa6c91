using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Physical-server replies for browsing the file system and creating folders. Each reply
    /// carries the matching response object for the drive list, directory list or new folder.
    /// Blocking and asynchronous forms take identical arguments.
    /// </summary>
    public interface IDriveManagementReplies
    {
        /// <summary>
        /// Reply to the instruction to create a directory.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="createNewFolderResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToCreateDirectory(InstructionContext instructionContext, CreateNewFolderResponse createNewFolderResponse);

        /// <summary>
        /// Reply to the instruction to create a directory.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="createNewFolderResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToCreateDirectoryAsync(InstructionContext instructionContext, CreateNewFolderResponse createNewFolderResponse);

        /// <summary>
        /// Reply to the instruction to retrieve the drive list.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="driveListResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveDriveList(InstructionContext instructionContext, DriveListResponse driveListResponse);

        /// <summary>
        /// Reply to the instruction to retrieve the drive list.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="driveListResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveDriveListAsync(InstructionContext instructionContext, DriveListResponse driveListResponse);

        /// <summary>
        /// Reply to the instruction to retrieve the directory list.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="directoryListResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveDirectoryList(InstructionContext instructionContext,
            DirectoryListResponse directoryListResponse);

        /// <summary>
        /// Reply to the instruction to retrieve the directory list.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="directoryListResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveDirectoryListAsync(InstructionContext instructionContext,
                                                                  DirectoryListResponse directoryListResponse);
    }
}
