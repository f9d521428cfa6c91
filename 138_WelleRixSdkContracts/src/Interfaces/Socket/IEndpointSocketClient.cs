using WelleRix.Contracts.Dto.Activity.Endpoint;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Sdk.Contracts.Data.Results;
using System;
using System.Collections.Generic;

namespace WelleRix.Sdk.Contracts.Interfaces.Socket
{
	public interface IEndpointSocketClient
    {
        /// <summary>
        /// If a connection to the cloud socket is made this event is fired.
        /// </summary>
        event Action OnConnect;

        /// <summary>
        /// If the connection to the cloud socket is lost this event is fired.
        /// </summary>
        event Action OnDisconnect;

        /// <summary>
        /// This event fires when CMC changes the time interval in which endpoint sdk connects to the cloud socket.
        /// </summary>
        event Action<int> OnConnectionIntervalOverride;

        /// <summary>
        /// This event fires when a job abortion instruction is received from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerAbortJobDetails> OnAbortJob;

        /// <summary>
        /// This event fires when a new endpoint approval instruction is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerApproveEndpointDetails> OnApproveEndpoints;

        /// <summary>
        /// This event fires when a new assign backup policy instruction is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerAssignBackupPolicyDetails> OnAssignBackupPolicies;

        /// <summary>
        /// This event fires when a new change default policy instruction is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerChangeDefaultBackupPolicyDetails> OnChangeDefaultBackupPolicies;

        /// <summary>
        /// This event fires when a new create directory instruction is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerCreateDirectoryDetails> OnCreateDirectory;

        /// <summary>
        /// This event fires when a request to delete backup data is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerDeleteBackupDataDetails> OnDeleteBackupData;

        /// <summary>
        /// This event fires when a request to unconfigure a customer is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerUnconfigureCustomerDetails> OnUnconfigureCustomer;

        /// <summary>
        /// This event fires a requests to delete backup location is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerDeleteBackupLocationDetails> OnDeleteBackupLocations;

        /// <summary>
        /// This event fires when a request to delete backup policy is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerDeleteBackupPolicyDetails> OnDeleteBackupPolicies;

        /// <summary>
        /// This event fires when a request to delete an endpoint is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerDeleteEndpointDetails> OnDeleteEndpoints;

        /// <summary>
        /// This event fires when a request to delete a group label is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerDeleteGroupLabelDetails> OnDeleteGroupLabels;

        /// <summary>
        /// This event fires when a request to end a granular restore session is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerEndGranularRestoreSessionDetails> OnEndGranularRestoreSession;

        /// <summary>
        /// This event fires when a request to re-send an error report is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerGenerateAndSendErrorReportDetails> OnGenerateAndSendErrorReports;

        /// <summary>
        /// This event fires when a request to filter a granular restore files is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerFilterGranularRestoreFileDetails> OnFilterGranularRestoreFiles;

        /// <summary>
        /// This event fires when a request to update the storage size on disk is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnRequestStorageUsageUpdate;

        /// <summary>
        /// This event fires when a request to list configured backup locations is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveBackupLocationDetails> OnRetrieveBackupLocations;

        /// <summary>
        /// This event fires when a request to list configured backup policies is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveBackupPolicyDetails> OnRetrieveBackupPolicies;

        /// <summary>
        /// This event fires when a request to list drive directories is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveDirectoryListDetails> OnRetrieveDirectoryList;

        /// <summary>
        /// This event fires when a request to list drives is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveDriveListDetails> OnRetrieveDriveList;

        /// <summary>
        /// This event fires when a request to list granular restore directories is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveGranularRestoreDirectoryDetails> OnRetrieveGranularRestoreDirectories;

        /// <summary>
        /// This event fires when a request to return the details of the currently active instance of the endpoint manager is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnRetrieveInstallationDetails;

        /// <summary>
        /// This event fires when a request to retrieve a errors message for a failed job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveJobErrorMessageDetails> OnRetrieveJobErrorMessage;

