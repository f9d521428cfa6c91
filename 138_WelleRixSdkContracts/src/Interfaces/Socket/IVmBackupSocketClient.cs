using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Sdk.Contracts.Data.Results;
using System;

namespace WelleRix.Sdk.Contracts.Interfaces.Socket
{
	/// <summary>
	/// Cloud Socket that reports to the VmBackup platform.
	/// </summary>
	public interface IVmBackupSocketClient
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
		/// This event fires when cmc changes the time interval in which physical agent connects to the cloud socket.
		/// </summary>
		event Action<int> OnConnectionIntervalOverride;

		/// <summary>
		/// This event fires when a backup job is received from CMC.
		/// </summary>
		event Action<InstructionContext, BackupJobInstruction> OnBackup;

		/// <summary>
		/// This event fires when an offsite copy job is received from CMC.
		/// </summary>
		event Action<InstructionContext, OffsiteCopyJobInstruction> OnOffsiteCopy;

		/// <summary>
		/// This event fires when a restore job is received from CMC.
		/// </summary>
		event Action<InstructionContext, RestoreJobInstruction> OnRestore;

		/// <summary>
		/// This event fires when an offsite restore job is received from CMC.
		/// </summary>
		event Action<InstructionContext, OffsiteRestoreJobInstruction> OnOffsiteRestore;

		/// <summary>
		/// This event fires when a seed to disk job is received from CMC.
		/// </summary>
		event Action<InstructionContext, SeedToDiskJobInstruction> OnSeedToDisk;

		/// <summary>
		/// This event fires when infrastructure has been updated in CMC.
		/// </summary>
		event Action<InstructionContext, InfrastructureUpdateInstruction> OnInfrastructureUpdate;

		/// <summary>
		/// This event fires when a request for restorable VMs and versions is received.
		/// </summary>
		event Action<InstructionContext, ConfiguredRestorableDataInstruction> OnConfiguredRestorableData;

		/// <summary>
		/// This event fires when a request for restorable VMs and versions is received.
		/// </summary>
		event Action<InstructionContext, PagedConfiguredRestorableDataInstruction> OnPagedConfiguredRestorableData;

		/// <summary>
		/// This event fires when a request to verify a backup location is received from CMC.
		/// </summary>
		event Action<InstructionContext, VerifyBackupLocationInstruction> OnVerifyBackupLocation;

		/// <summary>
		/// This event fires when a request to test a backup location connection is received from CMC.
		/// </summary>
		event Action<InstructionContext, TestConnectionBackupLocationInstruction> OnTestConnectionBackupLocation;

		/// <summary>
		/// This event fires when a request for unconfigured VMs and versions is received.
		/// </summary>
		event Action<InstructionContext, UnconfiguredRestorableDataInstruction> OnUnconfiguredRestorableData;

		/// <summary>
		/// This event fires when a request for a paged version of unconfigured VMs and versions is received.
		/// </summary>
		event Action<InstructionContext, PagedUnconfiguredRestorableDataInstruction> OnPagedUnconfiguredRestorableData;

		/// <summary>
		/// This event fires when a request for job error message is received.
		/// </summary>
		event Action<InstructionContext, JobErrorMessageInstruction> OnJobErrorMessage;

		/// <summary>
		/// This event fires when a request to verify a restore decryption key is recevied from CMC.
		/// </summary>
		event Action<InstructionContext, VerifyDecryptionKeyInstruction> OnVerifyDecryptionKey;

		/// <summary>
		/// This event fires when a request for local filepath directory's list is received.
		/// </summary>
		event Action<InstructionContext, DirectoryListInstruction> OnDirectoryList;

		/// <summary>
		/// This event fires when a request for the drive list on a host is received.
		/// </summary>
		event Action<InstructionContext, DriveListInstruction> OnGetDriveList;

		/// <summary>
		/// This event fires when license is assigned to a host.
		/// </summary>
		event Action<InstructionContext, AssignLicenseKeyInstruction> OnAssignLicenseKey;

		/// <summary>
		/// This event fires when license is unassigned from a host.
		/// </summary>
		event Action<InstructionContext, UnassignLicenseKeyInstruction> OnUnassignLicenseKey;

		/// <summary>
		/// This event fires when a request for new directory creation is received.
		/// </summary>
		event Action<InstructionContext, CreateNewFolderInstruction> OnCreateNewFolder;

		/// <summary>
		/// This event fires when a request to test host connection credentials is received.
		/// </summary>
		event Action<InstructionContext, TestHostConnectionInstruction> OnTestHostConnection;

		/// <summary>
		/// This event fires when a request to trigger host upgrade is received.
		/// </summary>
		event Action<InstructionContext, HostAgentUpgradeInstruction> OnHostAgentUpgrade;

		/// <summary>
		/// This event fires when agent should be rediscovered.
		/// </summary>
		event Action<InstructionContext, RediscoverInstruction> OnRediscover;

		/// <summary>
		/// This event fires when a request for operation history is received.
		/// </summary>
		event Action<InstructionContext, OperationHistoryInstruction> OnOperationHistory;

