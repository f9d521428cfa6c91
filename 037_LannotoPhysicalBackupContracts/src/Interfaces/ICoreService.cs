/*
 * Defines the duplex WCF operations a client uses to drive the backup service: settings, directory
 * and drive browsing, starting and aborting jobs, history, restorable versions, connection and key
 * tests, licensing, CMC registration and error reports. Apart from three void operations, results
 * come wrapped in ServiceReturnResult, generic when data is returned and plain for saves. Because
 * IClientCallback is named as the callback contract, the service can push progress and state
 * changes back to the client over the same channel.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.ConnectionStatus;
using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;



namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    /// <summary>
    /// CallbackContract ties each client session to its IClientCallback implementation, so only a
    /// duplex-capable binding can host this contract.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IClientCallback))]
    public interface ICoreService
    {
        [OperationContract]
        ServiceReturnResult<string> GetConfigJson();

        [OperationContract]
        ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials);

        [OperationContract]
        ServiceReturnResult<string> GetMachineName();

        [OperationContract]
        ServiceReturnResult<DirectoryOperationResults> CreateDirectory(string path, string folderName);

        [OperationContract]
        ServiceReturnResult<BackupSettings> GetBackupSettings();

        [OperationContract]
        ServiceReturnResult<SystemSettings> GetSystemSettings();

        /// <summary>
        /// Returns a string here, whereas IUIFunctions.GetDefaultObject declares object for the
        /// same DefaultObjectTypes argument.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<string> GetDefaultObject(DefaultObjectTypes defaultObjectType);

        [OperationContract]
        ServiceReturnResult<EmailNotifs> GetEmailNotifcationSettings();

        [OperationContract]
        ServiceReturnResult<List<DirectoryDetails>> ListDirectory(string root, bool ignoreHiddenOrSystem);

        [OperationContract]
        ServiceReturnResult SaveBackupSettings(BackupSettings backupSettings);

        [OperationContract]
        ServiceReturnResult StartFromScratchSaveSystemSettings(bool isPrimary);

        [OperationContract]
        ServiceReturnResult SaveSystemSettings(SystemSettings systemSettings);

        [OperationContract]
        ServiceReturnResult SaveEmailNotifcationSettings(EmailNotifs mailboxSettings);

        [OperationContract]
        ServiceReturnResult<List<DriveInfo>> GetDriveList();

        /// <summary>
        /// StartBackup, StartOffsiteCopy, StartRetentionCleanup and StartRestore return a Guid,
        /// while AbortJob takes jobId as a string, so if the returned Guid serves as the job id it
        /// must be passed to AbortJob in text form.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<Guid> StartBackup();

        [OperationContract]
        ServiceReturnResult<Guid> StartOffsiteCopy(bool resetPermissionGranted);

        [OperationContract]
        ServiceReturnResult<Guid> StartRetentionCleanup();

        [OperationContract]
        ServiceReturnResult<bool> TestEmailNotification(MailboxSettings mailboxSettings);

        [OperationContract]
        ServiceReturnResult<LiveChat> RetrieveLiveChatInformation();

        [OperationContract]
        ServiceReturnResult<string> RetrieveProductVersion();

        [OperationContract]
        ServiceReturnResult<LicenseInformation> RetrieveLicenseInformation();

        [OperationContract]
        ServiceReturnResult<List<SupportStatistic>> RetrieveSupportStatistics();

        [OperationContract]
        ServiceReturnResult<CheckForUpdateDetails> CheckForUpdates(bool autoCheck);

        [OperationContract]
        ServiceReturnResult<ConnectionStatus> TestHyperVConnection(string serverName, LoginCredentials loginCredentials);

        /// <summary>
        /// Takes the UNC path and the domain, username and password as separate strings, and
        /// reports the outcome as a BackupLocationAvailablityStatus rather than a bool.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<BackupLocationAvailablityStatus> VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password);

        [OperationContract]
        ServiceReturnResult<bool> AbortJob(string jobId);

        [OperationContract]
        ServiceReturnResult<ProtectedDisksInfo> GetProtectedDisks();

        [OperationContract]
        ServiceReturnResult SaveProtectedDisks(ProtectedDisks protectedDisks);

        /// <summary>
        /// The null default for encryptionKeyForVersion is a C# default only; WCF metadata does not
        /// carry it, so generated proxies must pass the argument, while callers using this
        /// interface through a ChannelFactory may omit it. Results are grouped by DiskResult key,
        /// so lookups rely on that type's equality.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<Dictionary<DiskResult, List<SavedVolumeDetails>>> GetDrivesAvailableForRestore(LocationDetails locationDetails, Guid realmId, DateTime timeStamp, bool requiresEncryption, string encryptionKeyForVersion = null);

        /// <summary>
        /// Returns a RestorableServers object, whereas IUIFunctions.GetRestorableServers returns a
        /// List&lt;RestorableServerDetails&gt;.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<RestorableServers> GetRestorableServers(LocationDetails locationDetails);

        [OperationContract]
        ServiceReturnResult<Dictionary<string, List<DateTime>>> GetRestorableVersions(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails);

        /// <summary>
        /// Has no arguments, so the subscriber is the client on the current duplex channel; its
        /// IClientCallback receives progress, start-from-scratch, CMC connection, license and
        /// notification events.
        /// </summary>
        [OperationContract]
        void SubscribeToCallback();

        /// <summary>
        /// Like SubscribeToCallback and SendRunningJobs this returns void but is not marked
        /// IsOneWay, so WCF treats it as request-reply and the caller waits until the service
        /// method returns.
        /// </summary>
        [OperationContract]
        void ConnectToSocket();

        [OperationContract]
        void SendRunningJobs();

        /// <summary>
        /// Takes only pageSize, page and one JobOperationTypes value; the date, result-type and
        /// sorting filters of IResultStore.GetOperationHistory cannot be set through this
        /// operation.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<OperationHistoryPaged> GetHistory(int pageSize, int page, JobOperationTypes jobOperationType);

        [OperationContract]
        ServiceReturnResult<OperationHistoryPaged> GetRetainedBackupVersions(int pageSize, int page);

        [OperationContract]
        ServiceReturnResult<OperationHistoryPaged> GetRetainedOffsiteVersions(int pageSize, int page);

        [OperationContract]
        ServiceReturnResult<OperationHistory> GetLastSuccessfulBackup();

        [OperationContract]
        ServiceReturnResult<OperationHistory> GetLastSuccessfulOffsiteCopy();

        [OperationContract]
        ServiceReturnResult<Guid> StartRestore(RestoreDetails restoreDetails);

        [OperationContract]
        ServiceReturnResult<bool> TestCurrentEncryptionKey(string encryptionKey);

        [OperationContract]
        ServiceReturnResult<long> GetCurrentMachineRamSize();

        [OperationContract]
        ServiceReturnResult<bool> TestEncryptionKey(LocationDetails locationDetails, string entityDetails, string encryptionKey);

        [OperationContract]
        ServiceReturnResult<AosConnectionStatus> TestAosConnection(string serverAddress, string username, string password, int controlPort, int dataPort);

        /// <summary>
        /// Returns a CannotUseLicenseKeyReason rather than a bool, so a caller can tell why a
        /// signed license was refused; the IUIFunctions version adds a fromCMC flag.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<CannotUseLicenseKeyReason> ActivateLicenseKey(string signedLicense);

        [OperationContract]
        ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo();

        [OperationContract]
        ServiceReturnResult<bool> IsLocalAddress(string address);

        [OperationContract]
        ServiceReturnResult<DateTime?> GetNextBackupTime();

        [OperationContract]
        ServiceReturnResult<DateTime?> GetNextOffsiteCopyTime();

        [OperationContract]
        ServiceReturnResult<PhysicalServerMspDetailsBrief> GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails);

        [OperationContract]
        ServiceReturnResult<bool> Register(string customerEntityId);

        [OperationContract]
        ServiceReturnResult<bool> UnRegister();

        [OperationContract]
        ServiceReturnResult<CmcSettings> GetCMCSettings();

        [OperationContract]
        ServiceReturnResult<CmcConnectionState> GetCmcConnectionState();

        [OperationContract]
        ServiceReturnResult<PhysicalServerMspDetailsBrief> GetCachedMspDetails();

        [OperationContract]
        ServiceReturnResult<bool> GenerateErrorReport(ErrorReportDetails errorReportDetails);

        [OperationContract]
        ServiceReturnResult<bool> AbortErrorReport();

        [OperationContract]
        ServiceReturnResult<bool> UploadErrorReport(ErrorReportDetails errorReportDetails);

        [OperationContract]
        ServiceReturnResult<bool> LaunchErrorToolExternally();

        /// <summary>
        /// Takes no realm id, whereas IResultStore.IsPrimaryBackupAvailable requires a Guid
        /// realmId, so the realm is not chosen by the caller.
        /// </summary>
        [OperationContract]
        ServiceReturnResult<bool> IsPrimaryBackupAvailable();

        [OperationContract]
        ServiceReturnResult<bool> IsRestoreVersionAvailableAos(LocationDetails locationDetails, string entityDetails, DateTime selectedVersion);
    }
}
