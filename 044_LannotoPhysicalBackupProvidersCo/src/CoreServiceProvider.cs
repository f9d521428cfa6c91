/*
 * Exposes the backup service's operations to local clients over WCF and pushes status back to the
 * clients that subscribe. Each request method passes its arguments to this instance's
 * UIFunctionsProvider and, through Call, wraps the answer in a ServiceReturnResult: Successful
 * with the data, or Failed with a default value once the exception is logged. Subscribers are kept
 * in a static dictionary, keyed by session id and shared by every instance. The static event
 * handlers either queue a payload on the CallbackQueue singleton or, for start-from-scratch, call
 * every subscriber directly, and a subscriber whose callback throws is removed. A client must call
 * SubscribeToCallback before SendRunningJobs can reach it.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.ConnectionStatus;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using Lannoto.PhysicalBackup.Contracts.Exceptions;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.UIFunctions;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace Lannoto.PhysicalBackup.Providers.CoreService
{
    /// <summary>
    /// The service's WCF core service for the web server and other local clients: one instance per
    /// client session, each passing its calls to a UIFunctionsProvider. Clients that subscribe get
    /// the status events, which go through CallbackQueue to every one of them.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class CoreServiceProvider : ICoreService
    {
        /// <summary>
        /// Static, so every session's instance registers into the same set and broadcasts from it.
        /// Keys are WCF session ids, or a fresh GUID when the subscribing client has none, so a
        /// later SubscribeToCallback with the same session id replaces the earlier entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConnectedClient> connectedClients = new ConcurrentDictionary<string, ConnectedClient>();

        private readonly ITraceSource logger;
        private readonly UIFunctionsProvider uiFunctions;

        /// <summary>
        /// The progress handler of jobs started through this service (set by the plugin before the
        /// host opens).
        /// </summary>
        public static EventHandler<JobProgress> MainUpdateProgressEvent { get; set; }

        public CoreServiceProvider()
        {
            logger = ServiceTracing.InitTraceSource("CoreService", this);
            // MainUpdateProgressEvent is read once here, so this instance's provider gets the
            // delegate that is current at construction, and setting the property later only
            // affects instances created afterwards. StartFromScratchDetectedEvent is static, so a
            // start-from-scratch detection in any instance reaches every subscriber.
            uiFunctions = new UIFunctionsProvider(logger, MainUpdateProgressEvent, StartFromScratchDetectedEvent);
        }

        /// <summary>
        /// This handler and the next three only hand their payload to the CallbackQueue singleton,
        /// unlike StartFromScratchDetectedEvent, which calls each subscriber on the thread that
        /// raised the event.
        /// </summary>
        public static void UpdateProgressEvent(object sender, JobProgress jobProgress) => CallbackQueue.GetInstance().QueueObject(jobProgress);

        public static void CmcConnectionStateEvent(object sender, CmcConnectionState cmcConnectionState) => CallbackQueue.GetInstance().QueueObject(cmcConnectionState);

        public static void OnLicenseChangeEvent(object sender, LicenseInformation licenseInformation) => CallbackQueue.GetInstance().QueueObject(licenseInformation);

        public static void OnNotificationEvent(object sender, NotificationDetailsBrief notificationDetailsBrief) => CallbackQueue.GetInstance().QueueObject(notificationDetailsBrief);

        /// <summary>
        /// Bypasses the queue: each subscriber's StartFromScratchCallback runs here synchronously,
        /// one after another.
        /// </summary>
        public static void StartFromScratchDetectedEvent(object sender, SfsEventArgs sfsEventArgs) => ForEachClient(c => c.StartFromScratchCallback(sfsEventArgs));

        /// <summary>
        /// These four push one payload straight to each subscriber through ForEachClient, so a
        /// failing client is dropped here as well; they take the same payload types as the queuing
        /// handlers above.
        /// </summary>
        public static void SendProgressToAllClients(JobProgress jobProgress) => ForEachClient(c => c.ProgressCallback(jobProgress));

        public static void SendCmcConnectionStateToAllClients(CmcConnectionState cmcConnectionState) => ForEachClient(c => c.CmcConnectionStateCallback(cmcConnectionState));

        public static void SendLicenseChangeEventToAllClients(LicenseInformation licenseInformation) => ForEachClient(c => c.LicenseChangeCallback(licenseInformation));

        public static void SendNotificationEventToAllClients(NotificationDetailsBrief notificationDetailsBrief) => ForEachClient(c => c.NotificationCallback(notificationDetailsBrief));

        /// <summary>
        /// A client whose callback fails has gone away: it is dropped.
        /// </summary>
        private static void ForEachClient(Action<ConnectedClient> callback)
        {
            // ToList takes a snapshot, so TryRemove inside the loop cannot disturb the
            // enumeration, and a client that subscribes meanwhile is only reached on the next
            // broadcast.
            foreach (var client in connectedClients.ToList())
            {
                try
                {
                    callback(client.Value);
                }
                catch (Exception)
                {
                    // Any exception removes the client, not only a communication failure, and the
                    // loop goes on to the rest. For example, with three subscribers where the
                    // second throws, the first and third still get the call and the dictionary is
                    // left with two.
                    connectedClients.TryRemove(client.Key, out _);
                }
            }
        }

        /// <summary>
        /// Runs one call for the client: a thrown exception is logged and answered with Failed.
        /// </summary>
        private ServiceReturnResult<T> Call<T>(Func<T> call, [CallerMemberName] string operation = null)
        {
            try
            {
                // call() runs inside the try, so anything the provider throws, including from its
                // argument checks, becomes a Failed result rather than a fault sent to the client.
                return new ServiceReturnResult<T>(Outcome.Successful, call());
            }
            catch (Exception e)
            {
                // The compiler fills in operation with the calling public method's name, so a
                // failure in GetMachineName logs "GetMachineName failed." without any wrapper
                // naming itself.
                logger.Error($"{operation} failed.", e, this);
                // default(T) is null for reference types and zero-like for value types. A failed
                // StartBackup therefore answers Failed with Guid.Empty, and a failed
                // TestEncryptionKey answers Failed with false, so callers must check Outcome
                // before reading Data.
                return new ServiceReturnResult<T>(Outcome.Failed, default(T));
            }
        }

        /// <summary>
        /// The same pattern for operations whose result is a plain ServiceReturnResult with no
        /// data.
        /// </summary>
        private ServiceReturnResult Call(Action call, [CallerMemberName] string operation = null)
        {
            try
            {
                call();
                return new ServiceReturnResult(Outcome.Successful);
            }
            catch (Exception e)
            {
                logger.Error($"{operation} failed.", e, this);
                return new ServiceReturnResult(Outcome.Failed);
            }
        }

        /// <summary>
        /// A save that answers false has failed.
        /// </summary>
        private static ServiceReturnResult Succeeded(ServiceReturnResult<bool> result) => new ServiceReturnResult(result.Data ? Outcome.Successful : Outcome.Failed);

        public void SubscribeToCallback()
        {
            var client = new ConnectedClient();
            client.EnableCallback();
            // Indexer assignment overwrites any existing entry for the key, so a client that
            // subscribes twice in one session is held once. Without a session id, each call adds a
            // new entry under a random GUID.
            connectedClients[client.SessionId ?? Guid.NewGuid().ToString()] = client;
        }

        /// <summary>
        /// Sends the calling client the progress of every job still running.
        /// </summary>
        public void SendRunningJobs()
        {
            // OperationContext.Current is null outside a WCF call, and SessionId is null on a
            // binding without sessions. In either case, or when this session never subscribed,
            // nothing is sent.
            var sessionId = OperationContext.Current?.SessionId;
            if (sessionId != null && connectedClients.TryGetValue(sessionId, out ConnectedClient client))
            {
                // Each entry in CallbackQueue's RunningJobs goes to this one client only, through
                // the same ProgressCallback that the broadcasts use.
                foreach (var jobProgress in CallbackQueue.GetInstance().RunningJobs.Values)
                {
                    // Not wrapped like ForEachClient: an exception here leaves the client
                    // subscribed and ends the operation without sending the remaining jobs.
                    client.ProgressCallback(jobProgress);
                }
            }
        }

        /// <summary>
        /// The only operation not wrapped in Call: an exception from the provider is not logged
        /// here and reaches the WCF caller instead of becoming a Failed result.
        /// </summary>
        public void ConnectToSocket() => uiFunctions.ConnectToSocket();

        public ServiceReturnResult<string> GetConfigJson() => Call(() => uiFunctions.GetConfigJson());

        public ServiceReturnResult<UserDetails> Login(LoginCredentials loginCredentials) => Call(() => uiFunctions.Login(loginCredentials));

        public ServiceReturnResult<string> GetMachineName() => Call(() => uiFunctions.GetMachineName());

        /// <summary>
        /// Handled by hand rather than through Call, so the client can tell an existing folder
        /// apart from other errors.
        /// </summary>
        public ServiceReturnResult<DirectoryOperationResults> CreateDirectory(string path, string folderName)
        {
            try
            {
                uiFunctions.CreateDirectory(path, folderName);
                return new ServiceReturnResult<DirectoryOperationResults>(Outcome.Successful, DirectoryOperationResults.CreatedSuccessfully);
            }
            catch (DirectoryAlreadyExistsException)
            {
                // An existing folder is an expected answer: it gives Failed with
                // FolderAlreadyExists and logs nothing.
                return new ServiceReturnResult<DirectoryOperationResults>(Outcome.Failed, DirectoryOperationResults.FolderAlreadyExists);
            }
            catch (Exception e)
            {
                logger.Error("CreateDirectory failed.", e, this);
                return new ServiceReturnResult<DirectoryOperationResults>(Outcome.Failed, DirectoryOperationResults.Error);
            }
        }

        public ServiceReturnResult<BackupSettings> GetBackupSettings() => Call(() => uiFunctions.GetBackupSettings());

        public ServiceReturnResult<SystemSettings> GetSystemSettings() => Call(() => uiFunctions.GetSystemSettings());

        /// <summary>
        /// The default object as JSON with its type names, which the web server reads it back by.
        /// </summary>
        public ServiceReturnResult<string> GetDefaultObject(DefaultObjectTypes defaultObjectType) =>
            Call(() => JsonConvert.SerializeObject(uiFunctions.GetDefaultObject(defaultObjectType), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All }));

        public ServiceReturnResult<EmailNotifs> GetEmailNotifcationSettings() => Call(() => uiFunctions.GetEmailNotifcationSettings());

        public ServiceReturnResult<List<DirectoryDetails>> ListDirectory(string root, bool ignoreHiddenOrSystem) => Call(() => uiFunctions.ListDirectory(root, ignoreHiddenOrSystem));

        /// <summary>
        /// Call yields Successful with true, Successful with false, or Failed with false. Succeeded
        /// maps only the first to Successful, so both a thrown exception and a provider answer of
        /// false reach the client as Failed, and only the exception is logged.
        /// </summary>
        public ServiceReturnResult SaveBackupSettings(BackupSettings backupSettings) => Succeeded(Call(() => uiFunctions.SaveBackupSettings(backupSettings)));

        public ServiceReturnResult StartFromScratchSaveSystemSettings(bool isPrimary) => Call(() => uiFunctions.StartFromScratchSaveSystemSettings(isPrimary));

        public ServiceReturnResult SaveSystemSettings(SystemSettings systemSettings) => Call(() => uiFunctions.SaveSystemSettings(systemSettings));

        public ServiceReturnResult SaveEmailNotifcationSettings(EmailNotifs mailboxSettings) => Succeeded(Call(() => uiFunctions.SaveEmailNotifcationSettings(mailboxSettings)));

        public ServiceReturnResult<List<DriveInfo>> GetDriveList() => Call(() => uiFunctions.GetDriveList());

        public ServiceReturnResult<Guid> StartBackup() => Call(() => uiFunctions.StartBackup());

        public ServiceReturnResult<Guid> StartOffsiteCopy(bool resetPermissionGranted) => Call(() => uiFunctions.StartOffsiteCopy(resetPermissionGranted));

        public ServiceReturnResult<Guid> StartRetentionCleanup() => Call(() => uiFunctions.StartRetentionCleanup());

        public ServiceReturnResult<bool> TestEmailNotification(MailboxSettings mailboxSettings) => Call(() => uiFunctions.TestEmailNotification(mailboxSettings));

        public ServiceReturnResult<LiveChat> RetrieveLiveChatInformation() => Call(() => uiFunctions.RetrieveLiveChatInformation());

        public ServiceReturnResult<string> RetrieveProductVersion() => Call(() => uiFunctions.RetrieveProductVersion());

        public ServiceReturnResult<LicenseInformation> RetrieveLicenseInformation() => Call(() => uiFunctions.RetrieveLicenseInformation());

        public ServiceReturnResult<List<SupportStatistic>> RetrieveSupportStatistics() => Call(() => uiFunctions.RetrieveSupportStatistics());

        public ServiceReturnResult<CheckForUpdateDetails> CheckForUpdates(bool autoCheck) => Call(() => uiFunctions.CheckForUpdates(autoCheck));

        public ServiceReturnResult<ConnectionStatus> TestHyperVConnection(string serverName, LoginCredentials loginCredentials) => Call(() => uiFunctions.TestHyperVConnection(serverName, loginCredentials));

        public ServiceReturnResult<BackupLocationAvailablityStatus> VerifyNetworkBackupLocation(string uncPath, string domain, string username, string password) =>
            Call(() => uiFunctions.VerifyNetworkBackupLocation(uncPath, domain, username, password));

        /// <summary>
        /// AbortJob takes the job id as a string, while the Start methods return a Guid, so the
        /// caller converts between them.
        /// </summary>
        public ServiceReturnResult<bool> AbortJob(string jobId) => Call(() => uiFunctions.AbortJob(jobId));

        public ServiceReturnResult<ProtectedDisksInfo> GetProtectedDisks() => Call(() => uiFunctions.GetProtectedDisks());

        public ServiceReturnResult SaveProtectedDisks(ProtectedDisks protectedDisks) => Call(() => uiFunctions.SaveProtectedDisks(protectedDisks));

        public ServiceReturnResult<Dictionary<DiskResult, List<SavedVolumeDetails>>> GetDrivesAvailableForRestore(LocationDetails locationDetails, Guid realmId, DateTime timeStamp, bool requiresEncryption, string encryptionKeyForVersion = null) =>
            Call(() => uiFunctions.GetDrivesAvailableForRestore(locationDetails, realmId, timeStamp, requiresEncryption, encryptionKeyForVersion));

        /// <summary>
        /// While another job holds the location, no servers are listed and JobAlreadyInProgress is
        /// set instead.
        /// </summary>
        public ServiceReturnResult<RestorableServers> GetRestorableServers(LocationDetails locationDetails) => Call(() =>
        {
            try
            {
                // This try sits inside the lambda passed to Call, so a
                // JobAlreadyInProgressException is absorbed before Call sees it.
                return new RestorableServers { RestorableServerDetails = uiFunctions.GetRestorableServers(locationDetails) };
            }
            catch (JobAlreadyInProgressException)
            {
                // The result is then Successful, with the flag set and no server details assigned.
                // Every other exception still reaches Call and gives Failed with null data.
                return new RestorableServers { JobAlreadyInProgress = true };
            }
        });

        public ServiceReturnResult<Dictionary<string, List<DateTime>>> GetRestorableVersions(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails) =>
            Call(() => uiFunctions.GetRestorableVersions(locationDetails, restorableServerDetails));

        /// <summary>
        /// The client-facing name differs from the provider's: GetHistory forwards to
        /// GetOperationHistory, passing pageSize and page unchanged.
        /// </summary>
        public ServiceReturnResult<OperationHistoryPaged> GetHistory(int pageSize, int page, JobOperationTypes jobOperationType) => Call(() => uiFunctions.GetOperationHistory(pageSize, page, jobOperationType));

        public ServiceReturnResult<OperationHistoryPaged> GetRetainedBackupVersions(int pageSize, int page) => Call(() => uiFunctions.GetRetainedBackupVersions(pageSize, page));

        public ServiceReturnResult<OperationHistoryPaged> GetRetainedOffsiteVersions(int pageSize, int page) => Call(() => uiFunctions.GetRetainedOffsiteVersions(pageSize, page));

        public ServiceReturnResult<OperationHistory> GetLastSuccessfulBackup() => Call(() => uiFunctions.GetLastSuccessfulBackup());

        public ServiceReturnResult<OperationHistory> GetLastSuccessfulOffsiteCopy() => Call(() => uiFunctions.GetLastSuccessfulOffsiteCopy());

        public ServiceReturnResult<Guid> StartRestore(RestoreDetails restoreDetails) => Call(() => uiFunctions.StartRestore(restoreDetails));

        public ServiceReturnResult<bool> TestCurrentEncryptionKey(string encryptionKey) => Call(() => uiFunctions.TestCurrentEncryptionKey(encryptionKey));

        public ServiceReturnResult<long> GetCurrentMachineRamSize() => Call(() => uiFunctions.GetCurrentMachineRamSize());

        public ServiceReturnResult<bool> TestEncryptionKey(LocationDetails locationDetails, string entityDetails, string encryptionKey) => Call(() => uiFunctions.TestEncryptionKey(locationDetails, entityDetails, encryptionKey));

        public ServiceReturnResult<AosConnectionStatus> TestAosConnection(string serverAddress, string username, string password, int controlPort, int dataPort) =>
            Call(() => uiFunctions.TestAosConnection(serverAddress, username, password, controlPort, dataPort));

        /// <summary>
        /// If the call itself fails, the data is the enum's zero value, not a reason returned by
        /// the provider.
        /// </summary>
        public ServiceReturnResult<CannotUseLicenseKeyReason> ActivateLicenseKey(string signedLicense) => Call(() => uiFunctions.ActivateLicenseKey(signedLicense));

        public ServiceReturnResult<OsVersionInfo> GetLocalOsVersionInfo() => Call(() => uiFunctions.GetLocalOsVersionInfo());

        public ServiceReturnResult<bool> IsLocalAddress(string address) => Call(() => uiFunctions.IsLocalAddress(address));

        /// <summary>
        /// A null time inside a Successful result comes from the provider, but a Failed result also
        /// carries null, so only Outcome tells the two apart.
        /// </summary>
        public ServiceReturnResult<DateTime?> GetNextBackupTime() => Call(() => uiFunctions.GetNextBackupTime());

        public ServiceReturnResult<DateTime?> GetNextOffsiteCopyTime() => Call(() => uiFunctions.GetNextOffsiteCopyTime());

        public ServiceReturnResult<PhysicalServerMspDetailsBrief> GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails) => Call(() => uiFunctions.GetMspDetails(physicalServerAuthenticationDetails));

        public ServiceReturnResult<bool> Register(string customerEntityId) => Call(() => uiFunctions.Register(customerEntityId));

        public ServiceReturnResult<bool> UnRegister() => Call(() => uiFunctions.UnRegister());

        public ServiceReturnResult<CmcSettings> GetCMCSettings() => Call(() => uiFunctions.GetCmcSettings());

        public ServiceReturnResult<CmcConnectionState> GetCmcConnectionState() => Call(() => uiFunctions.GetCmcConnectionState());

        public ServiceReturnResult<PhysicalServerMspDetailsBrief> GetCachedMspDetails() => Call(() => uiFunctions.GetCachedMspDetails());

        public ServiceReturnResult<bool> GenerateErrorReport(ErrorReportDetails errorReportDetails) => Call(() => uiFunctions.GenerateErrorReport(errorReportDetails));

        public ServiceReturnResult<bool> AbortErrorReport() => Call(() => uiFunctions.AbortErrorReport());

        public ServiceReturnResult<bool> UploadErrorReport(ErrorReportDetails errorReportDetails) => Call(() => uiFunctions.UploadErrorReport(errorReportDetails));

        public ServiceReturnResult<bool> LaunchErrorToolExternally() => Call(() => uiFunctions.LaunchErrorToolExternally());

        public ServiceReturnResult<bool> IsPrimaryBackupAvailable() => Call(() => uiFunctions.IsPrimaryBackupAvailable());

        public ServiceReturnResult<bool> IsRestoreVersionAvailableAos(LocationDetails locationDetails, string entityDetails, DateTime selectedVersion) =>
            Call(() => uiFunctions.IsRestoreVersionAvailableAos(locationDetails, entityDetails, selectedVersion));
    }
}
