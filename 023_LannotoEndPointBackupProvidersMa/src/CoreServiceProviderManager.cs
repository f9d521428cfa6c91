/*
 * Every public operation sends one call through the static UI functions provider, using Call or
 * Check. These turn exceptions, and false answers where Check is used, into a Failed
 * ServiceReturnResult and trace them under the calling method's name. All session instances share
 * the static client table. SubscribeToCallback adds the calling session to it, and the
 * Send…ToAllClients broadcasts walk a snapshot of it, dropping clients whose callback throws.
 * ToLocation and PolicyLocation turn API-side location data into the agent-side location types
 * that restore and file browsing calls need.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.EndPointBackup.Contracts.Data.Api.Configuration;
using Lannoto.EndPointBackup.Contracts.Data.Api.Restore;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;
using AgentLocationType = Lannoto.WindowsAgent.Contracts.Data.LocationType;
using ApiLocationType = Lannoto.EndPointBackup.Contracts.Data.Api.LocationType;

namespace Lannoto.EndPointBackup.Providers.Manager.CoreService
{
    /// <summary>
    /// The manager's core service for the console UI: one instance per client session. Each call
    /// goes to the manager's UI functions, which the plugin sets before the host opens; a failure
    /// is returned as a Failed outcome. Clients that subscribe get the status events, which go
    /// through CallbackQueueManager to every one of them.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CoreServiceProviderManager : ICoreServiceManager
    {
        /// <summary>
        /// This table is static, so the per-session instances share one table keyed by session id.
        /// It is concurrent because the service runs with ConcurrencyMode.Multiple, and broadcasts,
        /// subscriptions and removals can overlap.
        /// </summary>
        static readonly ConcurrentDictionary<string, ConnectedClientManager> connectedClients = new ConcurrentDictionary<string, ConnectedClientManager>();

        /// <summary>
        /// If this is still null, every wrapped operation fails inside Call with a
        /// NullReferenceException and returns Failed. ConnectToSocket has no wrapper, so the
        /// exception reaches the client.
        /// </summary>
        public static IUiFunctionsManager UiFunctionsProvider { get; set; }

        /// <summary>
        /// These two have the (sender, args) shape of an event handler. Each only hands its payload
        /// to the CallbackQueueManager singleton and calls no client here.
        /// </summary>
        public static void CmcConnectionStateEvent(object sender, CmcConnectionState cmcConnectionState) => CallbackQueueManager.GetInstance().QueueObject(cmcConnectionState);

        public static void OnNotificationEvent(object sender, NotificationDetailsBrief notificationDetailsBrief) => CallbackQueueManager.GetInstance().QueueObject(notificationDetailsBrief);

        /// <summary>
        /// Each broadcast goes through ForEachClient, so one failing client is dropped without
        /// stopping delivery to the rest.
        /// </summary>
        public static void SendCmcConnectionStateToAllClients(CmcConnectionState cmcConnectionState) => ForEachClient(c => c.CmcConnectionStateCallback(cmcConnectionState));

        public static void SendLicenseChangeEventToAllClients(LicenseInformation licenseInformation) => ForEachClient(c => c.LicenseChangeCallback(licenseInformation));

        public static void SendNotificationEventToAllClients(NotificationDetailsBrief notificationDetailsBrief) => ForEachClient(c => c.NotificationCallback(notificationDetailsBrief));

        public static void SendEndpointCountsToAllClients(EndpointCounts endpointCounts) => ForEachClient(c => c.EndpointCountsCallback(endpointCounts));

        public static void SendEndpointProgressUpdateToAllClients(string endpointId, JobProgress jobProgress) => ForEachClient(c => c.ProgressCallback(endpointId, jobProgress));

        public static void CloseClientConnections()
        {
            // The keys are copied first so entries can be removed while looping. Only a successful
            // TryRemove leads to Close, so two overlapping calls cannot close the same client
            // twice.
            foreach (string sessionId in connectedClients.Keys.ToList())
            {
                if (connectedClients.TryRemove(sessionId, out ConnectedClientManager client))
                {
                    client.Close();
                }
            }
        }

        /// <summary>
        /// A client whose callback fails has gone away: it is dropped.
        /// </summary>
        static void ForEachClient(Action<ConnectedClientManager> callback)
        {
            // ToList takes a snapshot, so clients that subscribe or get dropped during the loop do
            // not disturb it.
            foreach (var client in connectedClients.ToList())
            {
                try
                {
                    callback(client.Value);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Dropping client " + client.Key + " after a failed callback.", ex);
                    // The dropped client is only removed from the table; it is not closed here.
                    connectedClients.TryRemove(client.Key, out _);
                }
            }
        }

        /// <summary>
        /// Registers the calling session for status events.
        /// </summary>
        public void SubscribeToCallback()
        {
            var client = new ConnectedClientManager();
            client.EnableCallback();
            // The indexer overwrites, so a session that subscribes twice keeps only its newest
            // ConnectedClientManager. When SessionId is null, a fresh Guid key is used, and that
            // entry can later be removed only through a failed callback or CloseClientConnections.
            connectedClients[client.SessionId ?? Guid.NewGuid().ToString()] = client;
        }

        static IUiFunctionsManager Ui => UiFunctionsProvider;

        /// <summary>
        /// CallerMemberName fills in the public method's name, so a failed StartBackup traces
        /// "StartBackup failed.". LannotoError is caught first and returned inside the result. Any
        /// other exception is only traced, and the client gets Failed with default data and no
        /// error.
        /// </summary>
        static ServiceReturnResult<T> Call<T>(Func<T> call, [CallerMemberName] string operation = null)
        {
            try
            {
                return new ServiceReturnResult<T>(Outcome.Successful, call());
            }
            catch (LannotoError error)
            {
                Tracer.Error(operation + " failed.", error);
                return new ServiceReturnResult<T>(Outcome.Failed, default(T), error);
            }
            catch (Exception ex)
            {
                Tracer.Error(operation + " failed.", ex);
                return new ServiceReturnResult<T>(Outcome.Failed, default(T));
            }
        }

        /// <summary>
        /// A call that answers false counts as failed.
        /// </summary>
        static ServiceReturnResult Check(Func<bool> call, [CallerMemberName] string operation = null)
        {
            // The operation name is passed on explicitly so the trace names the public method, not
            // Check. Example: the call returns false, so Call gives Successful with Data false,
            // and that becomes Failed. An exception gives Failed with Data defaulting to false,
            // which stays Failed.
            var result = Call<bool>(call, operation);
            return new ServiceReturnResult(result.Outcome == Outcome.Successful && result.Data ? Outcome.Successful : Outcome.Failed);
        }

        /// <summary>
        /// The action is wrapped in a lambda that returns true, so only an exception can make it
        /// fail.
        /// </summary>
        static ServiceReturnResult Call(Action call, [CallerMemberName] string operation = null) => Check(() => { call(); return true; }, operation);

        /// <summary>
        /// The backup location of the endpoint's policy, with its connection string.
        /// </summary>
        static AzureBackupLocation PolicyLocation(string endpointId)
        {
            EndpointInfo endpoint = Ui.GetEndpointInfo(endpointId);
            // First throws InvalidOperationException when no policy comes back; the surrounding
            // Call turns that into Failed.
            EndpointPolicy policy = Ui.ListPolicies(endpoint.EntityId, endpoint.PolicyId).First();
            return Ui.GetBackupLocation(endpoint.EntityId, policy.BackupLocationId, true);
        }

        static BaseLocation ToLocation(LocationBrief location)
        {
            if (location == null)
            {
                // A missing location stays null in the RestoreDetails built by StartRestore.
                return null;
            }
            // A non-blank connection string alone selects the Azure form. Its Id is the account
            // name taken from that string, and the directory, path and credential fields are
            // ignored.
            if (!string.IsNullOrWhiteSpace(location.ConnectionString))
            {
                return new AzureBackupLocation { Id = Utilities.GetAccountNameFromConnString(location.ConnectionString), ConnectionString = location.ConnectionString };
            }
            // API location types without a branch here map to Unknown. Directory locations get no
            // credentials. Every other type gets a LoginCredentials with its password wrapped in
            // LannotoEncryptedString, even when the brief's credential fields are empty.
            return new LocationDetails
            {
                Directory = location.Directory,
                VolumeId = location.VolumeId,
                Path = location.Path,
                LocationType = location.LocationType == ApiLocationType.Network ? AgentLocationType.Network
                    : location.LocationType == ApiLocationType.LocalPeer ? AgentLocationType.LocalPeer
                    : location.LocationType == ApiLocationType.RemotePeer ? AgentLocationType.RemotePeer
                    : location.LocationType == ApiLocationType.Directory ? AgentLocationType.Directory : AgentLocationType.Unknown,
                NetworkCredentials = location.LocationType == ApiLocationType.Directory ? null
                    : new LoginCredentials { Domain = location.Domain, Username = location.Username, Password = new LannotoEncryptedString(location.Password) },
                ControlPort = location.ControlPort,
                DataPort = location.TransmitPort
            };
        }

        /// <summary>
        /// The endpoint's EntityId is looked up first because StartBackup needs the customer as
        /// well as the endpoint.
        /// </summary>
        public ServiceReturnResult StartBackup(string endpointId) => Call(() => Ui.StartBackup(Ui.GetEndpointInfo(endpointId).EntityId, endpointId, true));

        /// <summary>
        /// The version, realm and encryption key all come from RestoreVersion, and both locations
        /// pass through ToLocation. A null RestoreVersion or RestorableEndpointDetails throws while
        /// building the details and yields Failed.
        /// </summary>
        public ServiceReturnResult StartRestore(RestoreDetailsBrief restoreDetails) => Call(() => Ui.StartRestore(new RestoreDetails
        {
            RestoreType = restoreDetails.RestoreType,
            RestoreToZip = restoreDetails.RestoreToZip,
            EncryptionKey = restoreDetails.RestoreVersion.EncryptionKey,
            RestoreVersion = restoreDetails.RestoreVersion.Version,
            RealmId = restoreDetails.RestoreVersion.RealmId,
            BackupLocation = ToLocation(restoreDetails.BackupLocation),
            EndpointToRestore = new EndPointMachineIdentifier(restoreDetails.RestorableEndpointDetails.EndpointId, restoreDetails.RestorableEndpointDetails.EntityId),
            RestoreLocation = ToLocation(restoreDetails.RestoreLocation),
            FileIdsToRestore = restoreDetails.FileIdsToRestore
        }));

        public ServiceReturnResult<string> StartFileBrowsingSession(string realmId, string endpointId, DateTime versionTimestamp) =>
            Call(() => Ui.StartFileBrowsingSession(PolicyLocation(endpointId), realmId, endpointId, versionTimestamp));

        public ServiceReturnResult<List<FileInfoNtfs>> ListFileBrowsingFilesInFolder(string sessionId, string folderId, string searchTerm) =>
            Call(() => Ui.ListFileBrowsingFilesInFolder(sessionId, folderId, searchTerm, true));

        /// <summary>
        /// A false answer from EndFileBrowsingSession counts as failure.
        /// </summary>
        public ServiceReturnResult EndFileBrowsingSession(string sessionId) => Check(() => Ui.EndFileBrowsingSession(sessionId));

        public ServiceReturnResult<string> GetMachineName() => Call(() => Ui.GetMachineName());

        public ServiceReturnResult ApproveEndpoint(string endpointId, string replaceEndpointId, string policyId, string entityId) =>
            Check(() => Ui.ApproveEndpoint(endpointId, replaceEndpointId, policyId, entityId) != null);

        public ServiceReturnResult UnapproveEndpoint(string endpointId, string entityId) => Check(() => Ui.UnapproveEndpoint(endpointId, entityId));

        public ServiceReturnResult DeleteEndpointData(string endpointId, string entityId, bool endpointDeleted) => Check(() => Ui.DeleteEndpointData(endpointId, entityId, endpointDeleted));

        /// <summary>
        /// This is the only operation without a Call or Check wrapper, so its exceptions reach the
        /// client as service faults instead of a Failed outcome.
        /// </summary>
        public void ConnectToSocket() => Ui.ConnectToSocket();

        /// <summary>
        /// Adding goes through UpdatePolicy, and its string result is passed back as Data.
        /// </summary>
        public ServiceReturnResult<string> AddPolicy(EndpointPolicy endpointPolicy) => Call(() => Ui.UpdatePolicy(endpointPolicy));

        public ServiceReturnResult DeletePolicy(string entityId, string policyId) => Check(() => Ui.DeletePolicy(entityId, policyId));

        public ServiceReturnResult SetDefaultPolicy(string entityId, string policyId) => Call(() => Ui.SetDefaultPolicy(entityId, policyId));

        public ServiceReturnResult AssignPolicy(string policyId, string endpointId) => Call(() => Ui.AssignPolicy(policyId, endpointId));

        public ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo() => Call(() => Ui.GetLocalOsVersionInfo());

        public ServiceReturnResult SetConfigBackupLocation(string configBackupLocation) => Call(() => Ui.UpdateConfigBackupLocation(configBackupLocation));

        public ServiceReturnResult<bool> IsLocalAddress(string address) => Call(() => Ui.IsLocalAddress(address));

        public ServiceReturnResult<string> AddBackupLocation(AzureBackupLocation backupLocation) => Call(() => Ui.UpdateBackupLocation(backupLocation));

        public ServiceReturnResult<EndpointMspDetailsBrief> GetMspDetails(EndpointBackupAuthenticationDetailsBrief physicalServerAuthenticationDetails) =>
            Call(() => Ui.GetMspDetails(physicalServerAuthenticationDetails));

        /// <summary>
        /// replaceExistingEpmNode defaults to false when the caller leaves it out.
        /// </summary>
        public ServiceReturnResult<bool> Register(string customerEntityId, List<string> migratedCustomerIds, bool replaceExistingEpmNode = false) =>
            Call(() => Ui.Register(customerEntityId, migratedCustomerIds, replaceExistingEpmNode));

        public ServiceReturnResult<bool> Unregister() => Call(() => Ui.Unregister());

        public ServiceReturnResult<CmcSettings> GetCMCSettings() => Call(() => Ui.GetCmcSettings());

        public ServiceReturnResult<CmcConnectionState> GetCmcConnectionState() => Call(() => Ui.GetCmcConnectionState());

        public ServiceReturnResult<EndpointMspDetailsBrief> GetCachedMspDetails() => Call(() => Ui.GetCachedMspDetails());

        public ServiceReturnResult<ManagerDetailsBrief> GetManagerDetails() => Call(() => Ui.GetManagerDetails());

        public ServiceReturnResult GenerateErrorReport(List<ErrorReportDetails> errorReportDetails) => Call(() => Ui.GenerateErrorReport(errorReportDetails));

        public ServiceReturnResult<LicenseInformation> RetrieveLicenseInformation() => Call(() => Ui.RetrieveLicenseInformation());

        public ServiceReturnResult RemoveLicense() => Call(() => Ui.RemoveLicense());

        /// <summary>
        /// A false answer from StartUpgrade is reported as Failed.
        /// </summary>
        public ServiceReturnResult StartUpgrade(string version, string checksum, string certificateThumbPrint) => Check(() => Ui.StartUpgrade(version, checksum, certificateThumbPrint));

        public ServiceReturnResult<string> RetrieveProductVersion() => Call(() => Ui.RetrieveProductVersion());

        public ServiceReturnResult UpdateCustomerEncryptionKey(string entityId, string customerName, string encryptionPassword) =>
            Call(() => Ui.UpdateCustomerEncryptionKey(entityId, customerName, encryptionPassword));

        public ServiceReturnResult StartFromScratchRepair(string entityId, string endpointId) => Call(() => Ui.StartFromScratchRepair(entityId, endpointId));

        public ServiceReturnResult<TestImportPathReturn> TestImportPath(LocationDetails locationDetails, string password) => Call(() => Ui.TestImportPath(locationDetails, password));

        public ServiceReturnResult ImportConfigDatabases(string entityId, string password, string connectionString, Dictionary<string, string> backupLocationConnectionStrings) =>
            Check(() => Ui.ImportConfigDatabases(entityId, password, connectionString, backupLocationConnectionStrings));

        public ServiceReturnResult ClearDatabases() => Call(() => Ui.ClearDatabases());

        public ServiceReturnResult<List<CustomerInfo>> GetCustomerListFromConfigBackup(string mspId, string connectionString) => Call(() => Ui.GetCustomerListFromConfigBackup(mspId, connectionString));

        public ServiceReturnResult<List<CustomerInfo>> ListCustomers() => Call(() => Ui.ListCustomers());

        public ServiceReturnResult<List<AzureBackupLocation>> GetBackupLocationsFromConfigBackup(string customerId, string connectionString) =>
            Call(() => Ui.GetBackupLocationsFromConfigBackup(customerId, connectionString));

        /// <summary>
        /// This passes null where PolicyLocation passes the endpoint's policy id.
        /// </summary>
        public ServiceReturnResult<List<EndpointPolicy>> ListPolicies(string entityId) => Call(() => Ui.ListPolicies(entityId, null));

        /// <summary>
        /// The realm's versions from the first customer backup location that holds any.
        /// </summary>
        public ServiceReturnResult<List<DateTime>> GetRestorableVersions(string realmId) => Call(() =>
            Ui.ListCustomers().SelectMany(customer => Ui.ListBackupLocations(customer.Id, true))
                .Select(location => Ui.GetRestorableVersionsForRealm(realmId, location))
                .FirstOrDefault(versions => versions != null && versions.Count > 0) ?? new List<DateTime>());

        public ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials) => Call(() => Ui.Login(loginCredentials));

        public ServiceReturnResult<RestorableEndpoints> GetRestorableEndpoints(string entitytId) => Call(() => Ui.GetRestorableEndpoints(entitytId, true));

        public ServiceReturnResult<List<AzureBackupLocation>> ListBackupLocations(string entityId) => Call(() => Ui.ListBackupLocations(entityId, false));

        public ServiceReturnResult<List<ConnectedAgentBrief>> ListConnectedEndpoints(string entityId) => Call(() => Ui.ListConnectedEndpoints(entityId));

        public ServiceReturnResult UpdateUserSslCertInfo(UserSslCertInfo userSslCertInfo) => Call(() => Ui.UpdateUserSslCertInfo(userSslCertInfo));

        public ServiceReturnResult<UserSslCertInfo> GetUserSslCertInfo() => Call(() => Ui.GetUserSslCertInfo());

        /// <summary>
        /// The endpoints are all passed in one call, and a false answer fails the whole request.
        /// </summary>
        public ServiceReturnResult DisableEndpoints(bool disabledFlag, List<string> endpointIds) => Check(() => Ui.DisableEndpoints(disabledFlag, endpointIds));

        /// <summary>
        /// The paging values pass through unchecked to GetOperationHistory.
        /// </summary>
        public ServiceReturnResult<OperationHistoryPaged> GetHistory(int pageSize, int page, string endpointId, JobOperationTypes jobOperationType) =>
            Call(() => Ui.GetOperationHistory(pageSize, page, endpointId, jobOperationType));

        public ServiceReturnResult<List<DriveInfo>> GetDriveList(string endpointId) => Call(() => Ui.GetDriveList(endpointId));

        public ServiceReturnResult<List<DirectoryDetails>> ListDirectory(string endpointId, string root, bool ignoreHiddenOrSystem) => Call(() => Ui.ListDirectory(endpointId, root, ignoreHiddenOrSystem));

        /// <summary>
        /// On the manager itself.
        /// </summary>
        public ServiceReturnResult<CreateNewFolderResult> CreateDirectory(string path, string folderName) => Call(() => Ui.CreateDirectory(null, path, folderName));

        public ServiceReturnResult<BackupLocationAvailablityStatus> VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password) =>
            Call(() => Ui.VerifyNetworkBackupLocation(uncPath, domain, username, password));

        public ServiceReturnResult<bool> AddAllowedIpsToSSL(List<string> ipAddressList) => Call(() => Ui.AddAllowedIpsToSSL(ipAddressList));

        public ServiceReturnResult<List<string>> GetAllowedIpsToSSL() => Call(() => Ui.GetAllowedIpsToSSL());

        /// <summary>
        /// True while no configuration backup is failing.
        /// </summary>
        public ServiceReturnResult<bool> GetConfigBackupStatus() => Call(() => !Ui.IsAnyConfigBackupFailing());

        /// <summary>
        /// The job is aborted for the endpoint's customer.
        /// </summary>
        public ServiceReturnResult AbortJob(string endpointId, string jobId) => Call(() => Ui.AbortJob(Ui.GetEndpointInfo(endpointId).EntityId, endpointId, jobId));

        /// <summary>
        /// When backupLocationId is null, the reported id falls back to the account name from the
        /// connection string, while TestAzureConnection still receives the null id. If that name
        /// cannot be derived and throws, the whole call returns Failed.
        /// </summary>
        public ServiceReturnResult<TestAzureConnectionResult> TestAzureConnection(TestBackupLocationConnectivityType connectivityType, string entityId, string backupLocationId, string connectionString) =>
            Call(() => new TestAzureConnectionResult
            {
                EntityId = entityId,
                BackupLocationId = backupLocationId ?? Utilities.GetAccountNameFromConnString(connectionString),
                Result = Ui.TestAzureConnection(connectivityType, entityId, backupLocationId, connectionString)
            });

        /// <summary>
        /// The dictionary from ValidateCustomerEncryptionKeys is returned as Data.
        /// </summary>
        public ServiceReturnResult<Dictionary<string, bool>> ValidateCustomerEncryptionKeys(string configConnectionString, Dictionary<string, string> customerPasswords) =>
            Call(() => Ui.ValidateCustomerEncryptionKeys(configConnectionString, customerPasswords));
    }
}
