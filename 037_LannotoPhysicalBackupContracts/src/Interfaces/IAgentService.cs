/*
 * Declares the agent service's operations: saving disk, backup, system and email settings;
 * starting and aborting jobs; connection, path and key tests; and reads of settings, history,
 * restore points, licence, updates and cloud link state. Every member except ConnectToSocket and
 * SendRunningJobs returns a ServiceReturnResult, plain or typed, rather than a raw value.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.ConnectionStatus;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using System;
using System.Collections.Generic;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface IAgentService
    {
        /* Save Changes */

        ServiceReturnResult SaveProtectedDisks(ProtectedDisks protectedDisks);

        ServiceReturnResult SaveBackupSettings(BackupSettings backupSettings);

        ServiceReturnResult SaveSystemSettings(SystemSettings systemSettings);

        /// <summary>
        /// Takes only an isPrimary flag rather than a SystemSettings object.
        /// </summary>
        ServiceReturnResult StartFromScratchSaveSystemSettings(bool isPrimary);

        /* Jobs */

        ServiceReturnResult<Guid> StartBackup();

        /// <summary>
        /// Each Start method returns a Guid job id inside its result, whereas AbortJob takes the id
        /// as a string.
        /// </summary>
        ServiceReturnResult<Guid> StartRetentionCleanup();

        ServiceReturnResult<Guid> StartRestore(RestoreDetails restoreDetails);

        ServiceReturnResult<Guid> StartOffsiteCopy(bool resetPermissionGranted);

        ServiceReturnResult<bool> AbortErrorReport();

        ServiceReturnResult<bool> AbortJob(string jobId);

        ServiceReturnResult<bool> IsPrimaryBackupAvailable();

        ServiceReturnResult<bool> LaunchErrorToolExternally();

        /* Misc */

        ServiceReturnResult<bool> IsLocalAddress(string address);

        ServiceReturnResult<bool> TestCurrentEncryptionKey(string encryptionKey);

        ServiceReturnResult<bool> TestEmailNotification(MailboxSettings mailboxSettings);

        ServiceReturnResult<bool> UploadErrorReport(ErrorReportDetails errorReportDetails);

        ServiceReturnResult<bool> GenerateErrorReport(ErrorReportDetails errorReportDetails);

        /// <summary>
        /// Tests a key against a location and an entity given as a string, whereas
        /// TestCurrentEncryptionKey takes only the key.
        /// </summary>
        ServiceReturnResult<bool> TestEncryptionKey(LocationDetails locationDetails, string entityDetails, string encryptionKey);

        /// <summary>
        /// Checks one selectedVersion time stamp at the given location and entity.
        /// </summary>
        ServiceReturnResult<bool> IsRestoreVersionAvailableAos(LocationDetails locationDetails, string entityDetails, DateTime selectedVersion);

        /// <summary>
        /// The parameter is named mailboxSettings, but its type is EmailNotifs, the same type that
        /// GetEmailNotifcationSettings returns.
        /// </summary>
        ServiceReturnResult SaveEmailNotifcationSettings(EmailNotifs mailboxSettings);

        /* Data Return */

        ServiceReturnResult<long> GetCurrentMachineRamSize();

        ServiceReturnResult<string> GetMachineName();

        ServiceReturnResult<string> RetrieveProductVersion();

        ServiceReturnResult<BackupSettings> GetBackupSettings();

        ServiceReturnResult<SystemSettings> GetSystemSettings();

        /// <summary>
        /// DefaultObjectTypes has one member, BackupSettings, and the object comes back as a
        /// string.
        /// </summary>
        ServiceReturnResult<string> GetDefaultObject(DefaultObjectTypes defaultObjectType);

        ServiceReturnResult<ProtectedDisksInfo> GetProtectedDisks();

        ServiceReturnResult<EmailNotifs> GetEmailNotifcationSettings();

        ServiceReturnResult<CmcSettings> GetCmcSettings();

        ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials);

        ServiceReturnResult<DirectoryOperationResults> CreateDirectory(string path, string folderName);

        ServiceReturnResult<ConnectionStatus> TestHyperVConnection(string serverName, LoginCredentials loginCredentials);

        /// <summary>
        /// The control and data ports are passed separately, and the result is an
        /// AosConnectionStatus whose zero member is Unknown.
        /// </summary>
        ServiceReturnResult<AosConnectionStatus> TestAosConnection(string serverAddress, string username, string password, int controlPort, int dataPort);

        /// <summary>
        /// The credentials are passed as separate strings, and the result is a
        /// BackupLocationAvailablityStatus.
        /// </summary>
        ServiceReturnResult<BackupLocationAvailablityStatus> VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password);

        ServiceReturnResult<List<DriveInfo>> GetDriveList();

        ServiceReturnResult<List<SupportStatistic>> RetrieveSupportStatistics();

        /// <summary>
        /// encryptionKeyForVersion defaults to null, so callers without a key may omit it; the
        /// result maps each DiskResult to its list of saved volumes.
        /// </summary>
        ServiceReturnResult<Dictionary<DiskResult, List<SavedVolumeDetails>>> GetDrivesAvailableForRestore(LocationDetails locationDetails, Guid realmId, DateTime timeStamp, bool requiresEncryption, string encryptionKeyForVersion = null);

        ServiceReturnResult<List<DirectoryDetails>> ListDirectory(string root, bool ignoreHiddenOrSystem);

        /// <summary>
        /// jobOperationType is a flags value, so a caller can pass a combination such as Backup |
        /// Restore (3) or All; pageSize and page select the page.
        /// </summary>
        ServiceReturnResult<OperationHistoryPaged> GetHistory(int pageSize, int page, JobOperationTypes jobOperationType);

        ServiceReturnResult<OperationHistoryPaged> GetRetainedBackupVerisons(int pageSize, int page);

        ServiceReturnResult<OperationHistoryPaged> GetRetainedOffsiteVerisons(int pageSize, int page);

        ServiceReturnResult<OperationHistory> GetLastSuccessfulBackup();

        ServiceReturnResult<OperationHistory> GetLastSuccessfulOffsiteCopy();

        ServiceReturnResult<RestorableServers> GetRestorableServers(LocationDetails locationDetails);

        /// <summary>
        /// The result maps a string key to the DateTime versions available under it.
        /// </summary>
        ServiceReturnResult<Dictionary<string, List<DateTime>>> GetRestorableVersions(LocationDetails locationDetails, RestorableServerDetails server);

        ServiceReturnResult<LicenseInformation> RetrieveLicenseInformation();

        ServiceReturnResult<CheckForUpdateDetails> CheckForUpdates(bool autoCheck);

        ServiceReturnResult<LiveChat> RetrieveLiveChatInformation();

        /// <summary>
        /// Returns the reason a key cannot be used; that enum's zero member is None.
        /// </summary>
        ServiceReturnResult<CannotUseLicenseKeyReason> ActivateLicenseKey(string lincenseKey);

        ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo();

        /// <summary>
        /// DateTime? lets the result carry no time, so callers must handle null.
        /// </summary>
        ServiceReturnResult<DateTime?> GetNextBackupTime();

        ServiceReturnResult<DateTime?> GetNextOffsiteCopyTime();

        /// <summary>
        /// Matches IAccess.GetMspDetails in parameter and payload type, with the result wrapped;
        /// Register and UnRegister likewise match IAccess.Register and Unregister.
        /// </summary>
        ServiceReturnResult<PhysicalServerMspDetailsBrief> GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails);

        ServiceReturnResult<bool> Register(string customerEntityId);

        ServiceReturnResult<bool> UnRegister();

        ServiceReturnResult<CmcConnectionState> GetCmcConnectionState();

        /// <summary>
        /// Takes no credentials, unlike GetMspDetails.
        /// </summary>
        ServiceReturnResult<PhysicalServerMspDetailsBrief> GetCachedMspDetails();

        void ConnectToSocket();
        void SendRunningJobs();
    }
}
