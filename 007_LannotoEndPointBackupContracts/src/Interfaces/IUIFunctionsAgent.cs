namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using System;
   using System.Collections.Generic;
   using WelleRix.Contracts.Dto.Enums.Common;
   using Data;
   using Data.LocationManagement;
   using WindowsAgent.Contracts.Data;
   using WindowsAgent.Providers.Common.Contracts.Data;

   /// <summary>
   /// This is the interface that exposes functions we need the UI to use safely in a multithreaded world
   /// </summary>
   public interface IUIFunctionsAgent
   {
      /// <summary>
      /// Puts all jobs on hold
      /// </summary>
      void StopBackups();

      /// <summary>
      /// Continue running backup jobs if they are on hold
      /// </summary>
      void ContinueBackups();

      /// <summary>
      /// Start backup
      /// </summary>
      /// <param name="manualBackup">True if started manually, false otherwise</param>
      void StartBackup(bool manualBackup);

      /// <summary>
      /// Stops all backups permanently
      /// </summary>
      void StopBackupsPermanently();

      /// <summary>
      /// Generate the error report
      /// </summary>
      /// <param name="errorReportDetails">Error report details</param>
      /// <param name="directory">The directory in which the report is generated</param>
      void GenerateErrorReport(ErrorReportDetails errorReportDetails, string directory);

      /// <summary>
      /// Aborts all jobs of a certain type
      /// </summary>
      /// <param name="jobType">The job type to abort</param>
      /// <returns>Success or fail</returns>
      bool AbortAllJobsWithType(Type jobType);

      /// <summary>
      /// Aborts a specific job
      /// </summary>
      /// <param name="jobId">The job id to abort</param>
      /// <returns>Success or fail</returns>
      bool AbortJob(string jobId);

      /// <summary>
      /// Checks if backups have been stopped (permanently or temporarily)
      /// </summary>
      /// <returns>Returns true if backups are stopped, false otherwise</returns>
      bool AreBackupsStopped();

      /// <summary>
      /// Check if the specified local address is in the servers local IP address or it is a local server name
      /// </summary>
      /// <param name="address">Server IP addresses</param>
      /// <returns>Returns true if its local, false otherwise</returns>
      bool IsLocalAddress(string address);

      /// <summary>
      /// Gets machine name.
      /// </summary>
      /// <returns>Computer name</returns>
      string GetMachineName();

      /// <summary>
      /// Get the local product version
      /// </summary>
      /// <returns>The local product version</returns>
      string RetrieveProductVersion();

      /// <summary>
      /// Get next backup time
      /// </summary>
      /// <returns>Returns the next backup time if one is scheduled</returns>
      DateTime? GetNextBackupTime();

      /// <summary>
      /// Get OS version information of the machine running the EPM
      /// </summary>
      /// <returns>The OS information</returns>
      OsVersionInfo GetLocalOsVersionInfo();

      /// <summary>
      /// Gets the last successful backup details
      /// </summary>
      /// <returns>The backup details</returns>
      OperationHistory GetLastSuccessfulBackup();

      /// <summary>
      /// Get MSP details from EPM
      /// </summary>
      /// <returns></returns>
      EndpointManagerMspSettings GetCachedMspDetails();

      /// <summary>
      /// Restore endpoint
      /// </summary>
      /// <param name="restoreDetails">Restore details</param>
      Guid StartRestore(RestoreDetails restoreDetails);

      /// <summary>
      /// Logon
      /// </summary>
      /// <param name="loginCredentials">Login credentials</param>
      /// <returns>User details</returns>
      UserDetails Login(LoginCredentials loginCredentials);

      /// <summary>
      /// Create new folder in the specified folder
      /// </summary>
      /// <param name="path">Parent folder path</param>
      /// <param name="folderName">Folder name</param>
      /// <returns>Whether the folder was created, was not created or already exists</returns>
      CreateNewFolderResult CreateDirectory(string path, string folderName);

      /// <summary>
      /// Gets operation history with pagination
      /// </summary>
      /// <param name="pageSize">Page size</param>
      /// <param name="page">Page index</param>
      /// <param name="jobOperationType">Job Operation type</param>
      /// <returns>Paginated operation history</returns>
      OperationHistoryPaged GetOperationHistory(int pageSize, int page, JobOperationTypes jobOperationType);

      /// <summary>
      /// Validates access to a network share
      /// </summary>
      /// <param name="uncPath">The network share UNC path</param>
      /// <param name="domain">The domain of the user</param>
      /// <param name="username">The username</param>
      /// <param name="password">The password</param>
      /// <returns>Whether the backup location which is a network share is available or not and an appropriate message displaying the reason for failure</returns>
      BackupLocationAvailablityStatus VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password);

      /// <summary>
      /// Get the list of drives attached to the target device
      /// </summary>
      /// <returns>A service return result containing a list of drive information for the target devices</returns>
      List<DriveInfo> GetDriveList();

      /// <summary>
      /// Return a list of files and folders for a certain folder on an endpoint. Network drives are not permitted.
      /// </summary>
      /// <param name="root">The root path</param>
      /// <param name="ignoreHiddenOrSystem">Should the hidden and system files/folders be ignored</param>
      /// <returns>Directory list and/or error information</returns>
      List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem);

      /// <summary>
      /// Returns a list of servers with restorable content
      /// </summary>
      /// <param name="locationDetails">Location to look for realms at</param>
      /// <returns>A list of restorable server ids with their id and name</returns>
      List<RestorableEndpointDetails> GetRestorableServers(LocationDetails locationDetails);

      /// <summary>
      /// Get a list of versions that are available for restore for the selected physical server
      /// </summary>
      /// <param name="locationDetails">The location to check at</param>
      /// <param name="restorableServerDetails">Server that we'll try to fetch restorable versions for</param>
      /// <returns>Dictionary containing a list of timestamps of available versions for each restorable endpoint within the server</returns>
      Dictionary<string, List<DateTime>> GetRestorableVersions(LocationDetails locationDetails, RestorableEndpointDetails restorableServerDetails);

      /// <summary>
      /// Get a list of the drives that are available for restore and that are associated with the selected physical server
      /// </summary>
      /// <param name="locationDetails">The location to look at</param>
      /// <param name="realmId">The realmId associated with the selected server</param>
      /// <param name="timeStamp">The timestamp associated with the selected historical version of that server</param>
      /// <param name="requiresEncryption">Flag to determine whether encryption keys are being used for the realm</param>
      /// <param name="encryptionKeyForVersion">Plaintext encryption key used to encrypt version drives data. <paramref name="requiresEncryption"/> must be "true" for this to work.</param>
      /// <returns>The list of drive information objects that would be restored from a restore operation entailing these given parameters</returns>
      Dictionary<DiskResult, List<SavedVolumeDetails>> GetDrivesAvailableForRestore(LocationDetails locationDetails, Guid realmId, DateTime timeStamp, bool requiresEncryption, string encryptionKeyForVersion = null);
   }
}
