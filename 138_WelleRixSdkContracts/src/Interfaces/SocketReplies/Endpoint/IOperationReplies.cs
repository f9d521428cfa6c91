using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint
{
    /// <summary>
    /// Replies a workstation agent sends for job, restore-session, file-browsing and backup
    /// instructions. Every instruction has a blocking and a Task-returning form with the same
    /// parameters, so implementers must keep the two in step. Methods without a response object
    /// only acknowledge the instruction; those with one carry the result data back. The returned
    /// CloudReturnResult reports whether the reply itself was processed, not whether the job
    /// succeeded. This type shares its name with the physical-server interface, but the two are
    /// separate types in separate namespaces.
    /// </summary>
    public interface IOperationReplies
    {
        /// <summary>
        /// Reply to the instruction to abort a currently executing job.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToAbortJob(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to abort a currently executing job.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToAbortJobAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to end a restore session on the endpoint and release resources.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToEndGranularRestoreSession(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to end a restore session on the endpoint and release resources.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToEndGranularRestoreSessionAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to filter granular restore files.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="filterGranularRestoreFilesResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToFilterGranularRestoreFiles(InstructionContext instructionContext, EndpointManagerFilterGranularRestoreFilesResponse filterGranularRestoreFilesResponse);

        /// <summary>
        /// Reply to the instruction to filter granular restore files.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="filterGranularRestoreFilesResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToFilterGranularRestoreFilesAsync(InstructionContext instructionContext,
            EndpointManagerFilterGranularRestoreFilesResponse filterGranularRestoreFilesResponse);

        /// <summary>
        /// Reply to the instruction to request a list of directories to restore from.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="retrieveGranularRestoreDirectoriesResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveGranularRestoreDirectories(InstructionContext instructionContext, EndpointManagerRetrieveGranularRestoreDirectoriesResponse retrieveGranularRestoreDirectoriesResponse);

        /// <summary>
        /// Reply to the instruction to request a list of directories to restore from.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="retrieveGranularRestoreDirectoriesResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveGranularRestoreDirectoriesAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveGranularRestoreDirectoriesResponse retrieveGranularRestoreDirectoriesResponse);

        /// <summary>
        /// Reply to the instruction to request the error message of a job.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="retrieveJobErrorMessageResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveJobErrorMessage(InstructionContext instructionContext,
            EndpointManagerRetrieveJobErrorMessageResponse retrieveJobErrorMessageResponse);

        /// <summary>
        /// Reply to the instruction to request the error message of a job.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="retrieveJobErrorMessageResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveJobErrorMessageAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveJobErrorMessageResponse retrieveJobErrorMessageResponse);

        /// <summary>
        /// Reply to the instruction to request details about skipped files from the latest successful backup.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="viewSkippedFilesResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToViewSkippedFilesMessage(InstructionContext instructionContext,
            EndpointManagerViewSkippedFilesResponse viewSkippedFilesResponse);

        /// <summary>
        /// Reply to the instruction to request details about skipped files from the latest successful backup.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="viewSkippedFilesResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToViewSkippedFilesMessageAsync(InstructionContext instructionContext,
            EndpointManagerViewSkippedFilesResponse viewSkippedFilesResponse);

        /// <summary>
        /// Reply to the instruction to request files to be skipped on backup.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToSkipFilesMessage(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to request files to be skipped on backup.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToSkipFilesMessageAsync(InstructionContext instructionContext);

        /// <summary>
        /// Send a list of restore servers and a list of all of the server's storages back.
        /// </summary>
        /// <param name="instructionContext">Context of the reply.</param>
        /// <param name="retrieveRestorableEndpointsResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveRestorableEndpoints(InstructionContext instructionContext, EndpointManagerRetrieveRestorableEndpointsResponse retrieveRestorableEndpointsResponse);

        /// <summary>
        /// Send a list of restore servers and a list of all of the server's storages back.
        /// </summary>
        /// <param name="instructionContext">Context of the reply.</param>
        /// <param name="retrieveRestorableEndpointsResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveRestorableEndpointsAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveRestorableEndpointsResponse retrieveRestorableEndpointsResponse);

        /// <summary>
        /// Send a list of restorable versions back.
        /// </summary>
        /// <param name="instructionContext">Context of the reply.</param>
        /// <param name="retrieveRestorableVersionsResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveRestorableVersions(InstructionContext instructionContext, EndpointManagerRetrieveRestorableVersionsResponse retrieveRestorableVersionsResponse);

        /// <summary>
        /// Send a list of restorable versions back.
        /// </summary>
        /// <param name="instructionContext">Context of the reply.</param>
        /// <param name="retrieveRestorableVersionsResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveRestorableVersionsAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveRestorableVersionsResponse retrieveRestorableVersionsResponse);

        /// <summary>
        /// Reply to the instruction to backup files.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToStartBackups(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to backup files.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToStartBackupsAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start a granular restore session on the endpoint.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="startGranularRestoreSessionResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToStartGranularRestoreSession(InstructionContext instructionContext, EndpointManagerStartGranularRestoreSessionResponse startGranularRestoreSessionResponse);

        /// <summary>
        /// Reply to the instruction to start a granular restore session on the endpoint.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="startGranularRestoreSessionResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToStartGranularRestoreSessionAsync(InstructionContext instructionContext,
            EndpointManagerStartGranularRestoreSessionResponse startGranularRestoreSessionResponse);

        /// <summary>
        /// Reply to the instruction to start a restore.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToStartRestore(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start a restore.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToStartRestoreAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to notify the endpoint manager to proceed with a backup which has the potential
        /// to overwrite existing files.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToConsentToStartFromScratch(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to notify the endpoint manager to proceed with a backup which has the potential
        /// to overwrite existing files.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToConsentToStartFromScratchAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to request the installation details.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="retrieveInstallationDetailsResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveInstallationDetails(InstructionContext instructionContext, EndpointManagerRetrieveInstallationDetailsResponse retrieveInstallationDetailsResponse);

        /// <summary>
        /// Reply to the instruction to request the installation details.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="retrieveInstallationDetailsResponse">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveInstallationDetailsAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveInstallationDetailsResponse retrieveInstallationDetailsResponse);
    }
}
