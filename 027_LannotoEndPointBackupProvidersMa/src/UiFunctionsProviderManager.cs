/*
 * Handles user-interface requests on the endpoint manager by passing each one to the endpoint
 * manager engine, the endpoint manager service, the config provider, the CMC client provider or a
 * local utility. Many methods forward their arguments unchanged. Several others act on the manager
 * machine when no endpoint id is given and forward to that endpoint otherwise. Registration,
 * unregistration, licence activation and the allowed-address list run as multi-step flows whose
 * order matters. Import and registration share the replaceExistingEpmMode flag, and saving allowed
 * addresses or certificate info raises restartServiceEvent once the change is stored.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.EndPointBackup.Common;
using Utilities = Lannoto.EndPointBackup.Common.Utilities;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Providers.Authentication;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using Lannoto.EndPointBackup.Providers.Manager.ErrorReporter;
using Lannoto.EndPointBackup.Providers.Manager.UiFunctions.Helpers;
using Lannoto.EndPointBackup.Providers.Manager.UIFunctions.JobTypes;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using static Lannoto.EndPointBackup.Common.Paths;
using Lannoto.EndPointBackup.Providers.Licensing;
using Lannoto.Common.JobScheduler;
using Lannoto.EndPointBackup.Contracts.Data.Api.Configuration;
using WelleRix.Contracts.Dto.EndpointSdk;
using Lannoto.EndPointBackup.Providers.Support;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data.Api.Restore;

namespace Lannoto.EndPointBackup.Providers.Manager.UIFunctions
{
    /// <summary>
    /// Implements IUiFunctionsManager. Each instance holds the result store, CMC client provider
    /// and logger given at construction. The result-store lock and the OS version snapshot are
    /// static, so every instance shares them.
    /// </summary>
    public class UiFunctionsProviderManager : IUiFunctionsManager
    {
        /// <summary>
        /// Raised after persisted settings change. AddAllowedIpsToSSL passes true once the custom
        /// DNS entries are written, and UpdateUserSslCertInfo passes false. It is invoked without a
        /// null check, so construction must supply a handler.
        /// </summary>
        public System.EventHandler<bool> restartServiceEvent;
        /// <summary>
        /// Set by a successful ImportConfigDatabases and consumed by the next Register. It forces
        /// the existing configuration to be kept and is handed to SyncData. It is reset to false
        /// once registration gets settings back from the CMC.
        /// </summary>
        private bool replaceExistingEpmMode = false;
        private readonly ITraceSource log;
        /// <summary>
        /// Shared with every RestoreJob created by StartEpmRestore, and read under resultStoreLock
        /// in GetOperationHistory.
        /// </summary>
        private readonly IResultStore resultStore;
        /// <summary>
        /// Source of the CMC socket client, the access and licensing clients, and the latest
        /// recorded connection state.
        /// </summary>
        private readonly ICmcClientProvider cmcClientProvider;

        /// <summary>
        /// Only stores the dependencies. No connection, registration or configuration work happens
        /// until a method is called.
        /// </summary>
        public UiFunctionsProviderManager(IResultStore resultStore, ICmcClientProvider cmcClientProvider, ITraceSource logger, System.EventHandler<bool> restartServiceEvent)
        {
            log = logger;
            this.resultStore = resultStore;
            this.cmcClientProvider = cmcClientProvider;
            this.restartServiceEvent = restartServiceEvent;
        }

        /// <summary>
        /// Authenticate user
        /// </summary>
        /// <param name="loginCredentials"></param>
        /// <returns></returns>
        public UserDetails Login(LoginCredentials loginCredentials)
        {
            // Authentication is done entirely by the process-wide AuthProvider instance; this
            // class adds no checks of its own.
            return AuthProvider.GetInstance().AuthenticateUser(loginCredentials);
        }

        /// <summary>
        /// Update policy
        /// </summary>
        public string UpdatePolicy(EndpointPolicy endpointPolicy)
        {
            return EndpointManagerEngine.UpdatePolicy(endpointPolicy);
        }

        /// <summary>
        /// Update backup location
        /// </summary>
        public string UpdateBackupLocation(AzureBackupLocation backupLocation)
        {
            return EndpointManagerEngine.UpdateBackupLocation(backupLocation);
        }

        /// <summary>
        /// Get the health of the Backup location
        /// </summary>
        public BackupLocationState GetBackupLocationState(string newBackupLocationId, string entityId)
        {
            return ConfigProvider.GetInstance().GetBackupLocationState(newBackupLocationId, entityId);
        }

        /// <summary>
        /// List policies
        /// </summary>
        public List<EndpointPolicy> ListPolicies(string entityId, string policyId = null)
        {
            // The third argument is passed as a literal null, so only entityId and the optional
            // policyId come from the caller.
            return ConfigProvider.GetInstance().ListPolicies(entityId, policyId, null);
        }

        /// <summary>
        /// List backup locations
        /// </summary>
        public List<AzureBackupLocation> ListBackupLocations(string entityId, bool includeConnectionStrings)
        {
            // The second argument is fixed to false; only entityId and includeConnectionStrings
            // come from the caller.
            return EndpointManagerEngine.ListBackupLocations(entityId, false, includeConnectionStrings);
        }

        /// <summary>
        /// List customers
        /// </summary>
        public List<CustomerInfo> ListCustomers()
        {
            return EndpointManagerEngine.ListCustomers();
        }

        /// <summary>
        /// List connected agents
        /// </summary>
        public List<ConnectedAgentBrief> ListConnectedEndpoints(string entityId)
        {
            // Goes through the service rather than the engine, so the list reflects endpoints the
            // service currently holds as connected.
            return EndpointManagerService.ListConnectedEndpoints(entityId);
        }

        /// <summary>
        /// Set a customer's default policy
        /// </summary>
        public void SetDefaultPolicy(string entityId, string policyId)
        {
            EndpointManagerEngine.SetDefaultPolicy(entityId, policyId);
        }

        /// <summary>
        /// Delete a policy
        /// </summary>
        public bool DeletePolicy(string entityId, string policyId)
        {
            return EndpointManagerEngine.DeletePolicy(entityId, policyId);
        }

        /// <summary>
        /// Delete a backup location
        /// </summary>
        public bool DeleteBackupLocation(string entityId, string backupLocationId)
        {
            return EndpointManagerEngine.DeleteBackupLocation(entityId, backupLocationId);
        }

        /// <summary>
        /// Deletes the customer and all his data
        /// </summary>
        public bool DeleteCustomerWithData(string entityId)
        {
            return EndpointManagerEngine.DeleteCustomerWithData(entityId);
        }

        /// <summary>
        /// Mark all customer data as deleted including the customer, accounts in cloud, policies, backup locations and endpoints.
        /// </summary>
        public bool MarkCustomerDeleted(string entityId)
        {
            return EndpointManagerEngine.MarkCustomerDeleted(entityId);
        }

        /// <summary>
        /// Mark Endpoints as failed to assign, it happens when there is an error on upgrade or renewal.
        /// </summary>
        public void MarkEndpointsFailedToAssign(List<string> endpointIds)
        {
            EndpointManagerService.MarkEndpointsAsFailedToAssign(endpointIds);
        }

        /// <summary>
        /// Approve endpoint
        /// </summary>
        public EndpointInfo ApproveEndpoint(string endpointId, string replaceEndpointId, string policyId, string entityId)
        {
            return EndpointManagerEngine.ApproveEndpoint(endpointId, replaceEndpointId, policyId, entityId);
        }

        /// <summary>
        /// Assign policy
        /// </summary>
        public void AssignPolicy(string policyId, string endpointId)
        {
            EndpointManagerEngine.AssignPolicy(policyId, endpointId);
        }

        /// <summary>
        /// Unapprove endpoint
        /// </summary>
        public bool UnapproveEndpoint(string endpointId, string entityId)
        {
            return EndpointManagerEngine.UnapproveEndpoint(endpointId, entityId);
        }

        /// <summary>
        /// Delete endpoint data
        /// </summary>
        public bool DeleteEndpointData(string endpointId, string entityId, bool endpointDeleted)
        {
            return EndpointManagerEngine.DeleteEndpointData(endpointId, entityId, endpointDeleted);
        }

        public string GetDefaultPolicyId(string entityId)
        {
            return ConfigProvider.GetInstance().GetDefaultPolicyId(entityId);
        }

        /// <summary>
        /// Guards commands sent to an endpoint. It returns true only when the endpoint is currently
        /// connected and, if entityId is given, belongs to that entity. A null entityId skips the
        /// ownership test, so any connected endpoint passes. Example: endpoint E connected under
        /// entity A and called with entityId B logs a warning and returns false.
        /// </summary>
        private bool CheckEndpoint(string entityId, string endpointId)
        {
            var endpointDetails = EndpointManagerService.GetConnectedEndpointInfo(endpointId);
            if (endpointDetails == null)
            {
                log.Warn("Endpoint " + endpointId + " is not connected.");
                return false;
            }

            if (entityId != null && endpointDetails.EntityId != entityId)
            {
                log.Warn("Endpoint " + endpointId + " found in entity " + endpointDetails.EntityId + " not in " + entityId + ".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Start backup
        ///
        /// </summary>
        public void StartBackup(string entityId, string endpointId, bool manualBackup)
        {
            // A disconnected endpoint, or one owned by another entity, only produces a warning in
            // the log. The caller gets no error or return value saying the backup did not start.
            if (!CheckEndpoint(entityId, endpointId))
            {
                return;
            }

            EndpointManagerService.StartBackup(endpointId, manualBackup);
        }

        /// <summary>
        /// Start restore
        /// </summary>
        public void StartRestore(RestoreDetails restoreDetails)
        {
            // Unlike StartBackup, no connection or ownership check is made before the restore
            // details are handed to the service.
            EndpointManagerService.StartRestore(restoreDetails);
        }

        /// <summary>
        /// Runs a restore as a scheduled job in the manager process. The job receives the shared
        /// result store and CMC client provider, and reports progress through updateProgressEvent.
        /// The method returns once the job is queued, not when the restore finishes.
        /// </summary>
        public void StartEpmRestore(RestoreDetails restoreDetails, EventHandler<EpmJobProgress> updateProgressEvent, bool isLicensed)
        {
            try
            {
                var restoreJob = new RestoreJob(restoreDetails, resultStore, cmcClientProvider, updateProgressEvent, isLicensed);

                JobScheduler.Instance.AddJob(restoreJob);
            }
            catch (Exception ex)
            {
                // Failures while building or queuing the job are logged and not rethrown, so this
                // call does not tell the caller whether the restore was scheduled.
                log.Error("UIFunctions | StartRestore | Error", ex);
            }
        }

        /// <summary>
        /// Gets the operation history
        /// </summary>
        public OperationHistoryPaged GetOperationHistory(int pageSize, int page, string endpointId, JobOperationTypes jobOperationType)
        {
            // Takes the shared read lock, so history reads can overlap each other but not a writer
            // holding the same static lock. Only the operation type, endpoint id and paging values
            // come from the caller; the four other filter arguments are passed as null.
            using (resultStoreLock.Read())
            {
                return resultStore.GetOperationHistory(jobOperationType, endpointId, null, null, null, null, pageSize, page);
            }
        }

        public void StartFromScratchRepair(string entityId, string endpointId)
        {
            EndpointManagerService.HandleStartFromScratchRepair(entityId, endpointId);
        }

        public string GetMachineName()
        {
            return Utilities.GetMachineName();
        }

        /// <summary>
        /// A null or empty endpointId creates the folder on the manager machine itself; any other
        /// value sends the request to that endpoint through the engine. ListDirectory, GetDriveList
        /// and TestNetworkConnection follow the same rule.
        /// </summary>
        public WelleRix.Contracts.Dto.Enums.Common.CreateNewFolderResult CreateDirectory(string endpointId, string path, string folderName)
        {
            if (String.IsNullOrEmpty(endpointId))
            {
                return DirectoryOperations.CreateDirectory(path, folderName);
            }

            return EndpointManagerEngine.CreateDirectoryOnEndpoint(endpointId, path, folderName);
        }
        public List<DirectoryDetails> ListDirectory(string endpointId, string root, bool ignoreHiddenOrSystem)
        {
            if (String.IsNullOrEmpty(endpointId))
            {
                return DirectoryOperations.ListDirectory(root, ignoreHiddenOrSystem);
            }

            return EndpointManagerEngine.ListDirectoryFromEndpoint(endpointId, root, ignoreHiddenOrSystem);
        }

        /// <summary>
        /// Get the list of logical volumes mounted on current Operating System
        /// </summary>
        /// <returns></returns>
        public List<EndPointBackup.Contracts.Data.DriveInfo> GetDriveList(string endpointId)
        {
            // This local branch walks every physical disk and its volumes. It returns one
            // DriveInfo for each volume that has a logical drive and is not a system volume.
            // Example: a disk holding a system volume and a data volume with a logical drive
            // yields one entry, for the data volume.
            if (String.IsNullOrEmpty(endpointId))
            {
                // A new provider factory for the manager profile is built for this call. The
                // returned map groups the volumes under their physical disk.
                Dictionary<PhysicalDisk, List<VolumeDetails>> systemPartitionDictionary = GetWindowsAgentProviderFactory().GetDisksAndVolumes(log);
                List<EndPointBackup.Contracts.Data.DriveInfo> volumeList = new List<EndPointBackup.Contracts.Data.DriveInfo>();

                foreach (KeyValuePair<PhysicalDisk, List<VolumeDetails>> partitionInfo in systemPartitionDictionary)
                {
                    foreach (VolumeDetails volumeDetails in partitionInfo.Value)
                    {
                        EndPointBackup.Contracts.Data.DriveInfo driveInfo;
                        LogicalDrive logDrive = volumeDetails.LogicalDrive;
                        // Volumes without a logical drive have no device id, file system or free
                        // space to report, so they add no entry.
                        if (logDrive != null)
                        {
                            //hide system or hidden partitions, this is an unsupported endpoint for backup or restore.
                            if (!volumeDetails.IsSystemVolume)
                            {
                                // VolumeName repeats DeviceId rather than holding a volume label,
                                // and FreeSpace is converted to a 64-bit count.
                                driveInfo = new EndPointBackup.Contracts.Data.DriveInfo()
                                {
                                    DeviceId = logDrive.DeviceId,
                                    VolumeName = logDrive.DeviceId, //for disk restore
                                    FileSystem = logDrive.FileSystem,
                                    Description = logDrive.Description,
                                    FreeSpace = Convert.ToInt64(logDrive.FreeSpace),
                                    VolumeSerialNumber = logDrive.VolumeSerialNumber
                                };

                                volumeList.Add(driveInfo);
                            }
                        }
                    }
                }

                return volumeList;
            }

            // In the remote branch the endpoint builds its own list; the filtering above applies
            // only to the manager machine.
            return EndpointManagerEngine.GetDriveListFromEndpoint(endpointId);
        }

        public RestorableEndpoints GetRestorableEndpoints(string entityId, bool isUnconfigured)
        {
            return EndpointManagerEngine.GetRestorableEndpoints(entityId, isUnconfigured);
        }

        public EndpointInfo GetEndpointInfo(string endpointId)
        {
            return EndpointManagerEngine.GetEndpointInfo(endpointId);
        }

        /// <summary>
        /// The arguments are swapped when forwarding: the engine takes the location first and the
        /// realm id second.
        /// </summary>
        public List<DateTime> GetRestorableVersionsForRealm(string realmId, AzureBackupLocation location)
        {
            return EndpointManagerEngine.GetRestorableVersionsForRealm(location, realmId);
        }

        public List<RestorableVersionDetails> GetRestorableVersions(string endpointId, AzureBackupLocation location)
        {
            return EndpointManagerEngine.GetRestorableVersions(endpointId, location);
        }

        public void UpdateFileBrowsingActivityTime(string sessionId)
        {
            EndpointManagerEngine.UpdateFileBrowsingActivityTime(sessionId);
        }

        /// <summary>
        /// Returns a session id for one location, realm, endpoint and version timestamp.
        /// ListFileBrowsingFilesInFolder, UpdateFileBrowsingActivityTime and EndFileBrowsingSession
        /// all take that id.
        /// </summary>
        public string StartFileBrowsingSession(
            AzureBackupLocation location, string realmId, string endpointId, DateTime versionTimestamp)
        {
            return EndpointManagerEngine.StartFileBrowsingSession(location, realmId, endpointId, versionTimestamp);
        }

        public List<FileInfoNtfs> ListFileBrowsingFilesInFolder(string sessionId, string folderId, string searchTerm, bool includeFolders)
        {
            return EndpointManagerEngine.ListFileBrowsingFilesInFolder(sessionId, folderId, searchTerm, includeFolders);
        }

        public bool EndFileBrowsingSession(string sessionId)
        {
            return EndpointManagerEngine.EndFileBrowsingSession(sessionId);
        }

        /// <summary>
        /// Returns current installation product version
        /// </summary>
        /// <returns></returns>
        public string RetrieveProductVersion()
        {
            // Stays null unless the service version is read. A failure is logged and null is
            // returned instead of an exception.
            string productVersion = null;
            try
            {
                productVersion = Utilities.GetServiceVersion();
            }
            catch (Exception ex)
            {
                log.Error("Failed to retrieve product version", ex);
                return productVersion;
            }
            return productVersion;
        }

        /// <summary>
        /// Returns information about licensing status
        /// </summary>
        /// <returns></returns>
        public LicenseInformation RetrieveLicenseInformation()
        {
            return EndpointManagerEngine.GetLicenseInformation();
        }

        /// <summary>
        /// Uses the same connection and ownership check as StartBackup. If the check fails, the
        /// abort is skipped and only a warning is logged.
        /// </summary>
        public void AbortJob(string entityId, string endpointId, string jobId)
        {
            if (!CheckEndpoint(entityId, endpointId))
            {
                return;
            }

            EndpointManagerService.AbortJob(endpointId, jobId);
        }

        public void ConnectToSocket()
        {
            try
            {
                // Starts the socket connection. Exceptions raised by this call are logged rather
                // than passed back to the UI.
                cmcClientProvider.SocketClient.ConnectAsync();
            }
            catch (Exception ex)
            {
                log.Error("UIFunctions | ConnectToSocket | Error", ex);
            }
        }

        /// <summary>
        /// Local cleanup happens only after the CMC confirms unregistration: the licence is removed
        /// first, then the stored CMC settings are cleared. If the remote call returns false or
        /// throws, nothing local is touched and false is returned.
        /// </summary>
        public bool Unregister()
        {
            bool isSuccess = false;
            try
            {
                isSuccess = cmcClientProvider.Access.Unregister();

                if (isSuccess)
                {
                    EndpointManagerEngine.RemoveLicense();
                    EndpointManagerEngine.ClearCmcSettings();
                }
            }
            catch (Exception ex)
            {
                log.Error("UIFunctions | Unregister | Error", ex);
            }

            return isSuccess;
        }

        public bool LaunchErrorToolExternally()
        {
            bool isSuccess = false;
            try
            {
                // isSuccess becomes true whenever the launch call returns without throwing. An
                // exception is logged and leaves it false.
                ErrorReporterProvider.GetInstance().LaunchToolExternally();
                isSuccess = true;
            }
            catch (Exception ex)
            {
                log.Error("UIFunctions | LaunchErrorToolExternally | Error", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Built once, when the class is first initialised, and then shared. The OS version and the
        /// server and TLS 1.2 support flags keep the values read at that moment, and
        /// GetLocalOsVersionInfo returns this same instance on every call.
        /// </summary>
        private static readonly OsVersionInfo osVersionInfo = new OsVersionInfo
        {
            OsVersion = Utilities.GetOsVersion(),

            IsSupported = Utilities.IsServerOsSupported(),
            IsTls12Supported = SupportProvider.IsTls12Supported()
        };

        public OsVersionInfo GetLocalOsVersionInfo()
        {
            return osVersionInfo;
        }

        public bool IsLocalAddress(string address)
        {
            return NetworkHelpers.IsLocalMachine(address);
        }

        /// <summary>
        /// Returns whatever the CMC returns, or null when the call throws.
        /// </summary>
        public EndpointMspDetailsBrief GetMspDetails(EndpointBackupAuthenticationDetailsBrief physicalServerAuthenticationDetails)
        {
            EndpointMspDetailsBrief mspDetails = null;
            try
            {
                mspDetails = cmcClientProvider.Access.GetMspDetails(physicalServerAuthenticationDetails);
            }
            catch (Exception ex)
            {
                log.Error("UIFunctions | GetMspDetails | Error", ex);
            }

            return mspDetails;
        }

        /// <summary>
        /// Registers this manager with the CMC and, on success, updates local state. It saves the
        /// returned settings, syncs data, opens the socket connection, applies the latest
        /// subscription licence and records the MSP public IP in the allowed-address list. It
        /// returns true only when the CMC returned settings and every later step completed. A null
        /// result or any exception gives false.
        /// </summary>
        public bool Register(string customerEntityId, List<string> migratedCustomerIds, bool replaceExistingEpm = false)
        {
            try
            {
                log.Info("Registering endpoint manager");

                // A prior successful ImportConfigDatabases forces replace mode even when the
                // caller passed false, so the imported configuration is not cleared below.
                replaceExistingEpm |= replaceExistingEpmMode;

                if (!replaceExistingEpm)
                {
                    log.Info("Not migrating existing config, clearing config");
                    // Clearing happens before the CMC call, so it does not depend on the
                    // registration succeeding.
                    EndpointManagerEngine.ClearDatabases();
                }

                CmcSettings result = cmcClientProvider.Access.Register(customerEntityId, migratedCustomerIds, replaceExistingEpm);
                if (result != null)
                {
                    // The settings are stored before the sync and the socket connection that
                    // follow.
                    EndpointManagerEngine.UpdateCmcSettings(result);
                    // SyncData receives the import flag itself, not the combined
                    // replaceExistingEpm. The flag is then reset so a later registration starts
                    // without it.
                    EndpointManagerService.SyncData(replaceExistingEpmMode);
                    replaceExistingEpmMode = false;
                    cmcClientProvider.SocketClient.ConnectAsync();

                    // A null licence brief leaves the current licence as it is, and an empty key
                    // removes the licence. Otherwise the MSP id is saved, the key is activated and
                    // a licence check runs.
                    var physicalServerLicenseBrief = cmcClientProvider.Licensing.RetrieveLatestSubscriptionBasedLicenseKey();
                    if (physicalServerLicenseBrief != null)
                    {
                        LicensingProvider licensingProvider = LicensingProvider.GetInstance();
                        if (String.IsNullOrEmpty(physicalServerLicenseBrief.Key))
                        {
                            log.Info("Received empty key after registering. clearing license...");
                            EndpointManagerEngine.RemoveLicense();
                        }
                        else
                        {
                            // IMPORTANT: Make sure the LicensingProvider allows us to save the new MSP before allowing customer to activate the key.
                            // This is because there is a check to validate that the request is for a known MSP
                            EndpointManagerEngine.SaveMyMspId(physicalServerLicenseBrief.MyMspCustomerId);
                            EndpointManagerEngine.ActivateKey(physicalServerLicenseBrief.Key);
                            // LicenseCheck gets false as its second argument here, whereas
                            // ActivateAndCheckKey passes the activation result.
                            EndpointManagerEngine.LicenseCheck(true, false);
                        }
                    }

                    // Replaces the previous MSP public IP with the newly returned one, in both the
                    // allowed-address list and the stored settings. This can raise
                    // restartServiceEvent.
                    UpdateManagerIpAddress(result.MspDetails.PublicIp);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from clearing, registering, syncing or licensing ends up here.
                // Steps already done, such as cleared databases or saved settings, are not undone.
                log.Error("UIFunctions | Register | Error", ex);
            }

            return false;
        }

        public void ActivateAndCheckKey(string licenseKey)
        {
            // The activation result goes straight into LicenseCheck, so the check runs even when
            // activation failed.
            var success = EndpointManagerEngine.ActivateKey(licenseKey);
            EndpointManagerEngine.LicenseCheck(true, success);
        }

        public void RemoveLicense()
        {
            EndpointManagerEngine.RemoveLicense();
        }

        private Lannoto.WindowsAgent.Factory.Providers GetWindowsAgentProviderFactory()
        {
            // Each call builds a new provider factory for the manager profile; nothing is cached.
            return new Lannoto.WindowsAgent.Factory.Providers(ProfileNames.Manager.ToString());
        }

        public CmcSettings GetCmcSettings()
        {
            return EndpointManagerEngine.GetCmcSettings();
        }

        public CmcConnectionState GetCmcConnectionState()
        {
            // Returns the last connection state the CMC client provider recorded, without
            // contacting the CMC.
            return cmcClientProvider.LatestCmcConnectionStateUpdate;
        }

        public EndpointMspDetailsBrief GetCachedMspDetails()
        {
            // Reads the MSP details saved in the CMC settings. It returns null while the manager
            // has no settings.
            CmcSettings settings = EndpointManagerEngine.GetCmcSettings();
            if (settings == null)
            {
                return null;
            }

            return settings.MspDetails;
        }

        public bool IsCustomerEncryptionKeySet(string entityId)
        {
            // Only reports whether a password is stored for the entity; the password itself is not
            // returned.
            return ConfigProvider.GetInstance().IsCustomerEncryptionPasswordSet(entityId);
        }

        public void UpdateCustomerEncryptionKey(string entityId, string customerName, string encryptionPassword)
        {
            EndpointManagerEngine.UpdateCustomerEncryptionKey(entityId, customerName, encryptionPassword);
        }

        public EndpointCounts GetEndpointCounts()
        {
            return EndpointManagerService.GetEndpointCounts();
        }

        /// <summary>
        /// Builds the manager summary from local sources only: the epm_port app setting (null when
        /// the key is absent), endpoint counts, config backup status and the machine name.
        /// </summary>
        public ManagerDetailsBrief GetManagerDetails()
        {
            ConfigProvider configProvider = ConfigProvider.GetInstance();
            bool isConfigBackupDirSet = !String.IsNullOrEmpty(configProvider.GetConfigBackupLocation());
            bool configBackupsFailing = configProvider.IsAnyConfigBackupFailing();
            string port = ConfigurationManager.AppSettings["epm_port"];

            var result = new ManagerDetailsBrief
            {
                Port = port,
                EndpointCounts = GetEndpointCounts(),
                IsConfigBackupDirSet = isConfigBackupDirSet,
                ManagerName = Utilities.GetMachineName(),
                ConfigBackupsFailing = configBackupsFailing
            };

            EndpointMspDetailsBrief cachedMspDetails = GetCachedMspDetails();
            // Ip and MspName are filled only when cached MSP details exist, so a manager without
            // CMC settings leaves them unset.
            if (cachedMspDetails != null)
            {
                result.Ip = cachedMspDetails.PublicIp;
                result.MspName = cachedMspDetails.MspDetails.DisplayName;
            }


            return result;
        }

        public int GetPolicyEndpointCount(string entityId, string policyId)
        {
            return ConfigProvider.GetInstance().GetPolicyEndpointCount(entityId, policyId);
        }

        public AzureBackupLocation GetBackupLocation(string entityId, string backupLocationId, bool includeConnectionString)
        {
            return EndpointManagerEngine.GetBackupLocation(entityId, backupLocationId, includeConnectionString);
        }

        public void ClearDatabases()
        {
            EndpointManagerEngine.ClearDatabases();
        }

        public bool ImportConfigDatabases(string customerId, string password, string importConnectionString, Dictionary<string, string> backupLocationConnectionStrings)
        {
            // replaceExistingEpmMode is set only when the import succeeds, so after a failed
            // import the next Register still clears the databases.
            if (!EndpointManagerEngine.ImportConfigDatabases(customerId, password, importConnectionString, backupLocationConnectionStrings))
            {
                return false;
            }

            replaceExistingEpmMode = true;
            return true;
        }

        /// <summary>
        /// Checks a storage connection string and reports whether it can be used for the requested
        /// location type. Any failure, including exceptions from parsing or from the live
        /// connection test, gives Failed. A working store can still be downgraded to
        /// FailedDuplicate, or for customer locations to WarningInUseAsConfigBackupLocation.
        /// </summary>
        public TestBackupLocationConnectivityResult TestAzureConnection(TestBackupLocationConnectivityType connectivityType, string entityId, string backupLocationId, string connectionString)
        {
            TestBackupLocationConnectivityResult result = TestBackupLocationConnectivityResult.Failed;

            try
            {
                bool isSasUri;
                // The storage account name parsed from the string serves as the backup location id
                // in every comparison below. isSasUri tells whether a SAS URI was given.
                string detectedBackupLocationId = Utilities.GetAccountNameFromSasOrConnString(connectionString, out isSasUri);
                if (string.IsNullOrEmpty(detectedBackupLocationId))
                {
                    // Thrown rather than returned, so the catch logs it and the result stays
                    // Failed.
                    throw new Exception("Failed to find account name");
                }

                // An empty backupLocationId skips this match. A given id must equal the parsed
                // account name, so a string for account B is rejected when tested against location
                // A.
                if (!string.IsNullOrEmpty(backupLocationId))
                {
                    if (backupLocationId != detectedBackupLocationId)
                    {
                        log.Error("Azure test connection failed. Storage account mismatch.");
                        return TestBackupLocationConnectivityResult.Failed;
                    }
                }

                // A SAS URI is accepted only for a config backup location. For other types the
                // test fails here, before any network access.
                if (connectivityType != TestBackupLocationConnectivityType.ConfigBackupLocation && isSasUri)
                {
                    log.Error("SAS connection strings are only supported for config backup locations");
                    return TestBackupLocationConnectivityResult.Failed;
                }

                ConfigProvider configProvider = ConfigProvider.GetInstance();

                // Uses CurrentProfileName, not the manager profile used by
                // GetWindowsAgentProviderFactory.
                Lannoto.WindowsAgent.Factory.Providers wap = new Lannoto.WindowsAgent.Factory.Providers(CurrentProfileName);

                WindowsAgentLocation cloudLocation = WindowsAgentLocation.CreateLocationFromConnString(connectionString, Guid.Empty.ToString());
                IStore azureStore = wap.GetSblStoreProvider(cloudLocation, log);

                // Init runs before TestConnection. An exception from either one leaves the result
                // at Failed.
                azureStore.Init();
                azureStore.TestConnection();

                result = TestBackupLocationConnectivityResult.Success;

                // For a config backup location, the account must not already be used by a vault
                // customer or as any customer backup location; either match gives FailedDuplicate.
                // The second lookup runs only if the first found nothing.
                if (connectivityType == TestBackupLocationConnectivityType.ConfigBackupLocation)
                {
                    log.Info("Checking if there is a backup location in config with same storage account name");
                    var onPremCustomers = EndpointManagerEngine.GetVaultBackupLocationCustomers(detectedBackupLocationId);
                    if (onPremCustomers.Any())
                    {
                        log.Info(string.Format("Found {0} using the backup location", onPremCustomers.Count));
                        result = TestBackupLocationConnectivityResult.FailedDuplicate;
                    }

                    if (result == TestBackupLocationConnectivityResult.Success)
                    {
                        // Looked up with a null entity id. A location whose Id equals the parsed
                        // account name counts as a duplicate.
                        var backupLocations = EndpointManagerEngine.ListBackupLocations(null, false, false);
                        if (backupLocations != null)
                        {
                            //check for customer backup locations.
                            AzureBackupLocation customerBackupLocation =
                                backupLocations.FirstOrDefault(x => x.Id == detectedBackupLocationId);

                            if (customerBackupLocation != null)
                            {
                                log.Info("Storage account is in use by as a customer backup location.");
                                result = TestBackupLocationConnectivityResult.FailedDuplicate;
                            }
                        }
                    }
                }
                else if (connectivityType == TestBackupLocationConnectivityType.CustomerBackupLocation)
                {
                    log.Info("Checking if there is a backup location in config with same storage account name");
                    if (entityId != null)
                    {
                        var backupLocations = EndpointManagerEngine.ListBackupLocations(null, false, false);
                        if (backupLocations != null)
                        {
                            //check for other customers' backup locations.
                            AzureBackupLocation customerBackupLocation =
                                backupLocations.FirstOrDefault(x => x.Id == detectedBackupLocationId && x.EntityId != entityId);

                            if (customerBackupLocation != null)
                            {
                                log.Info("Backup location is in use by another customer.");
                                result = TestBackupLocationConnectivityResult.FailedDuplicate;
                            }
                        }
                    }

                    if (result == TestBackupLocationConnectivityResult.Success)
                    {
                        log.Info("Checking if the config backup location is to the same storage account");
                        string configLocation = GetConfigBackupLocation();
                        // The match is a substring test on the stored config backup location
                        // string. A match yields only a warning result, not a failure.
                        if (configLocation != null && configLocation.Contains(detectedBackupLocationId))
                        {
                            result = TestBackupLocationConnectivityResult.WarningInUseAsConfigBackupLocation;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Azure test connection failed.", ex);
            }

            return result;
        }

        public List<BackupLocationCustomer> GetBackupLocationCustomers(string backupLocationId)
        {
            return EndpointManagerEngine.GetBackupLocationCustomers(backupLocationId);
        }

        public BackupLocationAvailablityStatus TestNetworkConnection(string endpointId, string networkPath, string networkDomain, string networkUsername, string networkPassword)
        {
            if (String.IsNullOrEmpty(endpointId))
            {
                return Utilities.CheckNetworkLocation(networkPath, networkDomain, networkUsername, networkPassword);
            }

            return EndpointManagerEngine.TestNetworkConnectionOnEndpoint(endpointId, networkPath, networkDomain, networkUsername, networkPassword);
        }

        public void GenerateErrorReport(List<ErrorReportDetails> errorReportDetailsList)
        {
            // Entries without an endpoint id produce a report on the manager itself. Entries with
            // one are sent to the endpoint only if it is connected under the given entity. The try
            // wraps the whole loop, so an exception on one entry skips the remaining entries and
            // is only logged.
            try
            {
                if (errorReportDetailsList != null)
                {
                    foreach (var errorReportDetails in errorReportDetailsList)
                    {
                        if (String.IsNullOrEmpty(errorReportDetails.EndpointId))
                        {
                            ErrorReporterProvider.GetInstance().GenerateReportAsync(errorReportDetails, null);
                        }
                        else if (CheckEndpoint(errorReportDetails.EntityId, errorReportDetails.EndpointId))
                        {
                            EndpointManagerService.GenerateErrorReport(errorReportDetails);
                        }
                        else
                        {
                            log.Warn("Could not generate error report as endpoint is unreachable");
                        }
                    }
                }
                else
                {
                    log.Warn("No error report details received");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occurred", ex);
            }
        }

        public bool StartUpgrade(string version, string checksum, string certificateThumbprint)
        {
            try
            {
                // If version, checksum or thumbprint is missing, nothing is attempted and false is
                // returned. Otherwise the helper's result is returned, and exceptions are logged
                // and turned into false.
                if (String.IsNullOrEmpty(version) || String.IsNullOrEmpty(checksum) || String.IsNullOrEmpty(certificateThumbprint))
                {
                    log.Warn("No error report details received");
                }
                else
                {
                    var upgradeHelper = new UpgradeHelper(log);
                    return upgradeHelper.UpgradeInstallation(version, checksum, certificateThumbprint);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occurred", ex);
            }

            return false;
        }

        /// <summary>
        /// Checks that a configuration backup folder can be reached and that password matches the
        /// one it was made with. KCV.txt in the folder must hold a number. The password is turned
        /// into a key with the config pepper, and the key's check value is compared with that
        /// number. A mismatch gives WrongKey, and Success requires a match.
        /// </summary>
        public TestImportPathReturn TestImportPath(LocationDetails locationDetails, string password)
        {
            // Only UNC paths get the network check, and only they need NetworkCredentials; other
            // types go straight to reading the file.
            if (locationDetails.LocationType == LocationType.UNC)
            {
                if (Utilities.CheckNetworkLocation(locationDetails.Path, locationDetails.NetworkCredentials.Domain, locationDetails.NetworkCredentials.Username, (string)locationDetails.NetworkCredentials.Password) != BackupLocationAvailablityStatus.Available)
                {
                    return TestImportPathReturn.NotFound;
                }
            }

            string pathToKcvFile = Path.Combine(locationDetails.Path, "KCV.txt");

            try
            {
                // A missing or unreadable file, or text that does not parse as a long, is caught
                // below and reported as NotFound, not WrongKey.
                long originalKcv = long.Parse(File.ReadAllText(pathToKcvFile));

                var cryptographyProvider = new CryptographyProvider();
                var configCryptoKey = cryptographyProvider.CreateEncryptionKey(password, Security.Constants.ConfigPepper);

                //failing its not the correct password.
                return originalKcv != configCryptoKey.GenerateKeyCheckValue() ? TestImportPathReturn.WrongKey : TestImportPathReturn.Success;
            }
            catch (Exception ex)
            {
                log.Error("Failed to check configuration backup path.", ex);
            }

            return TestImportPathReturn.NotFound;
        }

        /// <summary>
        /// Unlike the local branch of TestNetworkConnection, exceptions here are caught and
        /// reported as Unknown.
        /// </summary>
        public BackupLocationAvailablityStatus VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password)
        {
            try
            {
                return Utilities.CheckNetworkLocation(uncPath, domain, username, password);
            }
            catch(Exception ex)
            {
                log.Warn("VerifyNetworkBackupLocation threw an exception", ex);
                return BackupLocationAvailablityStatus.Unknown;
            }
        }

        public void UpdateLastSubscriptionUsageSync()
        {
            EndpointManagerEngine.UpdateLastSubscriptionUsageSync();
        }

        public string GetConfigBackupLocation()
        {
            return ConfigProvider.GetInstance().GetConfigBackupLocation();
        }

        public void UpdateConfigBackupLocation(string configBackupLocation)
        {
            EndpointManagerEngine.UpdateConfigBackupLocation(configBackupLocation);
        }

        /// <summary>
        /// Swaps the stored MSP public IP for managerIpAddress. The old value is removed from the
        /// allowed-address list, the new one is put first, the list is saved and the settings are
        /// written back. Example: list [old, x] with new value n becomes [n, x]. If n was already
        /// listed, AddAllowedIpsToSSL drops the later copy, keeping the one at the front.
        /// </summary>
        public void UpdateManagerIpAddress(string managerIpAddress)
        {
            CmcSettings cmcSettings = EndpointManagerEngine.GetCmcSettings();
            var existingIps = GetAllowedIpsToSSL();
            // Remove drops only the first matching entry and does nothing when the old IP is not
            // in the list.
            existingIps.Remove(cmcSettings.MspDetails.PublicIp);
            cmcSettings.MspDetails.PublicIp = managerIpAddress;
            existingIps.Insert(0, managerIpAddress);
            AddAllowedIpsToSSL(existingIps);
            EndpointManagerEngine.UpdateCmcSettings(cmcSettings);
        }

        public List<CustomerInfo> GetCustomerListFromConfigBackup(string mspId, string connectionString)
        {
            return EndpointManagerEngine.GetCustomerInfoListFromConfigBackup(mspId, connectionString);
        }

        public List<AzureBackupLocation> GetBackupLocationsFromConfigBackup(string customerId, string connectionString)
        {
            return EndpointManagerEngine.GetBackupLocationsFromConfigBackup(customerId, connectionString);
        }

        public Dictionary<string, bool> ValidateCustomerEncryptionKeys(string configConnectionString, Dictionary<string, string> customerPasswords)
        {
            return EndpointManagerEngine.ValidateCustomerEncryptionKeys(configConnectionString, customerPasswords);
        }

        public bool IsAnyConfigBackupFailing()
        {
            return ConfigProvider.GetInstance().IsAnyConfigBackupFailing();
        }

        /// <summary>
        /// Normalises the list and stores it as the customDnsEntries setting. Each entry is
        /// trimmed, duplicates after trimming are dropped with the first kept, and the rest are
        /// joined with semicolons. Example: [" a", "a ", "b"] becomes "a;b". Only when the setting
        /// is written is restartServiceEvent raised with true and true returned; any exception is
        /// logged and gives false.
        /// </summary>
        public bool AddAllowedIpsToSSL(List<String> ipAddressList)
        {
            bool result = false;
            try
            {
                var ipaddresses = new List<String>();
                foreach (String ip in ipAddressList)
                {
                    var ipString = ip.TrimStart().TrimEnd();
                    if (!ipaddresses.Contains(ipString))
                    {
                        ipaddresses.Add(ipString);
                    }
                }

                // An empty input list produces an empty string. It is still written and still
                // triggers the restart event if the write succeeds.
                var newIps = "" + String.Join(";", ipaddresses);
                if (Utilities.SetConfigValue("customDnsEntries", newIps))
                {
                    restartServiceEvent(null, true);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("UIFunctions | AddAllowedIpsToSSL | Error", ex);
            }

            return result;
        }

        /// <summary>
        /// Reads customDnsEntries back as a list split on semicolons, without trimming; "a;b" gives
        /// ["a", "b"]. A blank setting gives an empty list, but an exception gives null, so callers
        /// see both cases.
        /// </summary>
        public List<String> GetAllowedIpsToSSL()
        {
            try
            {
                var ips = Utilities.GetConfigValue("customDnsEntries");
                if (!String.IsNullOrWhiteSpace(ips))
                {
                    return ips.Split(';').ToList();
                }

                return new List<String>();
            }
            catch (Exception ex)
            {
                log.Error("UIFunctions | GetAllowedIpsToSSL | Error", ex);
            }

            return null;
        }

        public bool ValidateCustomerEncryptionKey(string entityId, string customerEncryptionPassword)
        {
            return EndpointManagerEngine.ValidateCustomerEncryptionKey(entityId, customerEncryptionPassword);
        }

        public UserSslCertInfo GetUserSslCertInfo()
        {
            return ConfigProvider.GetInstance().GetUserSslCertInfo(false);
        }

        public void UpdateUserSslCertInfo(UserSslCertInfo userSslCertInfo)
        {
            // The certificate info is saved before restartServiceEvent is raised with false.
            ConfigProvider.GetInstance().UpdateUserSslCertInfo(userSslCertInfo);
            restartServiceEvent(null, false);
        }

        public bool UpdateGroupLabel(GroupLabel groupLabel)
        {
            return EndpointManagerEngine.UpdateGroupLabel(groupLabel);
        }

        public bool UpdateEndpointGroupLabel(string endpointId, string entityId, GroupLabel groupLabel)
        {
            return EndpointManagerEngine.UpdateEndpointGroupLabel(endpointId, entityId, groupLabel);
        }

        public bool DeleteGroupLabel(string groupLabelId, string entityId)
        {
            // Any exception from the delete is swallowed without logging and reported as false.
            try
            {
                ConfigProvider.GetInstance().DeleteGroupLabel(groupLabelId, entityId);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool DisableEndpoints(bool isDisabled, List<string> endpointIds)
        {
            return EndpointManagerEngine.DisableEndpoints(isDisabled, endpointIds);
        }

        public List<SkippedFileInfo> GetSkippedFiles(string endpointId, string entityId, int limit, int offset, string searchTerm, out bool hasMore)
        {
            // hasMore is filled by the engine and passed back to the caller unchanged.
            return EndpointManagerEngine.GetSkippedFiles(endpointId, entityId, limit, offset, searchTerm, out hasMore);
        }

        public void UpdateIgnoredSkippedFiles(string endpointId, string entityId, List<string> fileIds)
        {
            EndpointManagerEngine.UpdateIgnoredSkippedFiles(endpointId, entityId, fileIds);
        }

        /// <summary>
        /// Static, so one lock covers result-store reads for every instance. Its Read() call must
        /// return a disposable, which the using block in GetOperationHistory releases at the end.
        /// </summary>
        private static readonly ReaderWriterLockSlim resultStoreLock = new ReaderWriterLockSlim();
    }
}
