/*
 * Declares the same kinds of operations as ICoreService as plain method calls: settings, jobs,
 * history, restore discovery, connection and key tests, licensing, CMC registration and error
 * reports. Results come back unwrapped rather than inside ServiceReturnResult, and several
 * signatures differ from the service contract, so a change to one is not reflected in the other
 * automatically.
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
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;



namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface IUIFunctions
    {
        /// <summary>
        /// Save methods here mostly return void where the service returns a plain
        /// ServiceReturnResult; SaveBackupSettings and SaveEmailNotifcationSettings return bool
        /// instead.
        /// </summary>
        void StartFromScratchSaveSystemSettings(bool isPrimary);
        void SaveProtectedDisks(ProtectedDisks disksToBackup);
        bool SaveBackupSettings(BackupSettings backupSettings);
        void SaveSystemSettings(SystemSettings systemSettings);
        /// <summary>
        /// fromCMC defaults to false, so ordinary callers omit it; the service contract's
        /// ActivateLicenseKey has no such parameter.
        /// </summary>
        CannotUseLicenseKeyReason ActivateLicenseKey(string signedLicense, bool fromCMC = false);
        Guid StartBackup();
        Guid StartRetentionCleanup();
        Guid StartRestore(RestoreDetails restoreDetails);
        Guid StartOffsiteCopy(bool resetPermissionGranted);
        bool AbortErrorReport();
        bool AbortJob(string jobId);
        bool IsPrimaryBackupAvailable();
        bool LaunchErrorToolExternally();
        bool IsLocalAddress(string address);
        bool TestCurrentEncryptionKey(string encryptionKey);
        /// <summary>
        /// Returns only a bool, where the service returns DirectoryOperationResults.
        /// </summary>
        bool CreateDirectory(string path, string folderName);
        bool TestEmailNotification(MailboxSettings mailboxSettings);
        bool UploadErrorReport(ErrorReportDetails errorReportDetails);
        bool SaveEmailNotifcationSettings(EmailNotifs mailboxSettings);
        bool GenerateErrorReport(ErrorReportDetails errorReportDetails);
        bool TestEncryptionKey(LocationDetails locationDetails, string entityDetails, string encryptionKey);
        bool IsRestoreVersionAvailableAos(LocationDetails locationDetails, string entityDetails, DateTime selectedVersion);
        AosConnectionStatus TestAosConnection(string serverAddress, string username, string password, int controlPort, int dataPort);
        long GetCurrentMachineRamSize();
        string GetConfigJson();
        string GetMachineName();
        string RetrieveProductVersion();
        DateTime? GetNextBackupTime();
        DateTime? GetNextOffsiteCopyTime();
        CmcSettings GetCmcSettings();
        SystemSettings GetSystemSettings();
        BackupSettings GetBackupSettings();
        OsVersionInfo GetLocalOsVersionInfo();
        ProtectedDisksInfo GetProtectedDisks();
        EmailNotifs GetEmailNotifcationSettings();
        LicenseInformation RetrieveLicenseInformation();
        /// <summary>
        /// Returns object, whereas ICoreService carries the same value as a string.
        /// </summary>
        object GetDefaultObject(DefaultObjectTypes defaultObjectType);
        CmcConnectionState GetCmcConnectionState();
        ConnectionStatus TestHyperVConnection(string serverName, LoginCredentials loginCredentials);
        BackupLocationAvailablityStatus VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password);
        UserDetails Login(LoginCredentials loginCredentials);
        CheckForUpdateDetails CheckForUpdates(bool autoCheck);
        LiveChat RetrieveLiveChatInformation();
        List<DriveInfo> GetDriveList();
        List<SupportStatistic> RetrieveSupportStatistics();
        /// <summary>
        /// encryptionKeyForVersion defaults to null, as in the service contract.
        /// </summary>
        Dictionary<DiskResult, List<SavedVolumeDetails>> GetDrivesAvailableForRestore(LocationDetails locationDetails, Guid realmId, DateTime timeStamp, bool requiresEncryption, string encryptionKeyForVersion = null);
        List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem);
        /// <summary>
        /// Returns the server list directly instead of the RestorableServers wrapper that the
        /// service contract uses.
        /// </summary>
        List<RestorableServerDetails> GetRestorableServers(LocationDetails locationDetails);
        /// <summary>
        /// Takes the same parameters as ICoreService.GetHistory under a different name.
        /// </summary>
        OperationHistoryPaged GetOperationHistory(int pageSize, int page, JobOperationTypes jobOperationType);
        OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int page);
        OperationHistoryPaged GetRetainedOffsiteVersions(int pageSize, int page);
        OperationHistory GetLastSuccessfulBackup();
        OperationHistory GetLastSuccessfulOffsiteCopy();
        Dictionary<string, List<DateTime>> GetRestorableVersions(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails);
        /// <summary>
        /// Like GetRestorableVersions but keyed by RestorableRealmDetails rather than a string;
        /// ICoreService has no operation for it.
        /// </summary>
        Dictionary<RestorableRealmDetails, List<DateTime>> GetRestorableVersionsAndRealmDetails(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails);
        PhysicalServerMspDetailsBrief GetCachedMspDetails();
        PhysicalServerMspDetailsBrief GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails);
        bool Register(string customerEntityId);
        bool UnRegister();
        /// <summary>
        /// The only void method apart from the save calls; this interface has no counterparts to
        /// SubscribeToCallback or SendRunningJobs.
        /// </summary>
        void ConnectToSocket();
    }
}