		/// <summary>
		/// This event fires when a request for error history is received.
		/// </summary>
		event Action<InstructionContext, OperationHistoryInstruction> OnErrorHistory;

		/// <summary>
		/// This event fires when a running operation should be aborted.
		/// </summary>
		event Action<InstructionContext, AbortJobInstruction> OnAbortJob;

		/// <summary>
		/// This event fires when notification endpoints and messages should be overridden.
		/// </summary>
		event Action<InstructionContext, NotificationServiceOverrideInstruction> OnNotificationServiceOverride;

		/// <summary>
		/// This event fires when MSP specific data should be cleared.
		/// </summary>
		event Action<InstructionContext, ClearMspDataInstruction> OnClearMspData;

		/// <summary>
		/// This event fires when SPLA keys should be refreshed.
		/// </summary>
		event Action<InstructionContext, RefreshSplaKeysInstruction> OnRefreshSplaKeys;

		/// <summary>
		/// This event fires when an update should be pushed.
		/// </summary>
		event Action<InstructionContext, PushUpdateInstruction> OnPushUpdate;

		/// <summary>
		/// This event fires when a request for backup settings is received.
		/// </summary>
		event Action<InstructionContext, BackupSettingsInstruction> OnBackupSettings;

		/// <summary>
		/// This event fires when a request for the list of backup location pools is received.
		/// </summary>
		event Action<InstructionContext, BackupLocationPoolInstruction> OnBackupLocationPool;

		/// <summary>
		/// This event fires when remote encryption password is set.
		/// </summary>
		event Action<InstructionContext, SetMasterEncryptionKeyInstruction> OnSetMasterEncryptionKey;

		/// <summary>
		/// This event fires when the default backup location pool should be set.
		/// </summary>
		event Action<InstructionContext, SetDefaultBackupLocationPoolInstruction> OnSetDefaultBackupLocationPool;

		/// <summary>
		/// This event fires when a config download request is received.
		/// </summary>
		event Action<InstructionContext, ConfigDownloadInstruction> OnConfigDownload;

		/// <summary>
		/// This event fires when a request for an assignment file is received.
		/// </summary>
		event Action<InstructionContext, ForceTemplateAssignmentInstruction> OnForceTemplateAssignment;

		/// <summary>
		/// This event fires when a ftfs request wants to be decided.
		/// </summary>
		event Action<InstructionContext, StartFromScratchInstruction> OnStartFromScratch;

		/// <summary>
		/// This event fires when backup location pool should be deleted.
		/// </summary>
		event Action<InstructionContext, DeleteBackupLocationPoolInstruction> OnDeleteBackupLocationPool;

		/// <summary>
		/// This event fires when subscribers should be changed for an AOS backup location.
		/// </summary>
		event Action<InstructionContext, SetBackupLocationSubscribersInstruction> OnSetBackupLocationSubscribers;

		/// <summary>
		/// This event fires when an AOS account password should be forwarded to endpoint.
		/// </summary>
		event Action<InstructionContext, ForwardPasswordInstruction> OnForwardPassword;

		/// <summary>
		/// This event fires when the host agent should relink itself to an AOS server based on data present in the instruction.
		/// </summary>
		event Action<InstructionContext, UpdateOffsiteServerIpAndPortsInstruction> OnUpdateOffsiteServerIpAndPorts;

		/// <summary>
		/// This event fires when the host agent should update the password of the AOS account used to push data that it backups up.
		/// </summary>
		event Action<InstructionContext, RefreshOffsiteServerAccountsInstruction> OnRefreshOffsiteServerAccounts;

		/// <summary>
		/// This event fires when the host agent should sen a storage report.
		/// </summary>
		event Action<InstructionContext, SendStorageReportInstruction> OnSendStorageReports;

		/// <summary>
		/// This event fires when the host agent should locally switch an AOS location to Managed.
		/// </summary>
		event Action<InstructionContext, SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction> OnSwitchUnmanagedOffsiteServerBackupLocationToManaged;

		/// <summary>
		/// This event fires when the host agent should locally switch an AOS account to Managed.
		/// </summary>
		event Action<InstructionContext, SwitchUnmanagedOffsiteServerAccountToManagedInstruction> OnSwitchUnmanagedOffsiteServerAccountToManaged;

		/// <summary>
		/// This event fires when a request for VM backup offsite copy locations with status should be forwarded to endpoint.
		/// </summary>
		event Action<InstructionContext, VmOffsiteCopyLocationsWithStatusInstruction> OnVmOffsiteCopyLocationsWithStatus;

		/// <summary>
		/// This event fires when the priority settings for VM backup location pool(s) should be changed.
		/// </summary>
		event Action<InstructionContext, SetBackupLocationPoolsBackupPriorityInstruction> OnSetBackupLocationPoolsBackupPriority;

		/// <summary>
		/// This event fires when the enabled state should be changed for multiple offsite VM backup location pools.
		/// </summary>
		event Action<InstructionContext, SetMultipleOffsiteBackupLocationPoolsEnabledStateInstruction> OnSetMultipleOffsiteBackupLocationPoolsEnabledState;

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
	}
}
