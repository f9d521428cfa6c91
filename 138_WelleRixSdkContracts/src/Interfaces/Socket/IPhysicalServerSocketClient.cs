using WelleRix.Contracts.Dto.Activity;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using WelleRix.Sdk.Contracts.Data.Results;
using System;
using System.Collections.Generic;

namespace WelleRix.Sdk.Contracts.Interfaces.Socket
{
    public interface IPhysicalServerSocketClient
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
        /// This event fires when CMC changes the time interval in which physical server sdk connects to the cloud socket.
        /// </summary>
        event Action<int> OnConnectionIntervalOverride;

        /// <summary>
        /// This event fires when a request to list drives and volumes is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnRetrieveVolumes;

        /// <summary>
        /// This event fires when a request to set volumes as protected is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerVolumeDetails> OnSetProtectedVolumes;

        /// <summary>
        /// This event fires when a request to unlink a machine from the given CMC is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnUnlinkFromCmc;

        /// <summary>
        /// This event fires when a request to retrieve the backup settings is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnRetrieveBackupSettings;

        /// <summary>
        /// This event fires when a request to create a new directory at a given location is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerCreateDirectoryDetails> OnCreateDirectory;

        /// <summary>
        /// This event fires when a request to list detected drives at a given location is received from CMC.
        /// </summary>
        event Action<InstructionContext> OnRetrieveDriveList;

        /// <summary>
        /// This event fires when a request to list detected folders at a given location is received from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerRetrieveDirectoryListDetails> OnRetrieveDirectoryList;

        /// <summary>
        /// This event fires when a request to start installation of the physical server sdk is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerStartInstallationDetails> OnStartInstallation;

        /// <summary>
        /// This event fires when a request to send an update the backup encryption settings is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, string> OnSetBackupEncryptionKey;

        /// <summary>
        /// This event fires when a request to get the machine details is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnRetrieveMachineDetails;

        /// <summary>
        /// This event fires when a request to test a configured backup location connection is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerBackupLocation> OnTestBackupLocationConnectivity;

        /// <summary>
        /// This event fires when a request to test a configured offsite locations connection is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerOffsiteSettings> OnTestAosConnectivity;

        /// <summary>
        /// This event fires when a request to check if a physical servers offsite encryption key has been set is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnIsBackupEncryptionKeySet;

        /// <summary>
        /// This event fires when a request to update the backup settings on the physical server is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerBackupSettings> OnSetBackupSettings;

        /// <summary>
        /// This event fires when a request abort a given job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, string> OnAbortJob;

        /// <summary>
        /// This event fires when a request to retrieve an error message for a given job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, string> OnRetrieveJobErrorMessage;

        /// <summary>
        /// This event fires when a request to retrieve overview of operations is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerOperationHistoryFilter> OnRetrieveOperationHistory;

        /// <summary>
        /// This event fires when a request to retrieve the physical server error history is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerOperationHistoryFilter> OnRetrieveErrorHistory;

        /// <summary>
        /// This event fires when a request to start a manual backup job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnStartBackup;

        /// <summary>
        /// This event fires when a offsite copy of a given backup job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnStartOffsiteCopy;

        /// <summary>
        /// This event fires when a restore job is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerRestoreDetails> OnStartRestore;

        /// <summary>
        /// This event fires when a request to list restorable physical server sdks is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerBackupLocation> OnRetrieveRestorableServers;

        /// <summary>
        /// This event fires when a request to list restorable versions is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerRetrieveRestorableVersionsDetails> OnRetrieveRestorableVersions;

        /// <summary>
        /// This event fires when a request to verify a restore decryption key is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerVerifyBackupEncryptionKeyForRestoreDetails> OnVerifyBackupEncryptionKeyForRestore;

        /// <summary>
        /// This event fires when a request to list backed up volumes in a backup version is received from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerRetrieveBackedUpVolumesDetails> OnRetrieveBackedUpVolumes;

        /// <summary>
        /// This event fires when a request to test a hypervisor set in physical server sdk is recevied from CMC.
        /// </summary>
        event Action<InstructionContext, PhysicalServerHostDetails> OnTestHypervisorConnectivity;

        /// <summary>
        /// This event fires when CMC sends a request to update the physical server sdks license key.
        /// </summary>
        event Action<InstructionContext, PhysicalServerLicense> OnSetLicenseKey;

        /// <summary>
        /// This event fires when a request to update the storage size on disk is recevied from CMC.
        /// </summary>
        event Action<InstructionContext> OnRequestStorageUsageUpdate;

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
		/// Sends populated ActivityContainers messages to the cloud socket to be passed off to an activity handler.
		/// </summary>
		/// <returns>Returns a CloudReturnResult indicating success or failure</returns>
		CloudReturnResult BroadcastActivity(List<ActivityContainer> activityContainers);
    }
}
