/*
 * Runs instant-boot restore sessions, which boot a backed-up virtual machine on a Hyper-V, VMware
 * or Proxmox host and then merge it, make it live or discard it. StartSession prepares the backup
 * location, loads backup history inside a store realm session and registers a per-session auth
 * token. It then opens entity and restore store sessions, builds the host-specific boot provider
 * and records them in an in-memory table keyed by a new GUID string. Every later public call looks
 * the session up by that id, dispatches on its host type to the matching provider and moves
 * InstantBootStatus along. MakeLiveVm or DiscardVm release the provider and store sessions, and
 * EndSession drops the table entry and the auth token; the session table and the auth-token table
 * are each guarded by a lock on the dictionary itself.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Utils;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.InstantBoot
{
    /// <summary>
    /// Keeps all session state in memory for the lifetime of this instance; nothing here persists
    /// sessions, so an id only works against the same provider object that created it.
    /// </summary>
    public class InstantBootSessionProvider : IInstantBootSessionProvider
    {
        /// <summary>
        /// Store entry point fetched once in the constructor and used by StartSession to open the
        /// realm, query, entity and restore sessions.
        /// </summary>
        private readonly Inception _inception;

        private readonly IProviderFactory _providerFactory;

        private readonly IDriveSharing _driveSharing;

        private readonly ILogProvider _logProvider;

        private readonly IAuthTokenManager _authTokenManager;

        /// <summary>
        /// Session table keyed by the string form of the GUID created in StartSession. Entries are
        /// added only by StartSession and removed only by EndSession, so MakeLiveVm and DiscardVm
        /// leave the entry in place.
        /// </summary>
        private readonly Dictionary<string, InstantBootSessionInfo> _sessions;

        /// <summary>
        /// Auth details registered with the token manager, one per session id. Written under a lock
        /// on this dictionary by AddStoreAuthToken and RemoveStoreAuthToken; StartVm reads it to
        /// hand the Hyper-V provider its credentials.
        /// </summary>
        private readonly Dictionary<string, ServiceAuthDetails> _sessionAuthDetails;

        /// <summary>
        /// Single field shared by all sessions and overwritten on every StartSession call, so
        /// StartVm uses the address from the most recent start, not necessarily the one given for
        /// that session.
        /// </summary>
        private Vmb.SharedContracts.Data.Config.SblStoreServiceDetails _storeServiceDetails;

        public InstantBootSessionProvider(IProviderFactory providerFactory, IDriveSharing driveSharing,
            ILogProvider logProvider, IAuthTokenManager authTokenManager)
        {
            // Only the provider factory and drive sharing are null-checked; logProvider and
            // authTokenManager are stored as given, and a null token manager would only surface
            // when a token is added or removed.
            _providerFactory = providerFactory ?? throw new ArgumentNullException("providerFactory");
            _driveSharing = driveSharing ?? throw new ArgumentNullException("driveSharing");
            _logProvider = logProvider;
            _authTokenManager = authTokenManager;
            _sessions = new Dictionary<string, InstantBootSessionInfo>();
            _sessionAuthDetails = new Dictionary<string, ServiceAuthDetails>();
            // The inception object comes from a static helper rather than the constructor
            // arguments, so every instance starts its store sessions through whatever that helper
            // returns.
            _inception = SblStoreHelper.GetInception();
        }

        /// <summary>
        /// Returns the new session id, or throws; every failure after the runtime and iSCSI checks
        /// is logged and rethrown wrapped as ALTERR_INSTANTBOOTSESSIONPROVIDER_003. The shared
        /// store-service field is set first, before any validation, so even a failed start replaces
        /// the address later calls use.
        /// </summary>
        public string StartSession(InstantBootParameters instantBootParameters,
            Vmb.SharedContracts.Data.Config.SblStoreServiceDetails storeServiceDetails, string remoteCallerAddress = "")
        {
            _storeServiceDetails = storeServiceDetails;
            // Hyper-V boots need a runtime with major version 4 or higher; other host types skip
            // this check entirely.
            if (instantBootParameters.RestoreToHost.HostType == HostType.HyperVHost
                && Environment.Version.Major < 4)
            {
                Tracer.Error(string.Format(".NET Framework v{0} is not supported", Environment.Version), this, "StartSession");
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_014");
            }

            if (instantBootParameters.RestoreToHost.HostType == HostType.HyperVHost)
            {
                try
                {
                    // Hyper-V boots attach disks through the local Windows iSCSI initiator, so the
                    // MSiSCSI service is started if it is not already running. Any failure,
                    // whether querying or starting, becomes ALTERR_INSTANTBOOTSESSIONPROVIDER_015
                    // and no session is created.
                    if (!_providerFactory.WindowsServiceProvider.IsServiceRunning("MSiSCSI"))
                    {
                        _providerFactory.WindowsServiceProvider.StartService("MSiSCSI", 300000);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Error("iSCSI initiator could not be started", ex, this, "StartSession");
                    throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_015");
                }
            }
            Tracer.Trace("Converting location", this, "StartSession");
            // Must run before PrepareBackupLocation and the mapper below: it can replace
            // RestoreFromLocation in place with a shared network location, and everything after
            // reads the replaced value.
            ConvertLocalSharedLocationsToNetworkLocations(instantBootParameters);
            Tracer.Trace("Location converted", this, "StartSession");
            _providerFactory.BackupLocationPoolManager.PrepareBackupLocation(instantBootParameters.RestoreFromLocation);
            Tracer.Trace("Location prepared", this, "StartSession");
            string folder = instantBootParameters.RestoreFromLocation.ToString();
            Tracer.Info(string.Format("Vm Backup Folder Calculated: {0}", folder), this, "StartSession");
            // Supplies the folder where the history manager keeps its backup-data database file.
            IDisposableTemporaryFolderProvider tempFolderProvider = _providerFactory.GetIDisposableTempFolderProvider(_logProvider);

            // This one GUID is the session id, the job id of the auth details, and the operation
            // id of both the restore and entity session descriptors, so all of them can be
            // correlated by the same value.
            Guid guid = Guid.NewGuid();
            string sessionId = guid.ToString();
            try
            {
                // SpecifyKind only relabels the value as UTC without shifting it, so VersionTime
                // is assumed to already hold a UTC instant; the relabelled value is used for the
                // history lookup and the restore descriptor.
                instantBootParameters.VersionTime = DateTime.SpecifyKind(instantBootParameters.VersionTime, DateTimeKind.Utc);
                IBackupHistoryManager historyManager;
                VirtualMachineIdentifier vmIdentifier = new VirtualMachineIdentifier(instantBootParameters.OldVmSystemGuid,
                    instantBootParameters.ClusterId, instantBootParameters.CustomerId);
                Store.Contracts.Locations.BackupLocation backupLocation = BackupLocationMapper.ToSblBackupLocation(instantBootParameters.RestoreFromLocation);
                // The realm descriptor gets its own fresh GUID, unlike the later descriptors. Its
                // truncated start time is reused as operationStartTimeUtc for the restore and
                // entity descriptors, so all three share one start time.
                RealmSessionOperationDescriptor realmSessionDescriptor = new RealmSessionOperationDescriptor(Guid.NewGuid(), null,
                        TimeUtils.Truncate(DateTime.UtcNow), SessionType.Maintenance, backupLocation,
                        instantBootParameters.RestoreAdditionalInformation.RealmId, vmIdentifier.EntityType, "VMB9",
                        null, true, true, _storeServiceDetails.Address);

                // The realm management session and the query operation exist only while the
                // history manager is created and its backup data is fetched or created. Both are
                // disposed before the restore sessions open, while the history manager itself is
                // kept in the session info.
                using (_inception.StartRealmManagementSession(realmSessionDescriptor, CancellationToken.None))
                {
                    using (var queryOperation = _inception.CreateStoreQueryOperation())
                    {
                        historyManager = _providerFactory.GetIBackupHistoryManagerInstanceSbl(queryOperation.Component, vmIdentifier,
                        tempFolderProvider.FolderPath, _providerFactory.BackupPathProviderV7.BackupDataDbFileName, CancellationToken.None);
                        Tracer.Info("Backup history manager set", this, "StartSession");
                        historyManager.GetOrCreateBackupData(CancellationToken.None);
                    }
                }

                Tracer.Info("Backup data retrieved", this, "StartSession");

                // A fresh random token is created per session and registered with the token
                // manager before any descriptor uses it, so the store sessions opened next carry a
                // token the manager already knows.
                ServiceAuthDetails tempServiceAuthDetails = new ServiceAuthDetails(guid, Guid.NewGuid().ToString());
                AddStoreAuthToken(sessionId, tempServiceAuthDetails);

                RestoreOperationDescriptor restoreOpDescriptor =
                    new RestoreOperationDescriptor(guid, tempServiceAuthDetails.AuthToken,
                    operationStartTimeUtc: realmSessionDescriptor.OperationStartTimeUtc, vmIdentifier,
                    instantBootParameters.VersionTime, true, _storeServiceDetails.Address);

                EntitySessionOperationDescriptor sessionDescriptor = new EntitySessionOperationDescriptor(guid, tempServiceAuthDetails.AuthToken,
                    operationStartTimeUtc: realmSessionDescriptor.OperationStartTimeUtc, backupLocation, instantBootParameters.RestoreAdditionalInformation.RealmId, vmIdentifier, "VMB9",
                    SessionType.Restore, null, true, true, _storeServiceDetails.Address);
                // The entity session and the restore session are kept on the session info;
                // DisposeSessions ends and disposes them later, which only MakeLiveVm and
                // DiscardVm trigger.
                var storeSession = _inception.StartEntitySession(sessionDescriptor, CancellationToken.None);

                var storeRestoreSession = _inception.CreateStoreRestoreSession(restoreOpDescriptor);
                // The restore session is started here, before any host provider exists, and
                // DisposeSessions later ends it with a success status.
                storeRestoreSession.Component.StartRestoreSession();
                switch (instantBootParameters.RestoreToHost.HostType)
                {
                    // Proxmox boots connect over SSH with password authentication. The host
                    // credentials must be a UserAccountCredential, otherwise the cast throws and
                    // the start fails as ALTERR_003. FirstOrDefault takes the first listed port,
                    // or the element type's default when HostPorts is empty.
                    case HostType.ProxmoxHost:
                        Tracer.Info("Instantiating Proxmox instant boot V9 provider", this, "StartSession");
                        var host = instantBootParameters.RestoreToHost;
                        var credentials = (UserAccountCredential)host.Credentials;
                        var hostAddress = host.HostAddress;
                        var port = host.HostPorts.FirstOrDefault();
                        var connNfo = new PasswordConnectionInfo(hostAddress, port, credentials.Username, credentials.Password);
                        var proxmoxInstantBootingProvider = _providerFactory.ProxmoxBootFromBackupOpera(connNfo, instantBootParameters, storeRestoreSession.Component);

                        // Dictionary.Add throws on a duplicate key. With a fresh GUID as the key
                        // that is not expected, but any throw here would still be wrapped as
                        // ALTERR_003.
                        lock (_sessions)
                        {
                            // A Proxmox entry sets only the Proxmox provider, so later calls that
                            // dispatch to the Hyper-V or VMware provider fields must not be
                            // reached for this host type.
                            _sessions.Add(sessionId, new InstantBootSessionInfo
                            {
                                SessionId = sessionId,
                                HostType = instantBootParameters.RestoreToHost.HostType,
                                InstantBootStatus = InstantBootStatus.Initiated,
                                VmwareBootFromBackupDriveProvider = null,
                                HyperVBootFromBackupProvider = null,
                                ProxmoxBootFromBackupOpera = proxmoxInstantBootingProvider,
                                BackupHistoryManager = historyManager,
                                BackupLocation = instantBootParameters.RestoreFromLocation,
                                RestoreToHost = instantBootParameters.RestoreToHost,
                                StoreRestoreSession = storeRestoreSession,
                                StoreSession = storeSession
                            });
                        }
                        Tracer.Info(string.Format("Session ID: {0} created", guid), this, "StartSession");
                        return sessionId;
                    case HostType.VmWareHost:
                        Tracer.Info("Instantiating VmWare instant boot V9 provider", this, "StartSession");
                        // The VMware provider receives the restore component and the log provider
                        // but not the history manager; the history manager is still stored on the
                        // session info.
                        var vmwareBootFromBackupProvider = _providerFactory.VmwareBootFromBackupProvider(
                                instantBootParameters, storeRestoreSession.Component, _logProvider);

                        lock (_sessions)
                        {
                            _sessions.Add(sessionId, new InstantBootSessionInfo
                            {
                                SessionId = sessionId,
                                HostType = instantBootParameters.RestoreToHost.HostType,
                                InstantBootStatus = InstantBootStatus.Initiated,
                                VmwareBootFromBackupDriveProvider = vmwareBootFromBackupProvider,
                                HyperVBootFromBackupProvider = null,
                                BackupHistoryManager = historyManager,
                                BackupLocation = instantBootParameters.RestoreFromLocation,
                                RestoreToHost = instantBootParameters.RestoreToHost,
                                StoreRestoreSession = storeRestoreSession,
                                StoreSession = storeSession
                            });
                        }
                        Tracer.Info(string.Format("Session ID: {0} created", guid), this, "StartSession");
                        return sessionId;
                    case HostType.HyperVHost:
                        // Before building the Hyper-V provider, the history entry for the
                        // requested version time is looked up and checked against the local
                        // agent's operating system, so an incompatible backup fails the start
                        // before a provider is created.
                        BackupHistory backupHistoryEntry = historyManager.GetHistoryEntry(instantBootParameters.VersionTime, TimestampType.VersionTimestamp);

                        HostOperatingSystemType restoreToHostOperatingSystemType = _providerFactory.AgentEnvironmentProvider.GetOperatingSystem();
                        _providerFactory.GetIRestoreProvider().CheckVersionCompatibility(restoreToHostOperatingSystemType, backupHistoryEntry);

                        Tracer.Info("Instantiating HyperV V9 instant boot provider", this, "StartSession");
                        // The Hyper-V provider is the only one handed the history manager at
                        // construction; StartVm passes it again together with the store address
                        // and auth details.
                        var hyperVBootFromBackupProvider = _providerFactory.HyperVBootFromBackupProvider(
                                instantBootParameters, storeRestoreSession.Component, historyManager, _logProvider);

                        lock (_sessions)
                        {
                            _sessions.Add(sessionId, new InstantBootSessionInfo
                            {
                                SessionId = sessionId,
                                HostType = instantBootParameters.RestoreToHost.HostType,
                                InstantBootStatus = InstantBootStatus.Initiated,
                                VmwareBootFromBackupDriveProvider = null,
                                HyperVBootFromBackupProvider = hyperVBootFromBackupProvider,
                                BackupHistoryManager = historyManager,
                                BackupLocation = instantBootParameters.RestoreFromLocation,
                                RestoreToHost = instantBootParameters.RestoreToHost,
                                StoreRestoreSession = storeRestoreSession,
                                StoreSession = storeSession
                            });
                        }
                        Tracer.Info(string.Format("Session ID: {0} created", guid), this, "StartSession");
                        return sessionId;
                    // An unsupported host type gets here only after the store sessions are open
                    // and the token is registered. The NotSupportedException is caught just below
                    // and rethrown as ALTERR_003, and the catch removes the token.
                    default:
                        Tracer.Error(string.Format("HostType {0} is not supported",
                            (int)instantBootParameters.RestoreToHost.HostType), this, "StartSession");
                        throw new NotSupportedException(string.Format("HostType {0} is not supported",
                        instantBootParameters.RestoreToHost.HostType));
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Session could not be started", ex, this, "StartSession");
                // Removes the token registered under this id. If the failure happened before
                // AddStoreAuthToken ran, RemoveStoreAuthToken finds nothing and only logs a
                // warning, so the original exception is still the one wrapped.
                RemoveStoreAuthToken(sessionId);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_003", ex);
            }
        }

        /// <summary>
        /// The token manager is updated before the local table, so if AddToken throws, nothing is
        /// recorded for the session.
        /// </summary>
        private void AddStoreAuthToken(string sessionId, ServiceAuthDetails serviceAuthDetails)
        {
            lock (_sessionAuthDetails)
            {
                _authTokenManager.AddToken(serviceAuthDetails);
                _sessionAuthDetails.Add(sessionId, serviceAuthDetails);
            }
        }

        /// <summary>
        /// Holds the lock on _sessionAuthDetails. EndSession calls this while already holding the
        /// _sessions lock, so the nesting order is _sessions then _sessionAuthDetails.
        /// </summary>
        private void RemoveStoreAuthToken(string sessionId)
        {
            lock (_sessionAuthDetails)
            {
                if (_sessionAuthDetails.TryGetValue(sessionId, out ServiceAuthDetails serviceAuthDetails))
                {
                    try
                    {
                        _authTokenManager.RemoveToken(serviceAuthDetails);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn(string.Format("Error while removing SBL auth token for job {0} (session {1})",
                            serviceAuthDetails.JobId, sessionId), ex, this, "RemoveStoreAuthToken");
                    }
                    finally
                    {
                        // The local entry is dropped in finally even when the token manager
                        // throws, so a failed removal is logged once and never retried for this
                        // id.
                        _sessionAuthDetails.Remove(sessionId);
                    }
                }
                else
                {
                    // A missing id is not an error: it happens when StartSession failed before
                    // registering a token, or when EndSession runs twice for the same id.
                    Tracer.Warn("Could not find store auth token for session " + sessionId, this, "RemoveStoreAuthToken");
                }
            }
        }

        /// <summary>
        /// Sets Booting before calling the provider, then Running on success, or Error when the
        /// provider throws or the host type is unsupported; the failure is rethrown as
        /// ALTERR_INSTANTBOOTSESSIONPROVIDER_005.
        /// </summary>
        public void StartVm(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Booting", sessionId));

            // GetSessionDetails is outside the try, so an unknown id surfaces as its
            // KeyNotFoundException instead of ALTERR_005, and no status is changed.
            var session = GetSessionDetails(sessionId);
            try
            {
                session.InstantBootStatus = InstantBootStatus.Booting;

                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        // Only the Hyper-V provider returns restore disks, which are stored on the
                        // session; it needs the store address and the auth details registered by
                        // StartSession, and indexing the auth table throws if EndSession already
                        // removed them.
                        session.VmRestoreDisks = session.HyperVBootFromBackupProvider.Start(session.BackupHistoryManager, _storeServiceDetails.Address, _sessionAuthDetails[sessionId]);
                        break;
                    case HostType.VmWareHost:
                        session.VmwareBootFromBackupDriveProvider.Start();
                        break;
                    case HostType.ProxmoxHost:
                        session.ProxmoxBootFromBackupOpera.Start();
                        break;
                    default:
                        throw new NotSupportedException();
                }

                session.InstantBootStatus = InstantBootStatus.Running;
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Log(MethodBase.GetCurrentMethod().Name, "Instant boot VM could not be started", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_005", ex);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Booted", sessionId));
        }

        /// <summary>
        /// Only VMware sessions keep the stream; for any other host type the stream is ignored and
        /// the method still logs it as added. Streams kept here are disposed by
        /// DisposeVirtualDiskStreams during MakeLiveVm or DiscardVm.
        /// </summary>
        public void AddVirtualDiskStream(string sessionId, Stream stream)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Adding Stream", sessionId));
            var session = GetSessionDetails(sessionId);
            if (session.HostType == HostType.VmWareHost)
            {
                // Locks on the list instance itself, so concurrent adds to one session are
                // serialized without blocking other sessions.
                lock (session.VirtualDiskStreams)
                {
                    session.VirtualDiskStreams.Add(stream);
                }
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Stream Added", sessionId));
        }

        /// <summary>
        /// Each host type uses a different subset of the arguments: Hyper-V needs path and
        /// restoreFileList and passes mappings and substitutions through, while VMware needs key
        /// and stream. The other arguments are ignored in each case.
        /// </summary>
        public void AttachRestoreStream(string sessionId, int? key, Stream stream, string path,
            List<BackupFile> restoreFileList, Dictionary<string, string> mappings, SortedList<string, string> substitutions)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Attaching Restore Stream", sessionId));
            var session = GetSessionDetails(sessionId);
            try
            {
                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        // These argument checks sit inside the try, so a missing argument also
                        // marks the session Error and is rethrown wrapped as ALTERR_007 rather
                        // than as a bare ArgumentNullException.
                        if (string.IsNullOrEmpty(path))
                        {
                            throw new ArgumentNullException("path");
                        }
                        if (restoreFileList == null)
                        {
                            throw new ArgumentNullException("restoreFileList");
                        }
                        session.HyperVBootFromBackupProvider.AttachRestoredStream(path, restoreFileList, mappings, substitutions);
                        break;
                    case HostType.VmWareHost:
                        if (key == null)
                        {
                            throw new ArgumentNullException("key");
                        }
                        if (stream == null)
                        {
                            throw new ArgumentNullException("stream");
                        }
                        session.VmwareBootFromBackupDriveProvider.AttachRestoredStream((int)key, stream);
                        break;
                    // Proxmox sessions reach this default case, which also sets the session status
                    // to Error.
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Log(MethodBase.GetCurrentMethod().Name, "Virtual Disk Stream could not be added", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_007", ex);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Restore Stream Attached", sessionId));
        }

        /// <summary>
        /// Only Hyper-V and VMware sessions can answer; a Proxmox session throws
        /// NotSupportedException, which sets status Error and is rethrown as
        /// ALTERR_INSTANTBOOTSESSIONPROVIDER_016.
        /// </summary>
        public bool IsRetryable(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Attaching Restore Stream", sessionId));
            var session = GetSessionDetails(sessionId);
            try
            {
                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        return session.HyperVBootFromBackupProvider.IsRetryable();
                    case HostType.VmWareHost:
                        return session.VmwareBootFromBackupDriveProvider.IsRetryable();
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Log(MethodBase.GetCurrentMethod().Name, "Could not check whether instant boot vm recovery is retryable", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_016", ex);
            }
        }

        /// <summary>
        /// Asks the provider to clean up its restore streams. Only after that succeeds is the
        /// session put back to Running with its error message cleared, so a failed cleanup leaves
        /// it in Error with the old message.
        /// </summary>
        public void CleanupForRetry(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Attaching Restore Stream", sessionId));
            var session = GetSessionDetails(sessionId);
            try
            {
                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        session.HyperVBootFromBackupProvider.CleanupRestoreStreamsForRetry();
                        break;
                    case HostType.VmWareHost:
                        session.VmwareBootFromBackupDriveProvider.CleanupRestoreStreamsForRetry();
                        break;
                    default:
                        throw new NotSupportedException();
                }
                session.InstantBootStatus = InstantBootStatus.Running;
                session.ErrorMessage = null;
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Log(MethodBase.GetCurrentMethod().Name, "Could not reset instant boot provider for retry", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_017", ex);
            }
        }

        /// <summary>
        /// Replaces the error message on every call: passing no errorMessage clears any earlier
        /// one. That matters because DiscardVm only deletes the restored VM when ErrorMessage is
        /// set.
        /// </summary>
        public void SetStatus(string sessionId, InstantBootStatus status,
            ErrorMessage errorMessage = null)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Setting status to: {1}", sessionId, status));
            var session = GetSessionDetails(sessionId);
            session.InstantBootStatus = status;
            if (errorMessage != null)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Setting Error Message", sessionId));
                session.ErrorMessage = errorMessage;
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Resetting Error Message", sessionId));
                session.ErrorMessage = null;
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Status set", sessionId));
        }

        /// <summary>
        /// Must be called before MakeLiveVm or DiscardVm, which build the VirtualMachine they act
        /// on from these two fields. If the system id is never set, DiscardVm skips deleting the
        /// VM.
        /// </summary>
        public void SetRestoredVirtualMachineDetails(string sessionId,
            string vmSystemId, string vmName)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Setting Restored Virtual Machine System Id", sessionId));
            var session = GetSessionDetails(sessionId);
            session.RestoredVirtualMachineSystemId = vmSystemId;
            session.RestoredVirtualMachineName = vmName;
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Restored Virtual Machine System Id Set", sessionId));
        }

        /// <summary>
        /// Moves the session Merging to Merged and returns the stream the provider produces.
        /// Hyper-V requires path and passes originalPath through as given, VMware requires key, and
        /// any failure including Proxmox sets Error and is rethrown as ALTERR_008.
        /// </summary>
        public Stream MergeVm(string sessionId, int? key, string path, string originalPath)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Merging", sessionId));
            Stream rtnStream;
            var session = GetSessionDetails(sessionId);
            try
            {
                session.InstantBootStatus = InstantBootStatus.Merging;
                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        if (string.IsNullOrEmpty(path))
                        {
                            throw new ArgumentNullException("path");
                        }
                        rtnStream = session.HyperVBootFromBackupProvider.StartMerge(path, originalPath);
                        break;
                    case HostType.VmWareHost:
                        if (key == null)
                        {
                            throw new ArgumentNullException("key");
                        }
                        rtnStream = session.VmwareBootFromBackupDriveProvider.StartMerge((int)key);
                        break;
                    default:
                        throw new NotSupportedException();
                }
                session.InstantBootStatus = InstantBootStatus.Merged;
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Log(MethodBase.GetCurrentMethod().Name, "VM could not be merged", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_008", ex);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Merged", sessionId));
            return rtnStream;
        }

        /// <summary>
        /// Sets Terminating before asking the provider and leaves it there whether shutdown
        /// succeeds or reports false. Unlike most methods here, an exception does not set Error; it
        /// is only logged and rethrown as ALTERR_012.
        /// </summary>
        public bool ShutdownVm(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Shutting down VM", sessionId));
            var session = GetSessionDetails(sessionId);
            try
            {
                session.InstantBootStatus = InstantBootStatus.Terminating;
                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        // A false result from the provider is returned to the caller rather than
                        // treated as an exception.
                        if (session.HyperVBootFromBackupProvider.ShutdownVm())
                        {
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - VM Shutdown complete", sessionId));
                            return true;
                        }
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - VM Shutdown failed", sessionId));
                        return false;
                    case HostType.VmWareHost:
                        if (session.VmwareBootFromBackupDriveProvider.ShutdownVm())
                        {
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - VM Shutdown complete", sessionId));
                            return true;
                        }
                        Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - VM Shutdown failed", sessionId));
                        return false;
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "VM could not be shut down", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_012", ex);
            }
        }

        /// <summary>
        /// Sets AwaitingShutdown and then blocks in the provider until the VM powers off. The
        /// status is not advanced on return or set to Error on failure, and failures are rethrown
        /// as ALTERR_013. Proxmox is supported here, unlike ShutdownVm.
        /// </summary>
        public void WaitForPowerOffVm(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Waiting for VM Power Off", sessionId));
            var session = GetSessionDetails(sessionId);
            try
            {
                session.InstantBootStatus = InstantBootStatus.AwaitingShutdown;
                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        session.HyperVBootFromBackupProvider.WaitUntilPoweredOff();
                        break;
                    case HostType.VmWareHost:
                        session.VmwareBootFromBackupDriveProvider.WaitUntilPoweredOff();
                        break;
                    case HostType.ProxmoxHost:
                        session.ProxmoxBootFromBackupOpera.WaitUntilPoweredOff();
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "VM could not be shut down", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_013", ex);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - VM Powered Off", sessionId));
        }

        /// <summary>
        /// The provider is disposed and the store sessions closed before the host is told to mark
        /// the VM RunningCritical, so the VM no longer depends on the backup streams when it is
        /// switched over. Proxmox sessions fail as unsupported.
        /// </summary>
        public void MakeLiveVm(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Going Live", sessionId));
            var session = GetSessionDetails(sessionId);
            try
            {
                VirtualMachine virtualMachine = new VirtualMachine
                {
                    VirtualMachineSystemId = session.RestoredVirtualMachineSystemId,
                    VirtualMachineName = session.RestoredVirtualMachineName
                };

                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        session.HyperVBootFromBackupProvider.Dispose();
                        DisposeSessions(sessionId);
                        _providerFactory.GetHyperVLocalHostEnvironmentProvider().ChangeVirtualMachineState(session.RestoreToHost,
                            virtualMachine, VirtualMachineState.RunningCritical);
                        break;
                    case HostType.VmWareHost:
                        session.VmwareBootFromBackupDriveProvider.Dispose();
                        // VMware disk streams are disposed before the store sessions; a disposal
                        // failure throws, which skips DisposeSessions and the state change and
                        // marks the session Error.
                        DisposeVirtualDiskStreams(sessionId);
                        DisposeSessions(sessionId);
                        _providerFactory.GetVmwareHostEnvironmentProvider(_logProvider).ChangeVirtualMachineState(session.RestoreToHost,
                            virtualMachine, VirtualMachineState.RunningCritical);
                        break;
                    default:
                        throw new NotSupportedException();
                }
                // The session entry stays in the table after going live; EndSession is still
                // needed to remove it and its auth token.
                session.InstantBootStatus = InstantBootStatus.Live;
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Tracer.Error("VM could not be made live", ex, this, "MakeLiveVm");
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_009", ex);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Is Live", sessionId));
        }

        /// <summary>
        /// Disposes the provider and store sessions and marks the session Discarded. For Hyper-V
        /// and VMware, when an error message is recorded and the restored VM's system id is known,
        /// it also deletes that VM from the host if it still exists.
        /// </summary>
        public void DiscardVm(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Discarding", sessionId));
            var session = GetSessionDetails(sessionId);
            try
            {
                VirtualMachine virtualMachine = new VirtualMachine
                {
                    VirtualMachineSystemId = session.RestoredVirtualMachineSystemId,
                    VirtualMachineName = session.RestoredVirtualMachineName
                };

                switch (session.HostType)
                {
                    case HostType.HyperVHost:
                        session.HyperVBootFromBackupProvider.Dispose();
                        DisposeSessions(sessionId);
                        // With no recorded error the restored VM is left on the host. SetStatus
                        // without an error message and CleanupForRetry both clear ErrorMessage and
                        // so turn this deletion off.
                        if (session.ErrorMessage != null)
                        {
                            if (!string.IsNullOrEmpty(virtualMachine.VirtualMachineSystemId))
                            {
                                try
                                {
                                    Log(MethodBase.GetCurrentMethod().Name, "Deleting virtual machine");
                                    IHostEnvironmentProvider hypervHostEnvironmentProvider = _providerFactory.GetHyperVLocalHostEnvironmentProvider();
                                    // The existence check lets a VM that was never created, or is
                                    // already gone, be skipped quietly. Any exception from the
                                    // check or the delete is logged and does not stop the discard.
                                    if (hypervHostEnvironmentProvider.VirtualMachineExists(session.RestoreToHost, virtualMachine))
                                    {
                                        hypervHostEnvironmentProvider.DeleteVirtualMachine(session.RestoreToHost, virtualMachine);
                                        Log(MethodBase.GetCurrentMethod().Name, "VM deleted");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // We do not want to bubble up the exception because it will only confuse the user
                                    // Just log it
                                    Log(MethodBase.GetCurrentMethod().Name, "Exception while deleting VM", ex);
                                }
                            }
                        }
                        break;
                    case HostType.VmWareHost:
                        session.VmwareBootFromBackupDriveProvider.Dispose();
                        DisposeSessions(sessionId);
                        // On this path the store sessions are closed before the VMware disk
                        // streams, the reverse of MakeLiveVm. A stream disposal failure still
                        // aborts the discard with ALTERR_010.
                        DisposeVirtualDiskStreams(sessionId);
                        if (session.ErrorMessage != null)
                        {
                            if (!string.IsNullOrEmpty(virtualMachine.VirtualMachineSystemId))
                            {
                                try
                                {
                                    IHostEnvironmentProvider vmwareHostEnvironmentProvider = _providerFactory.GetVmwareHostEnvironmentProvider(_logProvider);
                                    Log(MethodBase.GetCurrentMethod().Name, "Deleting virtual machine");
                                    if (vmwareHostEnvironmentProvider.VirtualMachineExists(session.RestoreToHost, virtualMachine))
                                    {
                                        vmwareHostEnvironmentProvider.DeleteVirtualMachine(session.RestoreToHost, virtualMachine);
                                        Log(MethodBase.GetCurrentMethod().Name, "VM deleted");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // We do not want to bubble up the exception because it will only confuse the user
                                    // Just log it
                                    Log(MethodBase.GetCurrentMethod().Name, "Exception while deleting VM", ex);
                                }
                            }
                        }
                        break;
                    // Proxmox sessions are only released; no VM deletion is attempted whatever the
                    // error state.
                    case HostType.ProxmoxHost:
                        session.ProxmoxBootFromBackupOpera.Dispose();
                        DisposeSessions(sessionId);
                        break;
                    default:
                        throw new NotSupportedException();
                }
                session.InstantBootStatus = InstantBootStatus.Discarded;
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Log(MethodBase.GetCurrentMethod().Name, "VM could not be discarded", ex);
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_010", ex);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Discarded", sessionId));
        }

        /// <summary>
        /// Returns the live session object, not a copy. Callers change its status and fields after
        /// the lock is released, so those updates are not guarded by this lock. An unknown id
        /// throws KeyNotFoundException whose message is the error code, the separator "|^|" and the
        /// id.
        /// </summary>
        public InstantBootSessionInfo GetSessionDetails(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Getting Session Details", sessionId));
            lock (_sessions)
            {
                if (!_sessions.ContainsKey(sessionId))
                {
                    Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} does not exist", sessionId));
                    throw new KeyNotFoundException(string.Format("ALTERR_INSTANTBOOTSESSIONPROVIDER_001{0}{1}", "|^|", sessionId));
                }
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Session Details Retrieved", sessionId));
                return _sessions[sessionId];
            }
        }

        /// <summary>
        /// Copies the values into a new list under the lock, so later additions or removals do not
        /// affect it, but the items are the same live session objects.
        /// </summary>
        public List<InstantBootSessionInfo> GetSessionsDetails()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Getting Sessions Details");
            lock (_sessions)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Sessions Details retrieved");
                return _sessions.Values.ToList();
            }
        }

        /// <summary>
        /// Removes the auth token and the table entry under the _sessions lock; it does not dispose
        /// providers, streams or store sessions, which MakeLiveVm or DiscardVm handle. An unknown
        /// id only produces the warning from RemoveStoreAuthToken, since Dictionary.Remove returns
        /// false rather than throwing.
        /// </summary>
        public void EndSession(string sessionId)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} - Ending Session", sessionId));
            try
            {
                lock (_sessions)
                {
                    RemoveStoreAuthToken(sessionId);
                    _sessions.Remove(sessionId);
                }
            }
            catch (KeyNotFoundException ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} not in memory", sessionId), ex);
            }
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Session ID: {0} Session Ended", sessionId));
        }

        /// <summary>
        /// Mutates the parameters in place. Only a LocalBackupLocation is replaced, by whatever the
        /// drive-sharing service returns as reachable from the target host given its type, the
        /// agent's operating system, the host id and address; any other location type is left
        /// unchanged.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations(InstantBootParameters instantBootParameters)
        {
            var restoreToHostOperatingSystemType = _providerFactory.AgentEnvironmentProvider.GetOperatingSystem();
            if (instantBootParameters.RestoreFromLocation is Vmb.SharedContracts.Data.Config.LocalBackupLocation)
            {
                var localLocation = (Vmb.SharedContracts.Data.Config.LocalBackupLocation)instantBootParameters.RestoreFromLocation;
                instantBootParameters.RestoreFromLocation = _driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(
                        localLocation, instantBootParameters.RestoreToHost.HostType,
                        restoreToHostOperatingSystemType, instantBootParameters.RestoreToHost.ID,
                        instantBootParameters.RestoreToHost.HostAddress, true, true);

                // The UNC path is logged only when the replacement is a network location; a
                // returned location of another type is kept but not logged.
                if (instantBootParameters.RestoreFromLocation is Vmb.SharedContracts.Data.Config.NetworkBackupLocation)
                {
                    var networkLocation = (Vmb.SharedContracts.Data.Config.NetworkBackupLocation)instantBootParameters.RestoreFromLocation;
                    Tracer.Info("UncPath: " + networkLocation.UncPath, this, "ConvertLocalSharedLocationsToNetworkLocations");
                }
            }
        }

        /// <summary>
        /// Ends the restore session with a success status and disposes the restore and entity
        /// sessions, but only when an entity session was recorded. Every failure is logged as a
        /// warning and swallowed, so callers continue with their own cleanup.
        /// </summary>
        public void DisposeSessions(string sessionId)
        {
            var session = GetSessionDetails(sessionId);
            try
            {
                Tracer.Info("Closing Store session " + sessionId, this, "DisposeSessions");
                if (session.StoreSession != null)
                {
                    try
                    {
                        // A failure to end the restore session is logged separately so that both
                        // sessions are still disposed afterwards.
                        session.StoreRestoreSession.Component.EndRestoreSession(GroundLayerOperationStatus.Success);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed to end restore session", ex, this, "DisposeSessions");
                    }

                    session.StoreRestoreSession.Dispose();
                    session.StoreSession.Dispose();
                }

                Tracer.Info("Closed Store session " + sessionId, this, "DisposeSessions");
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to close Store Sessions for session " + sessionId, ex, this, "DisposeSessions");
            }
        }

        /// <summary>
        /// Only VMware sessions hold disk streams; other host types return without doing anything.
        /// Streams are disposed in list order but not removed from the list. Unlike
        /// DisposeSessions, a failure marks the session Error and throws ALTERR_011.
        /// </summary>
        public void DisposeVirtualDiskStreams(string sessionId)
        {
            var session = GetSessionDetails(sessionId);
            try
            {
                if (session.HostType == HostType.VmWareHost)
                {
                    Tracer.Info(string.Format("Session ID: {0} - Closing VDDK Connections", sessionId), this, "DisposeVirtualDiskStreams");
                    if (session.VirtualDiskStreams != null)
                    {
                        Tracer.Info("Disposing of vddk streams", this, "DisposeVirtualDiskStreams");
                        for (int i = 0; i < session.VirtualDiskStreams.Count; i++)
                        {
                            Tracer.Info($"disposing of stream {i + 1} of {session.VirtualDiskStreams.Count}", this, "DisposeVirtualDiskStreams");
                            session.VirtualDiskStreams[i].Dispose();
                        }
                    }
                    Tracer.Info(string.Format("Session ID: {0} - VDDK Connections Closed", sessionId), this, "DisposeVirtualDiskStreams");
                }
            }
            catch (Exception ex)
            {
                session.InstantBootStatus = InstantBootStatus.Error;
                Tracer.Error("Virtual Disk Streams could not be disposed", ex, this, "DisposeVirtualDiskStreams");
                throw new Exception("ALTERR_INSTANTBOOTSESSIONPROVIDER_011", ex);
            }
        }

        /// <summary>
        /// Needs no session: it picks the iSCSI check for the target host type and returns what its
        /// ISCSIPortalExists reports for the candidate ports. Unsupported host types throw
        /// NotSupportedException unwrapped.
        /// </summary>
        public int[] GetFreeIscsiTargetPorts(InstantBootParameters instantBootParameters, int[] ports)
        {
            switch (instantBootParameters.RestoreToHost.HostType)
            {
                case HostType.HyperVHost:
                    return _providerFactory.HyperVBootFromBackupIscsiCheck().ISCSIPortalExists(instantBootParameters, ports);
                case HostType.VmWareHost:
                    return _providerFactory.VmwareBootFromBackupIscsiCheck().ISCSIPortalExists(instantBootParameters, ports);
                case HostType.ProxmoxHost:
                    return _providerFactory.ProxmoxBootFromBackupIscsiCheck().ISCSIPortalExists(instantBootParameters, ports);
                default:
                    throw new NotSupportedException(string.Format("Host type {0} is not supported.", instantBootParameters.RestoreToHost.HostType));
            }
        }

        /// <summary>
        /// Routes plain messages to Tracer.Info with the calling method's name as the source, and
        /// messages with an exception to Tracer.Error with this instance as the source.
        /// </summary>
        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                Tracer.Info(message, methodName, "Log");
            }
            else
            {
                Tracer.Error(message, ex, this, "Log");
            }
        }
    }
}
