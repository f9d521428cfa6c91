/*
 * Declares one void handler per instruction kind, each taking an InstructionContext and, for most
 * kinds, a matching EndpointManager details object from the imported SDK namespace; three handlers
 * take the context alone. Because every method returns void, an implementation cannot give a
 * result back from the handler itself, and the InstructionContext is the one value that all
 * handlers share. The contract fixes no order among these calls.
 */
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud.Sockets
{
    public interface ISocketEvents
    {
        #region EndpointSdk Queue
        void SocketClient_OnUpdateInformation(InstructionContext instructionContext, EndpointManagerUpdateInformationDetails updateInformationDetails);
        /// <summary>
        /// One of four granular restore handlers, with retrieve directories, filter files and end;
        /// nothing in the contract makes start come before the others.
        /// </summary>
        void SocketClient_OnStartGranularRestoreSession(InstructionContext instructionContext, EndpointManagerStartGranularRestoreSessionDetails startGranularRestoreSessionDetails);
        void SocketClient_OnStartBackups(InstructionContext instructionContext, EndpointManagerStartBackupDetails startBackupDetails);
        /// <summary>
        /// Backup policy handlers: set here, then retrieve, delete, assign and change default
        /// below, each with its own details type.
        /// </summary>
        void SocketClient_OnSetBackupPolicies(InstructionContext instructionContext, EndpointManagerSetBackupPolicyDetails setBackupPolicyDetails);
        void SocketClient_OnRetrieveRestorableEndpoints(InstructionContext instructionContext, EndpointManagerRetrieveRestorableEndpointDetails retrieveRestorableEndpointDetails);
        /// <summary>
        /// One of three handlers with no details parameter, with
        /// OnRetrieveInstallationConfiguration and OnRequestStorageUsageUpdate, so its input is the
        /// context alone.
        /// </summary>
        void SocketClient_OnRetrieveInstallationDetails(InstructionContext instructionContext);
        void SocketClient_OnRetrieveInstallationConfiguration(InstructionContext instructionContext);
        void SocketClient_OnRetrieveGranularRestoreDirectories(InstructionContext instructionContext, EndpointManagerRetrieveGranularRestoreDirectoryDetails retrieveGranularRestoreDirectoryDetails);
        void SocketClient_OnRetrieveBackupPolicies(InstructionContext instructionContext, EndpointManagerRetrieveBackupPolicyDetails retrieveBackupPolicyDetails);
        /// <summary>
        /// Backup location handlers: retrieve here, then set, delete and test connectivity further
        /// down, each taking its own details type.
        /// </summary>
        void SocketClient_OnRetrieveBackupLocations(InstructionContext instructionContext, EndpointManagerRetrieveBackupLocationDetails retrieveBackupLocationDetails);
        void SocketClient_OnFilterGranularRestoreFiles(InstructionContext instructionContext, EndpointManagerFilterGranularRestoreFileDetails filterGranularRestoreFileDetails);
        void SocketClient_OnGenerateAndSendErrorReports(InstructionContext instructionContext, EndpointManagerGenerateAndSendErrorReportDetails generateAndSendErrorReportDetails);
        void SocketClient_OnEndGranularRestoreSession(InstructionContext instructionContext, EndpointManagerEndGranularRestoreSessionDetails endGranularRestoreSessionDetails);
        /// <summary>
        /// The deletion handlers for endpoints, backup policies, backup data and backup locations
        /// each receive their own details type.
        /// </summary>
        void SocketClient_OnDeleteEndpoints(InstructionContext instructionContext, EndpointManagerDeleteEndpointDetails deleteEndpointDetails);
        void SocketClient_OnDeleteBackupPolicies(InstructionContext instructionContext, EndpointManagerDeleteBackupPolicyDetails deleteBackupPolicyDetails);
        /// <summary>
        /// The abort target travels inside the details object, unlike IAgentCallback.AbortJob,
        /// which takes a job id string directly.
        /// </summary>
        void SocketClient_OnAbortJob(InstructionContext instructionContext, EndpointManagerAbortJobDetails abortJobDetails);
        void SocketClient_OnSetBackupLocation(InstructionContext instructionContext, EndpointManagerSetBackupLocationDetails setBackupLocationDetails);
        void SocketClient_OnApproveEndpoints(InstructionContext instructionContext, EndpointManagerApproveEndpointDetails approveEndpointDetails);
        void SocketClient_OnAssignBackupPolicies(InstructionContext instructionContext, EndpointManagerAssignBackupPolicyDetails assignBackupPolicyDetails);
        void SocketClient_OnChangeDefaultBackupPolicies(InstructionContext instructionContext, EndpointManagerChangeDefaultBackupPolicyDetails changeDefaultBackupPolicyDetails);
        /// <summary>
        /// OnConfigureInstallation and OnStartInstallation take separate details types, so changing
        /// one does not alter the other's signature.
        /// </summary>
        void SocketClient_OnConfigureInstallation(InstructionContext instructionContext, EndpointManagerConfigureInstallationDetails configureInstallationDetails);
        void SocketClient_OnConsentToStartFromScratch(InstructionContext instructionContext, EndpointManagerConsentToStartFromScratchDetails consentToStartFromScratchDetails);
        void SocketClient_OnCreateDirectory(InstructionContext instructionContext, EndpointManagerCreateDirectoryDetails createDirectoryDetails);
        void SocketClient_OnDeleteBackupData(InstructionContext instructionContext, EndpointManagerDeleteBackupDataDetails deleteBackupDataDetails);
        void SocketClient_OnDeleteBackupLocations(InstructionContext instructionContext, EndpointManagerDeleteBackupLocationDetails deleteBackupLocationDetails);
        void SocketClient_OnRequestStorageUsageUpdate(InstructionContext instructionContext);
        void SocketClient_OnRetrieveDirectoryList(InstructionContext instructionContext, EndpointManagerRetrieveDirectoryListDetails retrieveDirectoryListDetails);
        void SocketClient_OnRetrieveDriveList(InstructionContext instructionContext, EndpointManagerRetrieveDriveListDetails retrieveDriveListDetails);
        void SocketClient_OnRetrieveJobErrorMessage(InstructionContext instructionContext, EndpointManagerRetrieveJobErrorMessageDetails retrieveJobErrorMessageDetails);
        void SocketClient_OnSetLicenseKey(InstructionContext instructionContext, EndpointManagerSetLicenseKeyDetails setLicenseKeyDetails);
        void SocketClient_OnStartInstallation(InstructionContext instructionContext, EndpointManagerStartInstallationDetails startInstallationDetails);
        /// <summary>
        /// Compare IAgentCallback.StartRestore, which receives a RestoreDetails object instead of
        /// this SDK details type.
        /// </summary>
        void SocketClient_OnStartRestore(InstructionContext instructionContext, EndpointManagerStartRestoreDetails startRestoreDetails);
        /// <summary>
        /// The connectivity test input comes as one object here, whereas
        /// IAgentCallback.TestNetworkConnection takes path, domain, username and password as
        /// separate strings.
        /// </summary>
        void SocketClient_OnTestBackupLocationConnectivity(InstructionContext instructionContext, EndpointManagerTestBackupLocationConnectivityDetails testBackupLocationConnectivityDetails);
        #endregion
    }
}