        /// <summary>
        /// This event fires when a request to retrieve a list of restorable endpoints is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveRestorableEndpointDetails> OnRetrieveRestorableEndpoints;

        /// <summary>
        /// This event fires when a request to retrieve a list of restorable backup versions is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerRetrieveRestorableVersionDetails> OnRetrieveRestorableVersions;

        /// <summary>
        /// This event fires when a request to update configured backup policies is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerSetBackupPolicyDetails> OnSetBackupPolicies;

        /// <summary>
        /// This event fires when a request to update a group label is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerSetGroupLabelDetails> OnSetGroupLabels;

        /// <summary>
        /// This event fires when a request to update a endpoint agents details is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerSetEndpointAgentDetails> OnSetEndpointAgents;

        /// <summary>
        /// This event fires when a request to update the machine license key is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerSetLicenseKeyDetails> OnSetLicenseKey;

        /// <summary>
        /// This event fires when a request to start a backup job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerStartBackupDetails> OnStartBackups;

        /// <summary>
        /// This event fires when a request to start granular restore session is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerStartGranularRestoreSessionDetails> OnStartGranularRestoreSession;

        /// <summary>
        /// This event fires when a request to start a installation of the endpoint manager is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerStartInstallationDetails> OnStartInstallation;

        /// <summary>
        /// This event fires when a request to start a restore job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerStartRestoreDetails> OnStartRestore;

        /// <summary>
        /// This event fires when a request to test a configured backup location is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerTestBackupLocationConnectivityDetails> OnTestBackupLocationConnectivity;

        /// <summary>
        /// This event fires when a request to update a configured backup location is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerSetBackupLocationDetails> OnSetBackupLocation;

        /// <summary>
        /// This event fires when a request to backup from scratch consent is received from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerConsentToStartFromScratchDetails> OnConsentToStartFromScratch;

        /// <summary>
        /// This event fires when a request for the sdk to send its installation config is received from CMC.
        /// </summary>
        event Action<InstructionContext> OnRetrieveInstallationConfiguration;

        /// <summary>
        /// This event fires when a request to configure Lannoto installation encryption is received from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerConfigureInstallationDetails> OnConfigureInstallation;

        /// <summary>
        /// This event fires when a request to configure a customer should encrypt their backup data is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerConfigureCustomerEncryptionDetails> OnConfigureCustomerEncryption;

        /// <summary>
        /// This event fires when a request to set a restore decryption key to validate is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerConfigureCustomerEncryptionDetails> OnVerifyDecryptionKey;

        /// <summary>
        /// This event fires when sdk should set the customer encryption is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerCustomerEncryptionKeySetDetails> OnCustomerEncryptionKeySet;

        /// <summary>
        /// This event fires when a request to update customer endpoint IP details is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerModifyIpAddressDetails> OnModifyIpAddress;

        /// <summary>
        /// This event fires when a request to view skipped files is received from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerViewSkippedFilesDetails> OnViewSkippedFiles;

        /// <summary>
        /// This event fires when a request to skip files is received from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerSkipFilesDetails> OnSkipFiles;

        /// <summary>
        /// This event fires when a request to update the DisabledEndpointEvent for an endpoint is received from CMC.
        /// </summary>
        event Action<InstructionContext, EndpointManagerUpdateDisabledEndpointDetails> OnUpdateDisabledEndpoint;

		/// <summary>
		/// Attempts to create a connection to the CloudSocketServer with the provided access key and machineId.
		/// </summary>
		/// <returns>Returns a CloudReturnResult indicating success or failure</returns>
		CloudReturnResult Connect();
  
		/// <summary>
		/// Attempts to close the websocket connection.
		/// </summary>
		/// <returns>Returns a CloudReturnResult indicating success or failure</returns>
		CloudReturnResult Disconnect();

		/// <summary>
		/// Sends populated EndpointActivity messages to the cloud socket to be passed off to an activity handler.
		/// </summary>
		/// <returns>Returns a CloudReturnResult indicating success or failure</returns>
		CloudReturnResult BroadcastActivity(List<EndpointActivity> activity);
    }
}
