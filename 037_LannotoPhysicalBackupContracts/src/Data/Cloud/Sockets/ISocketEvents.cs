/*
 * Declares the handlers run for each socket instruction: volume, drive and directory queries,
 * backup settings and encryption key setup, installation, job start and abort, history, restore
 * browsing, hypervisor tests, licensing and storage usage. Every handler takes an
 * InstructionContext first, followed by the instruction's payload when it has one. All of them
 * return void, so no handler gives a value back to whoever invokes it.
 */
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud.Sockets
{
    public interface ISocketEvents
    {
        void SocketClient_OnRetrieveVolumes(InstructionContext instructionContext);

        void SocketClient_OnUnlinkFromCmc(InstructionContext instructionContext);

        void SocketClient_OnRetrieveBackupSettings(InstructionContext instructionContext);

        /// <summary>
        /// The payload is a single create-directory details object, whereas
        /// IAgentService.CreateDirectory takes the path and folder name as two strings.
        /// </summary>
        void SocketClient_OnCreateDirectory(InstructionContext instructionContext, PhysicalServerCreateDirectoryDetails physicalServerCreateDirectoryDetails);

        void SocketClient_OnRetrieveDriveList(InstructionContext instructionContext);

        void SocketClient_OnRetrieveDirectoryList(InstructionContext instructionContext, PhysicalServerRetrieveDirectoryListDetails physicalServerRetrieveDirectoryListDetails);

        void SocketClient_OnStartInstallation(InstructionContext instructionContext, PhysicalServerStartInstallationDetails physicalServerStartInstallationDetails);

        /// <summary>
        /// Unlike most setters here, the key comes as a bare string rather than a details object.
        /// </summary>
        void SocketClient_OnSetBackupEncryptionKey(InstructionContext instructionContext, string encryptedBackupEncryptionKey);

        void SocketClient_OnRetrieveMachineDetails(InstructionContext instructionContext);

        /// <summary>
        /// Shares the PhysicalServerBackupLocation payload type with OnRetrieveRestorableServers.
        /// </summary>
        void SocketClient_OnTestBackupLocationConnectivity(InstructionContext instructionContext, PhysicalServerBackupLocation physicalServerBackupLocation);

        void SocketClient_OnIsBackupEncryptionKeySet(InstructionContext instructionContext);

        void SocketClient_OnSetBackupSettings(InstructionContext instructionContext, PhysicalServerBackupSettings physicalServerBackupSettings);

        /// <summary>
        /// jobId is a string, as in IAgentService.AbortJob, while the agent's Start methods hand
        /// job ids back as Guid.
        /// </summary>
        void SocketClient_OnAbortJob(InstructionContext instructionContext, string jobId);

        void SocketClient_OnRetrieveJobErrorMessage(InstructionContext instructionContext, string jobId);

        /// <summary>
        /// Operation history and error history take the same filter type.
        /// </summary>
        void SocketClient_OnRetrieveOperationHistory(InstructionContext instructionContext, PhysicalServerOperationHistoryFilter physicalServerOperationHistoryFilter);
        void SocketClient_OnRetrieveErrorHistory(InstructionContext instructionContext, PhysicalServerOperationHistoryFilter physicalServerOperationHistoryFilter);
        void SocketClient_OnStartBackup(InstructionContext instructionContext);

        void SocketClient_OnStartRestore(InstructionContext instructionContext, PhysicalServerRestoreDetails physicalServerRestoreDetails);
        void SocketClient_OnRetrieveRestorableServers(InstructionContext instructionContext, PhysicalServerBackupLocation physicalServerBackupLocation);
        /// <summary>
        /// Takes the verify-key details type, which is distinct from the
        /// PhysicalServerRestoreDetails that OnStartRestore receives.
        /// </summary>
        void SocketClient_OnVerifyBackupEncryptionKeyForRestore(InstructionContext instructionContext, PhysicalServerVerifyBackupEncryptionKeyForRestoreDetails restoreDetails);
        void SocketClient_OnRetrieveRestorableVersions(InstructionContext instructionContext, PhysicalServerRetrieveRestorableVersionsDetails physicalServerRetrieveRestorableVersionsDetails);
        void SocketClient_OnRetrieveBackedUpVolumes(InstructionContext instructionContext, PhysicalServerRetrieveBackedUpVolumesDetails physicalServerRetrieveBackedUpVolumesDetails);
        void SocketClient_OnTestHypervisorConnectivity(InstructionContext instructionContext, PhysicalServerHostDetails physicalServerHostDetails);
        void SocketClient_OnSetLicenseKey(InstructionContext instructionContext, PhysicalServerLicense physicalServerLicense);

        /// <summary>
        /// Like OnStartBackup and the Retrieve handlers without a payload, this handler takes only
        /// the context.
        /// </summary>
        void SocketClient_OnRequestStorageUsageUpdate(InstructionContext instructionContext);

        /// <summary>
        /// Carries volume details, whereas IAgentService.SaveProtectedDisks takes a ProtectedDisks
        /// object.
        /// </summary>
        void SocketClient_OnSetProtectedVolumes(InstructionContext instructionContext, PhysicalServerVolumeDetails physicalServerVolumeDetails);
    }
}
