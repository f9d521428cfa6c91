/*
 * Declares the WCF service contract through which a user interface drives the backup manager. It
 * covers file-browsing sessions, backup, restore and repair jobs, endpoint approval, policies and
 * group labels, backup locations, customers and their encryption keys, licensing, registration,
 * upgrades and configuration import. Every member carries OperationContract, so each becomes a
 * service operation when the contract is hosted. Parameters and return values must therefore be
 * serializable by WCF. A few operations also declare a KeyNotValidDetails fault, so a rejected key
 * can reach the client as a typed fault.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api.Configuration;
using Lannoto.EndPointBackup.Contracts.Data.Api.Restore;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.Common.Encryption;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using WelleRix.Contracts.Dto.EndpointSdk;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
    /// <summary>
    /// SessionMode.Allowed lets this contract run over bindings with or without a session. An
    /// implementation therefore cannot count on per-session state between calls unless the binding
    /// in use supplies one.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IUiFunctionsManager
    {
        /// <summary>
        /// Takes a backup location, realm, endpoint and version timestamp, and returns a string.
        /// EndFileBrowsingSession, UpdateFileBrowsingActivityTime and ListFileBrowsingFilesInFolder
        /// each identify their session by a sessionId string.
        /// </summary>
        [OperationContract]
        string StartFileBrowsingSession(AzureBackupLocation location, string realmId, string endpointId, DateTime versionTimestamp);

        [OperationContract]
        bool EndFileBrowsingSession(string sessionId);

        [OperationContract]
        void UpdateFileBrowsingActivityTime(string sessionId);

        [OperationContract]
        void AbortJob(string entityId, string endpointId, string jobId);

        [OperationContract]
        void ActivateAndCheckKey(string licenseKey);

        [OperationContract]
        bool AddAllowedIpsToSSL(List<string> ipAddressList);

        [OperationContract]
        void ClearDatabases();

        [OperationContract]
        void ConnectToSocket();

        [OperationContract]
        bool DeleteBackupLocation(string entityId, string backupLocationId);

        [OperationContract]
        bool DeleteCustomerWithData(string entityId);

        [OperationContract]
        bool DeleteEndpointData(string endpointId, string entityId, bool endpointDeleted);

        [OperationContract]
        bool DeleteGroupLabel(string groupLabelId, string entityId);

        [OperationContract]
        bool DeletePolicy(string entityId, string policyId);

        /// <summary>
        /// One isDisabled flag applies to every id in the list, so a single call moves the whole
        /// batch to the same state.
        /// </summary>
        [OperationContract]
        bool DisableEndpoints(bool isDisabled, List<string> endpointIds);

        /// <summary>
        /// The config-backup reads take an explicit connection string rather than a stored
        /// location, so they can query a configuration backup before anything has been imported.
        /// </summary>
        [OperationContract]
        List<CustomerInfo> GetCustomerListFromConfigBackup(string mspId, string connectionString);

        [OperationContract]
        List<AzureBackupLocation> GetBackupLocationsFromConfigBackup(string customerId, string connectionString);

        [OperationContract]
        string GetMachineName();

        [OperationContract]
        Dictionary<string, bool> ValidateCustomerEncryptionKeys(string configConnectionString, Dictionary<string, string> customerPasswords);

        [OperationContract]
        List<BackupLocationCustomer> GetBackupLocationCustomers(string backupLocationId);

        /// <summary>
        /// The password and connection strings arrive as plain strings.
        /// backupLocationConnectionStrings carries one connection string per key in a single call,
        /// and the bool result reports the outcome of the whole import.
        /// </summary>
        [OperationContract]
        bool ImportConfigDatabases(
            string entityId,
            string password,
            string connectionString,
            Dictionary<string, string> backupLocationConnectionStrings
        );

        [OperationContract]
        List<AzureBackupLocation> ListBackupLocations(string entityId, bool includeConnectionStrings);

        [OperationContract]
        List<CustomerInfo> ListCustomers();

        /// <summary>
        /// The null default for policyId is a C# compile-time value used only by callers compiled
        /// against this interface. It is not part of the WCF service description, so generated
        /// clients see policyId as an ordinary parameter.
        /// </summary>
        [OperationContract]
        List<EndpointPolicy> ListPolicies(string entityId, string policyId = null);

        [OperationContract]
        List<DirectoryDetails> ListDirectory(string endpointId, string root, bool ignoreHiddenOrSystem);

        [OperationContract]
        List<ConnectedAgentBrief> ListConnectedEndpoints(string entityId);

        [OperationContract]
        List<FileInfoNtfs> ListFileBrowsingFilesInFolder(string sessionId, string folderId, string searchTerm, bool includeFolders);

        [OperationContract]
        AzureBackupLocation GetBackupLocation(string entityId, string backupLocationId, bool includeConnectionString);

        [OperationContract]
        CmcSettings GetCmcSettings();

        [OperationContract]
        CreateNewFolderResult CreateDirectory(string endpointId, string path, string folderName);

        [OperationContract]
        string GetDefaultPolicyId(string entityId);

        [OperationContract]
        string UpdatePolicy(EndpointPolicy endpointPolicy);
        
        [OperationContract]
        BackupLocationState GetBackupLocationState(string newBackupLocationId, string entityId);

        [OperationContract]
        List<string> GetAllowedIpsToSSL();

        [OperationContract]
        List<DriveInfo> GetDriveList(string endpointId);

        [OperationContract]
        EndpointCounts GetEndpointCounts();

        [OperationContract]
        EndpointInfo GetEndpointInfo(string endpointId);
        
        /// <summary>
        /// Declaring KeyNotValidDetails lets the service throw
        /// FaultException&lt;KeyNotValidDetails&gt; and the client catch it with that detail type.
        /// Exceptions not declared this way reach the client without the typed detail.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(KeyNotValidDetails))]
        void UpdateCustomerEncryptionKey(string entityId, string customerName, string encryptionPassword);

        /// <summary>
        /// This check returns a bool but also declares the KeyNotValidDetails fault, so callers
        /// should handle both a result and the typed fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(KeyNotValidDetails))]
        bool ValidateCustomerEncryptionKey(string entityId, string customerEncryptionPassword);

        [OperationContract]
        bool IsCustomerEncryptionKeySet(string entityId);

        /// <summary>
        /// GetMspDetails takes authentication details as input, while GetCachedMspDetails takes
        /// none. The two are separate operations, and a client picks one depending on whether it
        /// has credentials to send.
        /// </summary>
        [OperationContract]
        EndpointMspDetailsBrief GetMspDetails(EndpointBackupAuthenticationDetailsBrief physicalServerAuthenticationDetails);

        [OperationContract]
        EndpointMspDetailsBrief GetCachedMspDetails();

        [OperationContract]
        int GetPolicyEndpointCount(string entityId, string policyId);

        [OperationContract]
        List<DateTime> GetRestorableVersionsForRealm(string realmId, AzureBackupLocation location);

        [OperationContract]
        List<RestorableVersionDetails> GetRestorableVersions(string endpointId, AzureBackupLocation location);

        [OperationContract]
        RestorableEndpoints GetRestorableEndpoints(string entitytId, bool isConfigured);

        [OperationContract]
        string GetConfigBackupLocation();

        [OperationContract]
        LicenseInformation RetrieveLicenseInformation();

        [OperationContract]
        OsVersionInfo GetLocalOsVersionInfo();

        [OperationContract]
        void MarkEndpointsFailedToAssign(List<string> endpointIds);

        [OperationContract]
        bool MarkCustomerDeleted(string entityId);

        [OperationContract]
        ManagerDetailsBrief GetManagerDetails();

        /// <summary>
        /// Paging is expressed as pageSize and page. The contract does not fix whether page counts
        /// from zero or one; that is left to the implementation.
        /// </summary>
        [OperationContract]
        OperationHistoryPaged GetOperationHistory(int pageSize, int page, string endpointId, JobOperationTypes jobOperationType);

        [OperationContract]
        bool LaunchErrorToolExternally();

        [OperationContract]
        bool UnapproveEndpoint(string endpointId, string entityId);

        [OperationContract]
        string UpdateBackupLocation(AzureBackupLocation backupLocation);

        [OperationContract]
        void StartBackup(string entityId, string endpointId, bool manualBackup);

        [OperationContract]
        void StartRestore(RestoreDetails restoreDetails);

        /// <summary>
        /// StartEpmRestore declares the same KeyNotValidDetails fault as the key operations above,
        /// so a restore can be refused with a typed key fault before it proceeds.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(KeyNotValidDetails))]
        void StartEpmRestore(RestoreDetails restoreDetails, EventHandler<EpmJobProgress> UpdateProgressEvent, bool isLicensed);

        [OperationContract]
        void StartFromScratchRepair(string entityId, string endpointId);

        [OperationContract]
        bool StartUpgrade(string version, string checksum, string certificateThumbprint);

        /// <summary>
        /// As with ListPolicies, the false default for replaceExistingEpm exists only for callers
        /// compiled against this interface. It is not part of the WCF description.
        /// </summary>
        [OperationContract]
        bool Register(string customerEntityId, List<string> migratedCustomerIds, bool replaceExistingEpm = false);

        [OperationContract]
        bool Unregister();

        [OperationContract]
        void RemoveLicense();

        [OperationContract]
        CmcConnectionState GetCmcConnectionState();

        [OperationContract]
        void UpdateLastSubscriptionUsageSync();

        [OperationContract]
        bool IsLocalAddress(string address);

        /// <summary>
        /// The credentials travel as separate string parameters. The result is a
        /// BackupLocationAvailablityStatus rather than a bool, so callers can tell apart the
        /// different ways a location can be unavailable.
        /// </summary>
        [OperationContract]
        BackupLocationAvailablityStatus VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password);

        [OperationContract]
        BackupLocationAvailablityStatus TestNetworkConnection(string endpointId, string networkPath, string networkDomain, string networkUsername, string networkPassword);

        [OperationContract]
        UserDetails Login(LoginCredentials loginCredentials);

        [OperationContract]
        EndpointInfo ApproveEndpoint(string endpointId, string replaceEndpointId, string policyId, string entityId);

        [OperationContract]
        void GenerateErrorReport(List<ErrorReportDetails> errorReportDetailsList);

        [OperationContract]
        void AssignPolicy(string policyId, string endpointId);

        [OperationContract]
        void SetDefaultPolicy(string entityId, string policyId);

        /// <summary>
        /// TestAzureConnection takes a connectivityType plus both an existing backupLocationId and
        /// a raw connectionString. This lets one operation cover checks against a saved location as
        /// well as a string not yet stored.
        /// </summary>
        [OperationContract]
        TestBackupLocationConnectivityResult TestAzureConnection(TestBackupLocationConnectivityType connectivityType, string entityId, string backupLocationId, string connectionString);

        [OperationContract]
        bool UpdateGroupLabel(GroupLabel groupLabel);

        [OperationContract]
        bool UpdateEndpointGroupLabel(string endpointId, string entityId, GroupLabel groupLabel);

        [OperationContract]
        TestImportPathReturn TestImportPath(LocationDetails locationDetails, string password);

        [OperationContract]
        bool IsAnyConfigBackupFailing();

        [OperationContract]
        UserSslCertInfo GetUserSslCertInfo();

        [OperationContract]
        void UpdateUserSslCertInfo(UserSslCertInfo userSslCertInfo);

        [OperationContract]
        void UpdateManagerIpAddress(string managerIpAddress);

        [OperationContract]
        string RetrieveProductVersion();

        #region Skipped Files
        /// <summary>
        /// In WCF an out parameter is sent back in the reply message together with the return
        /// value. A client therefore receives the list and hasMore from one call, with limit and
        /// offset selecting the window.
        /// </summary>
        [OperationContract]
        List<SkippedFileInfo> GetSkippedFiles(string endpointId, string entityId, int limit, int offset, string searchTerm, out bool hasMore);

        /// <summary>
        /// fileIds carries the identifiers of skipped files to ignore, scoped by both endpointId
        /// and entityId, matching the keys GetSkippedFiles uses.
        /// </summary>
        [OperationContract]
        void UpdateIgnoredSkippedFiles(string endpointId, string entityId, List<string> fileIds);
        #endregion

        #region Setup Options
        [OperationContract]
        void UpdateConfigBackupLocation(string configBackupLocation);
        #endregion
    }
}
