/*
 * Lets a caller drive the backup core service through IAgentService by forwarding each call, with
 * the same arguments, to a WCF duplex channel typed as ICoreService and returning its result
 * untouched. The constructor fills in a named-pipe binding and a local pipe address when none are
 * given. It wraps the optional signaler in a CallbackClient that receives the service's pushed
 * events, and creates the one channel all methods share. Callbacks are subscribed only when a
 * signaler is supplied. Dispose closes the channel factory, after which the shared channel can no
 * longer be used.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SfsEventArgs = Lannoto.PhysicalBackup.Contracts.Data.SfsEventArgs;

namespace Lannoto.PhysicalBackup.Providers.AgentService {
	/// <summary>
	/// Holds no state of its own besides the channel and its factory; every interface method is a
	/// one-line forward, so behavior, validation and error results all come from the core service.
	/// </summary>
	public sealed class AgentService : IAgentService {
		/// <summary>
		/// Channel proxy created once in the constructor and used by every call; it is readonly and
		/// never replaced, so once WCF faults it, it stays faulted for the life of this object.
		/// </summary>
		private readonly ICoreService coreService;
		/// <summary>
		/// Kept so Dispose can close it; closing the factory also closes the channel it created.
		/// </summary>
		private readonly DuplexChannelFactory<ICoreService> duplexChannelFactory;

		/// <summary>
		/// All parameters are optional: with none given, the agent talks to the core service over a
		/// local named pipe and receives no callbacks.
		/// </summary>
		public AgentService(ISignaler signaler = null, Binding binding = null, string remoteAddress = null) {
			if (binding == null) {
				// Raises the buffer and message size limits to int.MaxValue (2147483647) so large
				// results such as directory listings or history pages are not rejected for size,
				// and sets the receive timeout to its maximum so an idle connection is not dropped
				// by it.
				binding = new NetNamedPipeBinding {
					MaxBufferSize = int.MaxValue,
					ReceiveTimeout = TimeSpan.MaxValue,
					MaxReceivedMessageSize = 2147483647L
				};
			}
			if (remoteAddress == null) {
				// Default endpoint on the local machine; a caller-supplied address replaces it.
				remoteAddress = "net.pipe://localhost/LannotoPhysicalServerBackup/CoreService";
			}

			// CallbackClient is created even with a null signaler; its handlers use ?. so events
			// then arrive and are dropped.
			var instanceContext = new InstanceContext(new CallbackClient(signaler));

			// Only a NetNamedPipeBinding, default or supplied, goes through
			// Common.LocalWcf.Binding; any other binding type is used as given, while the address
			// always goes through Common.LocalWcf.Address.
			duplexChannelFactory = new DuplexChannelFactory<ICoreService>(instanceContext, binding is NetNamedPipeBinding pipe ? Common.LocalWcf.Binding(pipe) : binding, Common.LocalWcf.Address(remoteAddress));
			// CreateChannel returns a proxy without an explicit Open, so WCF opens the connection
			// on the first call made through it.
			coreService = duplexChannelFactory.CreateChannel();
			// Because subscribing is a call on the channel, it opens the connection at once, and a
			// failure to reach the core service throws from the constructor instead of from the
			// first method call.
			if (signaler != null) {
				//Do not want to connect to socket if not subscribing to callbacks
				coreService.SubscribeToCallback();
			}
		}

		/// <summary>
		/// Nothing here catches exceptions, so a transport failure surfaces to the caller as a WCF
		/// exception rather than as a ServiceReturnResult.
		/// </summary>
		public ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials) {
			return coreService.Login(loginCredentials);
		}

		public ServiceReturnResult<string> GetMachineName() {
			return coreService.GetMachineName();
		}

		public ServiceReturnResult<BackupSettings> GetBackupSettings() {
			return coreService.GetBackupSettings();
		}

		public ServiceReturnResult<SystemSettings> GetSystemSettings() {
			return coreService.GetSystemSettings();
		}

		public ServiceReturnResult<string> GetDefaultObject(DefaultObjectTypes defaultObjectType) {
			return coreService.GetDefaultObject(defaultObjectType);
		}

		public ServiceReturnResult<EmailNotifs> GetEmailNotifcationSettings() {
			return coreService.GetEmailNotifcationSettings();
		}

		public ServiceReturnResult<List<DirectoryDetails>> ListDirectory(string root, bool ignoreHiddenOrSystem) {
			return coreService.ListDirectory(root, ignoreHiddenOrSystem);
		}

		public ServiceReturnResult SaveBackupSettings(BackupSettings backupSettings) {
			return coreService.SaveBackupSettings(backupSettings);
		}

		public ServiceReturnResult StartFromScratchSaveSystemSettings(bool isPrimary) {
			return coreService.StartFromScratchSaveSystemSettings(isPrimary);
		}

		public ServiceReturnResult SaveSystemSettings(SystemSettings systemSettings) {
			return coreService.SaveSystemSettings(systemSettings);
		}

		public ServiceReturnResult SaveEmailNotifcationSettings(EmailNotifs mailboxSettings) {
			return coreService.SaveEmailNotifcationSettings(mailboxSettings);
		}

		public ServiceReturnResult<List<DriveInfo>> GetDriveList() {
			return coreService.GetDriveList();
		}

		public ServiceReturnResult<Guid> StartBackup() {
			return coreService.StartBackup();
		}

		public ServiceReturnResult<Guid> StartOffsiteCopy(bool resetPermissionGranted) {
			return coreService.StartOffsiteCopy(resetPermissionGranted);
		}

		public ServiceReturnResult<Guid> StartRetentionCleanup() {
			return coreService.StartRetentionCleanup();
		}

		public ServiceReturnResult<bool> TestEmailNotification(MailboxSettings mailboxSettings) {
			return coreService.TestEmailNotification(mailboxSettings);
		}

		public ServiceReturnResult<LiveChat> RetrieveLiveChatInformation() {
			return coreService.RetrieveLiveChatInformation();
		}

		public ServiceReturnResult<bool> LaunchErrorToolExternally() {
			return coreService.LaunchErrorToolExternally();
		}

		public ServiceReturnResult<CannotUseLicenseKeyReason> ActivateLicenseKey(string licenseKey) {
			return coreService.ActivateLicenseKey(licenseKey);
		}

		public ServiceReturnResult<string> RetrieveProductVersion() {
			return coreService.RetrieveProductVersion();
		}

		public ServiceReturnResult<LicenseInformation> RetrieveLicenseInformation() {
			return coreService.RetrieveLicenseInformation();
		}

		public ServiceReturnResult<List<SupportStatistic>> RetrieveSupportStatistics() {
			return coreService.RetrieveSupportStatistics();
		}

		public ServiceReturnResult<CheckForUpdateDetails> CheckForUpdates(bool autoCheck) {
			return coreService.CheckForUpdates(autoCheck);
		}

		public ServiceReturnResult<DirectoryOperationResults> CreateDirectory(string path, string folderName) {
			return coreService.CreateDirectory(path, folderName);
		}

		public ServiceReturnResult<Lannoto.PhysicalBackup.Contracts.Data.ConnectionStatus.ConnectionStatus> TestHyperVConnection(string serverName, LoginCredentials loginCredentials) {
			return coreService.TestHyperVConnection(serverName, loginCredentials);
		}

		public ServiceReturnResult<AosConnectionStatus> TestAosConnection(string serverAddress, string username, string password, int controlPort, int dataPort) {
			return coreService.TestAosConnection(serverAddress, username, password, controlPort, dataPort);
		}

		public ServiceReturnResult<BackupLocationAvailablityStatus> VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password) {
			return coreService.VerifyNetworkBackupLocation(uncPath, domain, username, password);
		}

		public ServiceReturnResult<bool> AbortJob(string jobId) {
			return coreService.AbortJob(jobId);
		}

		public ServiceReturnResult<ProtectedDisksInfo> GetProtectedDisks() {
			return coreService.GetProtectedDisks();
		}

		public ServiceReturnResult SaveProtectedDisks(ProtectedDisks protectedDisks) {
			return coreService.SaveProtectedDisks(protectedDisks);
		}

		/// <summary>
		/// encryptionKeyForVersion defaults to null and is forwarded as null; what a missing key
		/// means is decided by the core service.
		/// </summary>
		public ServiceReturnResult<Dictionary<DiskResult, List<SavedVolumeDetails>>> GetDrivesAvailableForRestore(LocationDetails locationDetails, Guid realmId, DateTime timeStamp, bool requiresEncryption, string encryptionKeyForVersion = null) {
			return coreService.GetDrivesAvailableForRestore(locationDetails, realmId, timeStamp, requiresEncryption, encryptionKeyForVersion);
		}

		public ServiceReturnResult<RestorableServers> GetRestorableServers(LocationDetails locationDetails) {
			return coreService.GetRestorableServers(locationDetails);
		}

		public ServiceReturnResult<Dictionary<string, List<DateTime>>> GetRestorableVersions(LocationDetails locationDetails, RestorableServerDetails server) {
			return coreService.GetRestorableVersions(locationDetails, server);
		}

		/// <summary>
		/// pageSize and page are passed on unchecked; their valid range and whether paging starts
		/// at zero or one are set by the core service.
		/// </summary>
		public ServiceReturnResult<OperationHistoryPaged> GetHistory(int pageSize, int page, JobOperationTypes jobOperationType) {
			return coreService.GetHistory(pageSize, page, jobOperationType);
		}

		public ServiceReturnResult<OperationHistoryPaged> GetRetainedBackupVerisons(int pageSize, int page) {
			return coreService.GetRetainedBackupVersions(pageSize, page);
		}

		public ServiceReturnResult<OperationHistoryPaged> GetRetainedOffsiteVerisons(int pageSize, int page) {
			return coreService.GetRetainedOffsiteVersions(pageSize, page);
		}

		public ServiceReturnResult<OperationHistory> GetLastSuccessfulBackup() {
			return coreService.GetLastSuccessfulBackup();
		}

		public ServiceReturnResult<OperationHistory> GetLastSuccessfulOffsiteCopy() {
			return coreService.GetLastSuccessfulOffsiteCopy();
		}

		public ServiceReturnResult<Guid> StartRestore(RestoreDetails restoreDetails) {
			return coreService.StartRestore(restoreDetails);
		}

		public ServiceReturnResult<bool> TestEncryptionKey(LocationDetails locationDetails, string entityDetails, string encryptionKey) {
			return coreService.TestEncryptionKey(locationDetails, entityDetails, encryptionKey);
		}

		public ServiceReturnResult<bool> GenerateErrorReport(ErrorReportDetails errorReportDetails) {
			return coreService.GenerateErrorReport(errorReportDetails);
		}

		public ServiceReturnResult<bool> UploadErrorReport(ErrorReportDetails errorReportDetails) {
			return coreService.UploadErrorReport(errorReportDetails);
		}

		public ServiceReturnResult<bool> AbortErrorReport() {
			return coreService.AbortErrorReport();
		}

		public ServiceReturnResult<bool> TestCurrentEncryptionKey(string encryptionKey) {
			return coreService.TestCurrentEncryptionKey(encryptionKey);
		}

		public ServiceReturnResult<long> GetCurrentMachineRamSize() {
			return coreService.GetCurrentMachineRamSize();
		}

		public ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo() {
			return coreService.GetLocalOsVersionInfo();
		}

		public ServiceReturnResult<bool> IsLocalAddress(string address) {
			return coreService.IsLocalAddress(address);
		}

		public ServiceReturnResult<bool> IsRestoreVersionAvailableAos(LocationDetails locationDetails, string entityDetails, DateTime selectedVersion) {
			return coreService.IsRestoreVersionAvailableAos(locationDetails, entityDetails, selectedVersion);
		}

		public ServiceReturnResult<DateTime?> GetNextBackupTime() {
			return coreService.GetNextBackupTime();
		}

		public ServiceReturnResult<DateTime?> GetNextOffsiteCopyTime() {
			return coreService.GetNextOffsiteCopyTime();
		}

		public ServiceReturnResult<PhysicalServerMspDetailsBrief> GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails) {
			return coreService.GetMspDetails(physicalServerAuthenticationDetails);
		}

		public ServiceReturnResult<bool> Register(string customerEntityId) {
			return coreService.Register(customerEntityId);
		}

		public ServiceReturnResult<bool> UnRegister() {
			return coreService.UnRegister();
		}

		public ServiceReturnResult<CmcSettings> GetCmcSettings() {
			return coreService.GetCMCSettings();
		}

		public ServiceReturnResult<CmcConnectionState> GetCmcConnectionState() {
			return coreService.GetCmcConnectionState();
		}

		public ServiceReturnResult<PhysicalServerMspDetailsBrief> GetCachedMspDetails() {
			return coreService.GetCachedMspDetails();
		}

		public ServiceReturnResult<bool> IsPrimaryBackupAvailable() {
			return coreService.IsPrimaryBackupAvailable();
		}

		/// <summary>
		/// After disposal any further call on this object throws, because the shared channel is
		/// closed together with its factory.
		/// </summary>
		public void Dispose() {
			duplexChannelFactory.Close();
		}

		/// <summary>
		/// ConnectToSocket and SendRunningJobs return nothing, so a caller gets no result from
		/// them; the constructor calls SubscribeToCallback, not this method, when a signaler is
		/// given.
		/// </summary>
		public void ConnectToSocket() {
			coreService.ConnectToSocket();
		}

		public void SendRunningJobs() {
			coreService.SendRunningJobs();
		}
	}
}
