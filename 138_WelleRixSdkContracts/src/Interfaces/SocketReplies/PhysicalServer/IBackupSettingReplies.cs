using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Physical-server replies for reading and changing backup configuration. Set operations only
    /// acknowledge the instruction. Retrieve and test operations return their data: volumes,
    /// settings, connectivity results, or a plain bool for whether an encryption key is present.
    /// The encryption-key query reports only whether a key is set, never the key itself.
    /// </summary>
    public interface IBackupSettingReplies
    {
        /// <summary>
        /// Reply to the instruction to retrieve the latest Volumes information.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerVolumeDetails">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveVolumes(InstructionContext instructionContext,
            PhysicalServerVolumeDetails physicalServerVolumeDetails);

        /// <summary>
        /// Reply to the instruction to retrieve the latest Volumes information.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerVolumeDetails">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveVolumesAsync(InstructionContext instructionContext,
                                                            PhysicalServerVolumeDetails physicalServerVolumeDetails);

        /// <summary>
        /// Reply to the instruction to retrieve the latest backup settings.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerBackupSettings">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveBackupSettings(InstructionContext instructionContext,
            PhysicalServerBackupSettings physicalServerBackupSettings);

        /// <summary>
        /// Reply to the instruction to retrieve the latest backup settings.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerBackupSettings">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveBackupSettingsAsync(InstructionContext instructionContext,
                                                                        PhysicalServerBackupSettings physicalServerBackupSettings);

        /// <summary>
        /// Reply to the instruction to set the encryption key.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToSetBackupEncryptionKey(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to set the encryption key.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToSetBackupEncryptionKeyAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to request if encryption key is set.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="isBackupEncryptionKeySet">True if the encryption key is set.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToIsBackupEncryptionKeySet(InstructionContext instructionContext,
            bool isBackupEncryptionKeySet);

        /// <summary>
        /// Reply to the instruction to request if encryption key is set.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="isBackupEncryptionKeySet">True if the encryption key is set.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToIsBackupEncryptionKeySetAsync(InstructionContext instructionContext,
                                                                        bool isBackupEncryptionKeySet);

        /// <summary>
        /// Reply to the instruction to test if we can connect successfully to the backup location.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="verifyBackupLocationResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToTestBackupLocationConnectivity(InstructionContext instructionContext,
            VerifyBackupLocationResponse verifyBackupLocationResponse);

        /// <summary>
        /// Reply to the instruction to test if we can connect successfully to the backup location.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="verifyBackupLocationResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToTestBackupLocationConnectivityAsync(InstructionContext instructionContext,
            VerifyBackupLocationResponse verifyBackupLocationResponse);

        /// <summary>
        /// Reply to the instruction to test if we can connect successfully to the AOS location.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="testAosConnectionResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToTestAosConnectivity(InstructionContext instructionContext,
            TestAosConnectionResponse testAosConnectionResponse);

        /// <summary>
        /// Reply to the instruction to test if we can connect successfully to the AOS location.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="testAosConnectionResponse">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToTestAosConnectivityAsync(InstructionContext instructionContext,
                                                                TestAosConnectionResponse testAosConnectionResponse);

        /// <summary>
        /// Reply to the instruction to set the protected volumes.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToSetProtectedVolumes(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to set the protected volumes.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToSetProtectedVolumesAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to set the backup settings.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToSetBackupSettings(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to set the backup settings.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToSetBackupSettingsAsync(InstructionContext instructionContext);
    }
}
