using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System.Collections.Generic;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Physical-server replies for running and inspecting jobs: abort, backup, offsite copy,
    /// restore, and restore preparation. Restore lookups pass plain lists of servers, versions or
    /// disks rather than wrapper responses. The key check returns a bool for validity. Unlike the
    /// workstation variant, the error reply uses JobErrorNotificationBrief.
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
        /// Reply to the instruction to request error date for the most recent operation.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="jobErrorNotificationBrief">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveJobErrorMessage(InstructionContext instructionContext,
            JobErrorNotificationBrief jobErrorNotificationBrief);

        /// <summary>
        /// Reply to the instruction to request error date for the most recent operation.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="jobErrorNotificationBrief">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveJobErrorMessageAsync(InstructionContext instructionContext,
                                                                    JobErrorNotificationBrief jobErrorNotificationBrief);

        /// <summary>
        /// Reply to the instruction to start a backup of machine.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToStartBackup(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start a backup of machine.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToStartBackupAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start a offsite copy of last backup data.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToStartOffsiteCopy(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start a offsite copy of last backup data.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToStartOffsiteCopyAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start a restore of machine.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToStartRestore(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start a restore of machine.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToStartRestoreAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to request the list of machines available to restore.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="physicalServerRestorableServers">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveRestorableServers(InstructionContext instructionContext,
            List<PhysicalServerRestorableServer> physicalServerRestorableServers);

        /// <summary>
        /// Reply to the instruction to request the list of machines available to restore.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="physicalServerRestorableServers">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveRestorableServersAsync(InstructionContext instructionContext,
                                                                      List<PhysicalServerRestorableServer> physicalServerRestorableServers);

        /// <summary>
        /// Reply to the instruction to request the list of backups available.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="physicalServerBackupVersions">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveRestorableVersions(InstructionContext instructionContext,
            List<PhysicalServerBackupVersion> physicalServerBackupVersions);

        /// <summary>
        /// Reply to the instruction to request the list of backups available.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="physicalServerBackupVersions">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveRestorableVersionsAsync(InstructionContext instructionContext,
                                                                       List<PhysicalServerBackupVersion> physicalServerBackupVersions);

        /// <summary>
        /// Reply to the instruction to request the list of backed up volumes.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="physicalServerRestorableDisks">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveBackedUpVolumes(InstructionContext instructionContext,
                                                         List<PhysicalServerRestorableDisk> physicalServerRestorableDisks);

        /// <summary>
        /// Reply to the instruction to request the list of backed up volumes.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="physicalServerRestorableDisks">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveBackedUpVolumesAsync(InstructionContext instructionContext,
                                                                    List<PhysicalServerRestorableDisk> physicalServerRestorableDisks);

        /// <summary>
        /// Reply to the instruction to verify backup encryption key for the selected restore operation.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="isBackupEncryptionKeyValid">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToVerifyBackupEncryptionKeyForRestore(InstructionContext instructionContext, bool isBackupEncryptionKeyValid);

        /// <summary>
        /// Reply to the instruction to verify backup encryption key for the selected restore operation.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <param name="isBackupEncryptionKeyValid">Response of the request</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToVerifyBackupEncryptionKeyForRestoreAsync(InstructionContext instructionContext,
                                                                                bool isBackupEncryptionKeyValid);
    }
}
