namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using System;
   using System.Collections.Generic;
   using System.ServiceModel;
   using WelleRix.Contracts.Dto.Enums.Common;
   using Data;
   using Data.Api.Configuration;
   using Data.Api.Restore;
   using Data.Cloud;
   using Data.LocationManagement;
   using Data.Licensing;
   using Data.Results;
   using WindowsAgent.Contracts.Data;

   /// <summary>
   /// This is the interface that exposes functionality preferred to be controlled by the end user in a secure way.
   /// </summary>
   [ServiceContract(CallbackContract = typeof(IClientCallbackManager))]
   public interface ICoreServiceManager
   {

      #region Job

      /// <summary>
      /// Start a backup for a specific end point 
      /// </summary>       
      /// <param name="endpointId">Existing endpoint id</param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult StartBackup(string endpointId);


      /// <summary>
      /// Restore endpoint
      /// </summary>
      /// <param name="restoreDetails">The restore details</param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult StartRestore(RestoreDetailsBrief restoreDetails);

      /// <summary>
      /// Abort job
      /// </summary>
      /// <param name="endpointId">The end point id</param>
      /// <param name="jobId">The job id</param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult AbortJob(
         string endpointId,
         string jobId);

      /// <summary>
      /// Opens a browsing session over one backed-up version, chosen by realm id, endpoint id and
      /// version timestamp. The string returned is the session id that
      /// ListFileBrowsingFilesInFolder and EndFileBrowsingSession take. Like every call on this
      /// contract it returns a ServiceReturnResult, so check that result before using the id.
      /// </summary>
      [OperationContract]
      ServiceReturnResult<string> StartFileBrowsingSession(string realmId, string endpointId, DateTime versionTimestamp);

      /// <summary>
      /// Get the file list for a folder in a browsing session
      /// </summary>
      /// <param name="sessionId">The file browsing session id</param>
      /// <param name="folderId">The folder id (in this case folder paths are used)</param>
      /// <param name="searchTerm">The search term</param>
      /// <returns>There is no specific order in which the files are returned</returns>
      [OperationContract]
      ServiceReturnResult<List<FileInfoNtfs>> ListFileBrowsingFilesInFolder(string sessionId, string folderId, string searchTerm);

      /// <summary>
      /// Ends a session opened by StartFileBrowsingSession. The session id is the string that call
      /// returned. Every session that is started should be paired with one call here.
      /// </summary>
      [OperationContract]
      ServiceReturnResult EndFileBrowsingSession(string sessionId);
      #endregion

      #region Endpoint

      /// <summary>
      /// Gets computer name 
      /// </summary>
      /// <returns>Resulting computer name</returns>
      [OperationContract]
      ServiceReturnResult<string> GetMachineName();

      /// <summary>
      /// Approve an endpoint
      /// </summary>
      /// <param name="endpointId">The endpoint id</param>
      /// <param name="replaceEndpointId">The id of the endpoint to be replaced</param>
      /// <param name="policyId">The policy id</param>
      /// <param name="entityId">The entity id</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult ApproveEndpoint(string endpointId, string replaceEndpointId, string policyId, string entityId);

      /// <summary>
      /// Unapprove an endpoint
      /// </summary>
      /// <param name="endpointId">The endpoint id</param>
      /// <param name="entityId">The entity id</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult UnapproveEndpoint(string endpointId, string entityId);

      /// <summary>
      /// Delete the data of an endpoint
      /// </summary>
      /// <param name="endpointId">The endpoint id</param>
      /// <param name="entityId">The entity id</param>
      /// <param name="endpointDeleted">Whether the endpoint was deleted</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult DeleteEndpointData(string endpointId, string entityId, bool endpointDeleted);
      #endregion

      #region Events

      /// <summary>
      /// Subscribes the client to all events from the service
      /// </summary>
      [OperationContract]
      void SubscribeToCallback();

      /// <summary>
      /// Connects to the socket events
      /// </summary>
      [OperationContract]
      void ConnectToSocket();
      #endregion

      #region Policy

      /// <summary>
      /// Add backup policy
      /// </summary>
      /// <param name="endpointPolicy">The endpoint policy details</param>
      /// <returns>Backup policy id</returns>
      [OperationContract]
      ServiceReturnResult<string> AddPolicy(EndpointPolicy endpointPolicy);

      /// <summary>
      /// Delete policy
      /// </summary>
      /// <param name="entityId"></param>
      /// <param name="policyId">Backup policy id</param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult DeletePolicy(string entityId, string policyId);

      /// <summary>
      /// Set default policy
      /// </summary>
      /// <param name="entityId"></param>
      /// <param name="policyId">Backup policy id</param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult SetDefaultPolicy(string entityId, string policyId);

      /// <summary>
      /// Assign policy
      /// </summary>
      /// <param name="policyId">The policy id</param>
      /// <param name="endpointId">The endpoint id</param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult AssignPolicy(string policyId, string endpointId);
      #endregion

      #region Setting

      /// <summary>
      /// Get OS version information of the machine running the EPM
      /// </summary>
      /// <returns>The OS information</returns>
      [OperationContract]
      ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo();

      /// <summary>
      /// Sets the config backup location in the configuration file.
      /// </summary>
      /// <param name="configBackupLocation">Directory in which the config backup will be created.</param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult SetConfigBackupLocation(string configBackupLocation);

      /// <summary>
      /// Check if the specified local address is in the servers local IP address or the server name
      /// </summary>
      /// <param name="address">Server IP addresses</param>
      /// <returns>Returns true if its local, false otherwise</returns>
      [OperationContract]
      ServiceReturnResult<bool> IsLocalAddress(string address);
      #endregion

      #region Backup Location

      /// <summary>
      /// Add a backup location
      /// </summary>
      /// <param name="backupLocation">The backup location details</param>
      /// <returns>Backup location id</returns>
      [OperationContract]
      ServiceReturnResult<string> AddBackupLocation(AzureBackupLocation backupLocation);
      #endregion

      #region End Point Enrolment with EPMP

      /// <summary>
      /// Gets the MSP details
      /// </summary>
      /// <param name="physicalServerAuthenticationDetails">The endpoint authentication details</param>
      /// <returns>The MSP details</returns>
      [OperationContract]
      ServiceReturnResult<EndpointMspDetailsBrief> GetMspDetails(EndpointBackupAuthenticationDetailsBrief physicalServerAuthenticationDetails);

      #endregion

      #region Endpoint registration with EPM

      /// <summary>
      /// Register the endpoint against the EPM
      /// </summary>
      /// <param name="customerEntityId">Entity id</param>
      /// <param name="migratedCustomerIds">Ids of old customers who were migrated</param>
      /// <param name="replaceExistingEpmNode">Replace existing EPM node or not</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<bool> Register(string customerEntityId, List<string> migratedCustomerIds, bool replaceExistingEpmNode = false);

      /// <summary>
      /// Disconnect the EPM from the CMC
      /// </summary>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<bool> Unregister();

      #endregion

      #region Cloud Management Connectivity

      /// <summary>
      /// Get CMC settings
      /// </summary>
      /// <returns>CMC settings</returns>
      [OperationContract]
      ServiceReturnResult<CmcSettings> GetCMCSettings();

      /// <summary>
      /// Gets the CMC connection status details
      /// </summary>
      /// <returns>The current CMC connection status details</returns>
      [OperationContract]
      ServiceReturnResult<CmcConnectionState> GetCmcConnectionState();
      #endregion

      #region MSP

      /// <summary>
      /// Get the msp details cached on the EPM
      /// </summary>
      /// <returns>The MSP details</returns>
      [OperationContract]
      ServiceReturnResult<EndpointMspDetailsBrief> GetCachedMspDetails();
      #endregion

      #region ManagerDetails

      /// <summary>
      /// Get EPM details
      /// </summary>
      /// <returns>EPM details</returns>
      [OperationContract]
      ServiceReturnResult<ManagerDetailsBrief> GetManagerDetails();

      #endregion

      #region Connectivity

      /// <summary>
      /// Test backup location connection string
      /// </summary>
      /// <param name="connectivityType">The type of connection to test</param>
      /// <param name="entityId">The entity id</param>
      /// <param name="backupLocationId">The backup location id</param>
      /// <param name="connectionString">The connection string to test</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<TestAzureConnectionResult> TestAzureConnection(
            TestBackupLocationConnectivityType connectivityType,
            string entityId,
            string backupLocationId,
            string connectionString);
      #endregion

      #region Error Reporting

      /// <summary>
      /// Generate the error report.
      /// </summary>
      /// <param name="errorReportDetails">Error report details</param>
      /// <returns>Success/failure</returns>
      [OperationContract]
      ServiceReturnResult GenerateErrorReport(List<ErrorReportDetails> errorReportDetails);

      #endregion

      #region Licensing

      /// <summary>
      /// Retrieve the license information from the EPM
      /// </summary>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<LicenseInformation> RetrieveLicenseInformation();


      /// <summary>
      /// Remove the license
      /// </summary>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult RemoveLicense();

      #endregion

      #region Upgrade

      /// <summary>
      /// Starts an upgrade of the server
      /// </summary>
      /// <param name="version">The version to download</param>
      /// <param name="checksum">The expected checksum</param>
      /// <param name="certificateThumbPrint">The expected certificate for the installer binaries</param>
      /// <returns>Result of the operation</returns>
      [OperationContract]
      ServiceReturnResult StartUpgrade(string version, string checksum, string certificateThumbPrint);

      /// <summary>
      /// Get the local product version
      /// </summary>
      /// <returns>The local product version / build number</returns>
      [OperationContract]
      ServiceReturnResult<string> RetrieveProductVersion();
      #endregion

      #region Data Protection

      /// <summary>
      /// Validates whether the customer password is correct
      /// </summary>
      /// <param name="configConnectionString">Access information neccesary for connecting to the Azure Blob with the config DB</param>
      /// <param name="customerPasswords">A list of customer IDs bundled with the customer's encryption key to be tested</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<Dictionary<string, bool>> ValidateCustomerEncryptionKeys(
          string configConnectionString,
          Dictionary<string, string> customerPasswords);

      /// <summary>
      /// Update the encryption key of a customer
      /// </summary>
      /// <param name="entityId">The entity id</param>
      /// <param name="customerName">The customer name</param>
      /// <param name="encryptionPassword">The encryption password</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult UpdateCustomerEncryptionKey(string entityId, string customerName, string encryptionPassword);

      /// <summary>
      /// Start start from srcatch repair by settting reference endpoint to newly generated endpoint id
      /// </summary>
      /// <param name="entityId">The entity id to start start from scratch repair for</param>
      /// <param name="endpointId">The endpoint id to start start from scratch repair for it</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult StartFromScratchRepair(string entityId, string endpointId);
      #endregion

      #region Data



      /// <summary>
      /// Validates the path for importing an endpoint
      /// </summary>
      /// <param name="locationDetails">The path to be validated</param>
      /// <param name="password">Arhive password if any</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<TestImportPathReturn> TestImportPath(LocationDetails locationDetails, string password);


      /// <summary>
      /// Import the primary storage configuration database
      /// </summary>
      /// <param name="entityId">The entity key to be used in the EPM config for later heartbeats</param>
      /// <param name="password">The customer password for the entity</param>
      /// <param name="connectionString">The connection string to connect to the primary storage</param>
      /// <param name="backupLocationConnectionStrings">The connection strings for all available backup locations</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult ImportConfigDatabases(string entityId, string password, string connectionString, Dictionary<string, string> backupLocationConnectionStrings);

      /// <summary>
      /// Clear databases
      /// </summary>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult ClearDatabases();


      /// <summary>
      /// Get the customer list from the configuration backup on the primary storage.
      /// </summary>
      /// <param name="mspId">The ID of the parent MSP</param>
      /// <param name="connectionString">The Azure blob connection string</param>
      /// <returns>The unordered list of mapped customers</returns>
      [OperationContract]
      ServiceReturnResult<List<CustomerInfo>> GetCustomerListFromConfigBackup(string mspId, string connectionString);

      /// <summary>
      /// Gets the list of customers from the EPM config
      /// </summary>
      /// <returns>The list and associated customer info</returns>
      [OperationContract]
      ServiceReturnResult<List<CustomerInfo>> ListCustomers();


      /// <summary>
      /// Get the list of backup locations from the configuration backup on the primary storage.
      /// </summary>
      /// <param name="customerId">The ID of the customer</param>
      /// <param name="connectionString">The Azure blob connection string</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<List<AzureBackupLocation>> GetBackupLocationsFromConfigBackup(string customerId, string connectionString);


      /// <summary>
      /// Gets a policy list
      /// </summary>
      /// <param name="entityId">The entity id</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<List<EndpointPolicy>> ListPolicies(string entityId);

      /// <summary>
      /// This function will check on all backup locations for a certain customer.
      /// Return a list of all backup dates available.
      /// </summary>
      /// <param name="realmId">The realm id</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<List<DateTime>> GetRestorableVersions(string realmId);


      /// <summary>
      /// Logon
      /// </summary>
      /// <param name="loginCredentials">Login credentials</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials);


      /// <summary>
      /// Returns a list of restorable endpoints
      /// </summary>
      /// <param name="entitytId"></param>
      /// <returns></returns>
      [OperationContract]
      ServiceReturnResult<RestorableEndpoints> GetRestorableEndpoints(string entitytId);

      /// <summary>
      /// Lists backup locations.
      /// </summary>
      /// <param name="entityId">The entity id</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<List<AzureBackupLocation>> ListBackupLocations(string entityId);

      /// <summary>
      /// List connected agents for a certain entity
      /// </summary>
      /// <param name="entityId">The entity id</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<List<ConnectedAgentBrief>> ListConnectedEndpoints(string entityId);

      /// <summary>
      /// Save user SSL cert info to the database
      /// </summary>
      /// <param name="userSslCertInfo">User SSL certificate info</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult UpdateUserSslCertInfo(UserSslCertInfo userSslCertInfo);

      /// <summary>
      /// Get user SSL cert info from the database
      /// </summary>
      /// <returns>User SSL certificate info</returns>
      [OperationContract]
      ServiceReturnResult<UserSslCertInfo> GetUserSslCertInfo();

      /// <summary>
      /// Disable or enable endpoints
      /// </summary>
      /// <param name="disabledFlag">Disable or enable</param>
      /// <param name="endpointIds">End point ids</param>
      /// <returns>Success/failure. Failure will happen if at least validation on one of the end points fails.</returns>
      [OperationContract]
      ServiceReturnResult DisableEndpoints(bool disabledFlag, List<string> endpointIds);
      #endregion

      #region History

      /// <summary>
      /// Gets a paginated operations history list from operation type 
      /// </summary>
      /// <param name="pageSize">The number of entries per page</param>
      /// <param name="page">The page that is requested</param>
      /// <param name="endpointId">The end point id</param>
      /// <param name="jobOperationType">Job type</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<OperationHistoryPaged> GetHistory(int pageSize, int page, string endpointId, JobOperationTypes jobOperationType);
      #endregion

      #region Drives and File browsing
      /// <summary>
      /// Get the list of drives attached to the target device
      /// </summary>
      /// <param name="endpointId">The ID of the target device</param>
      /// <returns>A service return result containing a list of drive information for the target devices</returns>
      [OperationContract]
      ServiceReturnResult<List<DriveInfo>> GetDriveList(string endpointId);


      /// <summary>
      /// Return a list of files and folders for a certain folder on an endpoint. Network drives are not permitted.
      /// </summary>
      /// <param name="endpointId"></param>
      /// <param name="root"></param>
      /// <param name="ignoreHiddenOrSystem"></param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<List<DirectoryDetails>> ListDirectory(string endpointId, string root, bool ignoreHiddenOrSystem);


      /// <summary>
      /// Create new directory
      /// </summary>
      /// <param name="path">Directory parent path</param>
      /// <param name="folderName">Folder name</param>
      /// <returns>Whether the folder was created, was not created or already exists</returns>
      [OperationContract]
      ServiceReturnResult<CreateNewFolderResult> CreateDirectory(string path, string folderName);

      /// <summary>
      /// Verifies file share availability
      /// </summary>
      /// <param name="uncPath">The file share UNC pathS</param>
      /// <param name="domain">User's domain name</param>
      /// <param name="username">A username that has permissions to access the file share</param>
      /// <param name="password">The password associated with the username</param>
      /// <returns>Whether the share is available or not and an appropriate message displaying the reason for failure</returns>
      [OperationContract]
      ServiceReturnResult<BackupLocationAvailablityStatus> VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password);
      #endregion

      #region Ip address validation

      /// <summary>
      /// Update SSL binding with ip addresses from list
      /// </summary>
      /// <param name="ipAddressList">List of allowed ips</param>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<bool> AddAllowedIpsToSSL(List<string> ipAddressList);


      /// <summary>
      /// Get the list of ips that is currently in the SSL binding
      /// </summary>
      /// <returns>Operation result</returns>
      [OperationContract]
      ServiceReturnResult<List<string>> GetAllowedIpsToSSL();

      /// <summary>
      /// Get the configback status. 
      /// </summary>
      /// <returns>True is config backup has been completed more then 3 times successfully</returns>
      [OperationContract]
      ServiceReturnResult<bool> GetConfigBackupStatus();
      #endregion

   }
}
