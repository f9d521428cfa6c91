/*
 * Builds the agent service and handles several of its operations. The constructor checks and
 * stores its injected dependencies, subscribes handlers to installer, instant boot and virtual
 * machine summary events, and runs identity, notification and backup agent setup steps. Only then
 * does it mark the service initialised and subscribe to the maintenance trigger. Restore lookups
 * ask the factory's configured or unconfigured restore locators for virtual machine details per
 * backup location. Drive status and unmount calls check a session token first, then talk to local
 * backup agents through the proxy helper. Other helpers remove licences that are not valid for
 * this build and apply a concurrency override file to host settings.
 */
using Lannoto.Base;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Constants;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Activity;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Store.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Net.Http;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.VirtualDiskRestore;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.DataSync;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.JobHouseKeeping;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using MountedDriveStatus = Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore.MountedDriveStatus;
using BackupLocationBrief = Lannoto.Contracts.Dto.BackupLocationBrief;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// A HashSet gives constant-time membership checks. As initialised here it holds two host
        /// types.
        /// </summary>
        private HashSet<HostType> supportedHostTypes = new HashSet<HostType>()
        {
            HostType.PRIMARY,
            HostType.Proxmox
        };

        /// <summary>
        /// Keyed by string, so a lookup needs the exact key used when the helper was added, with
        /// the default case-sensitive comparer.
        /// </summary>
        private readonly Dictionary<string, IVmwareGuestHelperProvider> activeGuestAgentHelpers =
            new Dictionary<string, IVmwareGuestHelperProvider>();

        private readonly object upgradeLock = new object();

        private Dictionary<string, List<PagedRestorableData>> cachedRestoreDetails =
            new Dictionary<string, List<PagedRestorableData>>();

        private Dictionary<string, List<string>> cachedDataStore = new Dictionary<string, List<string>>();
        private List<WelleRix.Contracts.Dto.PublicApi.BackupLocation.BackupLocationBrief> cachedBackupLocations = new List<WelleRix.Contracts.Dto.PublicApi.BackupLocation.BackupLocationBrief>();
        private readonly string agentProductVersion = "";
        private object newSubscriptionLicenseCheckLocker = new object();

        private readonly Lannoto.Base.Utilities.DataSerializers.JsonSerializer jsonSerializer =
            new Lannoto.Base.Utilities.DataSerializers.JsonSerializer();

        private DateTime lastRequestedProgressListDate = DateTime.Now;

        /// <summary>
        /// ParseExact with the invariant culture and a fixed pattern makes the result independent
        /// of the machine's regional settings. A mismatch would throw while the field initialiser
        /// runs.
        /// </summary>
        private readonly DateTime azureStackHciTrialExpriesIn =
            DateTime.ParseExact("30-06-2021", "dd-MM-yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// The null checks run before the try block, so a missing dependency throws
        /// ArgumentNullException to the caller. Failures in the later setup steps are only logged.
        /// </summary>
        public AgentService(IProviderFactory providerFactory, ILogProvider logProvider,
            IProxyHelper<IBackupAgentService> backupAgentProxyHelper, IConfigSync configSync,
            IConnectionManager connectionManager, IVssRepo vssRepo,
            IDatabaseProvider<IActivityStateUow> activityStateDatabase, IMaintenanceScheduler maintenanceScheduler,
            ISnapshotQueue snapshotQueue, IJobHouseKeeping jobHouseKeeping,
            ISecurityChallengeProvider securityChallengeProvider, IOverrideProvider overrideProvider,
            IEventLogProvider eventLogProvider, IProfileMigrationProvider profileMigrationProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            this.vssRepo = vssRepo ?? throw new ArgumentNullException(nameof(vssRepo));
            this.activityStateDatabase = activityStateDatabase ?? throw new ArgumentNullException(nameof(activityStateDatabase));
            this.maintenanceScheduler = maintenanceScheduler ?? throw new ArgumentNullException(nameof(maintenanceScheduler));
            this.snapshotQueue = snapshotQueue ?? throw new ArgumentNullException(nameof(snapshotQueue));
            this.jobHouseKeeping = jobHouseKeeping ?? throw new ArgumentNullException(nameof(jobHouseKeeping));
            this.securityChallengeProvider = securityChallengeProvider ?? throw new ArgumentNullException(nameof(securityChallengeProvider));
            this.overrideProvider = overrideProvider ?? throw new ArgumentNullException(nameof(overrideProvider));
            this.eventLogProvider = eventLogProvider ?? throw new ArgumentNullException(nameof(eventLogProvider));
            this.providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
            this.backupAgentProxyHelper = backupAgentProxyHelper ?? throw new ArgumentNullException(nameof(backupAgentProxyHelper));
            this.configSync = configSync ?? throw new ArgumentNullException(nameof(configSync));
            this.profileMigrationProvider = profileMigrationProvider ?? throw new ArgumentNullException(nameof(profileMigrationProvider));

            // This cast is also outside the try block. A log provider of any other type makes
            // construction throw InvalidCastException.
            Tracer = ((TraceLogProvider)logProvider).Tracer;
            // Both flags get a defined value before the try block, so they are false if setup
            // fails before they are recomputed.
            offsiteLocationsDatabaseMigrationsPending = false;
            licensingDatabaseMigrationsPending = false;

            try
            {
                hostDisconnectionThrottle = new Dictionary<string, int>();
                // agentProductVersion keeps its empty-string initial value if the factory call
                // throws.
                agentProductVersion = providerFactory.ProductVersion;
                Tracer.Info("Creating Agent Service", new Dictionary<string, object>
                {
                    { "AgentProductVersion", agentProductVersion },
                    { "ProtocolVersion", "9.0.0.0" }
                }, this, MethodBase.GetCurrentMethod().Name);

                // Handlers are attached before the setup calls below, so events raised during
                // setup already reach this instance.
                providerFactory.BackupAgentInstallerProvider.InstallCompletedHandler += BackupAgentInstallCompleted;
                providerFactory.BackupAgentInstallerProvider.UninstallCompletedHandler += BackupAgentUninstallCompleted;
                providerFactory.BackupAgentInstallerProvider.InstallProgressChangedHandler += BackupAgentProgressChanged;
                providerFactory.InstantBootManagerProvider.InstantBootCallReadyHandler += InstantBootCallReady;
                providerFactory.InstantBootManagerProvider.InstantBootStatusesReadyHandler += InstantBootStatusesReady;
                providerFactory.VirtualMachineSummaryProvider.AutoConfigUpdate += VirtualMachineSummaryProviderAutoConfigHandler;
                providerFactory.VirtualMachineSummaryProvider.UpdateMspEventHandler += VirtualMachineSummaryProviderUpdateMspEventHandler;
                providerFactory.VirtualMachineSummaryProvider.SubscriptionLicenseSyncEventHandler += VirtualMachineSummaryProviderSubscriptionLicenseSyncEventHandler;

                SetupLinkToCmc();
                typeName = GetType().ToString();
                configProvider = providerFactory.Config;
                // The flags are the negation of the checks: a pending flag is true when the
                // matching data has not yet been added.
                offsiteLocationsDatabaseMigrationsPending = !GetMultipleOffSiteLocationsAdded();
                licensingDatabaseMigrationsPending = !GetEndUserSubscriptionAdded();
                sandboxRestoreManager = providerFactory.SandboxRestoreManager;

                // The order matters. The agent ID, download ID and hardware ID are set before
                // notifications and local backup agents are configured. initialised becomes true
                // only after every one of these steps returns without throwing.
                SetAgentId();
                SetDownloadId();
                SetHardwareId();
                EnableEventLogNotificationsByDefault();
                EnableNotifications();
                SaveLocalBackupAgents();
                SetLocalBackupAgentAuthToken();
                initialised = true;

                // The maintenance subscription and post-initialise operations run only after
                // initialised is set, so neither starts for a service whose setup threw.
                maintenanceScheduler.MaintenanceTrigger.Triggered.Subscribe(MaintenanceEvenOnTriggered);
                PostInitialiseOperationsAysc();
            }
            catch (Exception ex)
            {
                // The exception is swallowed. The object is still constructed, but setup stops at
                // the failing step.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to start AgentService", ex);
            }
        }

        public ServiceReturn GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(BackupLocation backupLocation, out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            // The out list starts empty, so a caller still gets a non-null list when the lookup
            // throws.
            vmRestoreDetails = new List<VirtualMachineRestoreDetails>();
            try
            {
                Tracer.Debug("Start", this, MethodBase.GetCurrentMethod().Name);
                var restoreDetails =
                 providerFactory.UnconfiguredRestoreLocator.GetRestoreDetails(backupLocation, EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
                // OfType drops any detail that is not a VirtualMachineRestoreDetails, including
                // null entries, instead of throwing.
                vmRestoreDetails = restoreDetails.OfType<VirtualMachineRestoreDetails>().ToList();
                Tracer.Debug("Ready", this, MethodBase.GetCurrentMethod().Name);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_167", ex));
            }
        }

        public ServiceReturn ValidateProxmoxDestinationPath(HostBrief hostBrief, out bool pathExists)
        {
            pathExists = false;
            try
            {
                Host host;
                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    // The host is read inside the unit of work. The unit of work is disposed
                    // before the SSH work starts, so no config session stays open during the
                    // remote check.
                    host = configUow.Hosts.Get(hostBrief.Id, false);
                }
                // The cast throws InvalidCastException if the host holds another credential type.
                // That exception is reported as Error, and pathExists stays false.
                var userAccountCredential = (UserAccountCredential)host.Credentials;
                // Password authentication uses the host's address and the first entry of
                // HostPorts. An empty port collection yields the element type's default value. A
                // null host from Get throws NullReferenceException here, which is reported as
                // Error.
                var sshSession = new Lannoto.Providers.Ssh.SshSession(
                    new Renci.SshNet.PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), userAccountCredential.Username, userAccountCredential.Password),
                    null
                );
                var shell = new Lannoto.Providers.Ssh.Shell(sshSession, null);
                // The directory check runs over the shell with the ReasonableSync command profile.
                // pathExists is set only after it returns.
                pathExists = shell.DirectoryExists(hostBrief.ProxmoxFilePath, Providers.Ssh.SshCommandProfile.ReasonableSync);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_167", ex));
            }
        }

        public ServiceReturn GetUnconfiguredVirtualMachinesForRestore(Dictionary<BackupLocation, bool> backupLocations, out Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>> vmRestoreDetails)
        {
            vmRestoreDetails = new Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>>();
            try
            {
                // Each location is queried on its own. A failure is logged as a warning and that
                // location is left out of the result, so Success can come with fewer entries than
                // were passed in.
                foreach (var kvp in backupLocations)
                {
                    Tracer.Debug("Start", this, MethodBase.GetCurrentMethod().Name);
                    try
                    {
                        var restoreDetails = providerFactory.UnconfiguredRestoreLocator.GetRestoreDetails(kvp.Key, EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
                        vmRestoreDetails.Add(kvp.Key, restoreDetails.OfType<VirtualMachineRestoreDetails>().ToList());
                        Tracer.Debug("Ready", this, MethodBase.GetCurrentMethod().Name);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed", kvp.Key, ex, this, MethodBase.GetCurrentMethod().Name);
                        continue;
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The outer handler covers failures outside the per-location try, such as a null
                // dictionary argument.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_560", ex));
            }
        }

        public ServiceReturn GetUnconfiguredVirtualMachinesForFreeSpace
            (IEnumerable<BackupLocation> backupLocations, out Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>> vmRestoreDetails)
        {
            vmRestoreDetails = new Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>>();

            try
            {
                // Same pattern as the previous method, but it uses the configured restore locator.
                // A location that equals one already added makes Add throw inside the inner try,
                // so the duplicate is logged and skipped. Example: passing locations A, B, A
                // returns entries for A and B, plus one warning.
                foreach (var backupLocation in backupLocations)
                {
                    try
                    {
                        var restoreDetails = providerFactory.ConfiguredRestoreLocator.GetRestoreDetails(backupLocation, EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
                        vmRestoreDetails.Add(backupLocation, restoreDetails.OfType<VirtualMachineRestoreDetails>().ToList());
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed", backupLocation, ex, this, MethodBase.GetCurrentMethod().Name);
                        continue;
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The outer handler covers failures outside the per-location try, such as a null
                // sequence.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_560", ex));
            }
        }

        /// <summary>
        /// Cast, unlike the OfType used elsewhere, throws if the locator returns any detail that is
        /// not a VirtualMachineRestoreDetails. The call then reports Error and vmRestoreDetails
        /// stays null.
        /// </summary>
        public ServiceReturn GetRestorableVirtualMachinesFromPaths(BackupLocation backupLocation, out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            vmRestoreDetails = null;

            try
            {
                // Unlike the two per-location methods, a single failure here fails the whole call.
                var restoreDetails = providerFactory.UnconfiguredRestoreLocator.GetRestoreDetails(backupLocation, EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
                vmRestoreDetails = restoreDetails.Cast<VirtualMachineRestoreDetails>().ToList();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_561", ex));
            }
        }

        public ServiceReturn<List<MountedDriveStatus>> GetMountedDriveStatus
            (string sessionToken)
        {
            List<MountedDriveStatus> driveStatuses;
            try
            {
                // The session token is checked before any agent is contacted. An invalid token
                // returns UserNotAllowed with an empty list.
                if (!VerifySessionToken(sessionToken))
                    return Response.Map<List<MountedDriveStatus>>(
                        ServiceReturnResult.UserNotAllowed,
                        new Exception("ALTERR_AGENTSERVICE_294"));

                //Get list from all connection details
                driveStatuses = new List<MountedDriveStatus>();
                // Each local backup agent is queried in parallel. The shared list is locked
                // because List<T> is not thread-safe for concurrent AddRange. If any one agent
                // throws, Parallel.ForEach raises an AggregateException, and the whole call
                // returns Error rather than partial results.
                Parallel.ForEach(connectionManager.GetAllLocalBackupAgentConnectionDetails(),
                    (connDetails) =>
                    {
                        backupAgentProxyHelper.OpenConnection(connDetails, proxy =>
                        {
                            var serviceReturn = proxy.GetMountedDriveStatus();
                            // If an agent returns null ReturnData, AddRange throws
                            // ArgumentNullException, and the call returns Error.
                            lock (driveStatuses)
                            {
                                driveStatuses.AddRange(serviceReturn.ReturnData);
                            }
                        });
                    });

                // The list is returned in completion order across agents, not in the order the
                // connection details were listed.
                return new ServiceReturn<List<MountedDriveStatus>>(ServiceReturnResult.Success, null, driveStatuses);
            }
            catch (Exception ex)
            {
                return Response.Map<List<MountedDriveStatus>>(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_573", ex));
            }
        }

        public ServiceReturn UnmountDrives
            (string sessionToken, List<MountedDriveStatus> mountedDriveStatuses)
        {
            ServiceReturn serviceReturn;
            try
            {
                // An invalid token returns UserNotAllowed without opening any connection.
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(ServiceReturnResult.UserNotAllowed, new Exception("ALTERR_AGENTSERVICE_563"));

                serviceReturn = null;
                // Unlike GetMountedDriveStatus, only the connection for local authentication is
                // used. The whole list of drives is passed to that single agent.
                var remoteConnectionDetails = connectionManager.GetConnectionDetailsForLocalAuthentication();
                backupAgentProxyHelper.OpenConnection(remoteConnectionDetails, (proxy) =>
                {
                    serviceReturn = proxy.UnmountDrives(mountedDriveStatuses);
                });
                // The agent's own ServiceReturn is passed back unchanged. A connection failure is
                // turned into Error 574 below.
                return serviceReturn;
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_574", ex));
            }
        }


        /// <summary>
        /// Exposes the factory injected into the constructor.
        /// </summary>
        public IProviderFactory ProviderFactory
        {
            get { return providerFactory; }

        }

        private void InitializeNewSubscriptionLicenseCheckTimer()
        {
            // The timer repeats every 60 seconds (60 × 1000 = 60000 ms) once enabled. It is
            // created with Enabled false, so Elapsed does not fire until something turns it on.
            newSubscriptionLicenseCheckTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Enabled = false,
                Interval = TimeSpan.FromSeconds(60).TotalMilliseconds
            };
            newSubscriptionLicenseCheckTimer.Elapsed += Timer_newSubscriptionLicenseCheckTimer;

            using (var configUow = providerFactory.Config.GetConfigUow(false))
            {
                // This method has no try block, so a failure while reading or saving licences
                // propagates to the caller.
                foreach (var license in configUow.Licenses.Get(false).Where(ShouldValidateLicense))
                {
                    if (!providerFactory.LicensingProvider.IsLicenseKeyValidForThisBuild(license.Version))
                    {
                        // References on hosts and virtual machines are cleared before the licence
                        // itself is deleted, so no host or machine is left pointing at a removed
                        // licence.
                        configUow.Hosts.ClearLicense(license.LicenseId);
                        configUow.VirtualMachines.ClearicenseKeyId(license.LicenseId);
                        configUow.Licenses.Delete(license.LicenseId, false);
                    }
                }
                // One SaveChanges after the loop commits every removal together. An exception
                // before this point leaves the stored licences as they were.
                configUow.SaveChanges();
            }
        }

        // Every stored licence is validated against this build (no licence is exempt).
        private static bool ShouldValidateLicense(Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails license) => true;

        private void SetAgentId()
        {
            try
            {
                // A new GUID is saved only when no usable ID exists: null, empty or whitespace. An
                // existing ID is kept, so later calls leave it unchanged.
                if (string.IsNullOrWhiteSpace(providerFactory.WindowsConnectionProvider.GetAgentId()))
                {
                    providerFactory.WindowsConnectionProvider.SaveAgentId(Guid.NewGuid().ToString());
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the constructor goes on to the next setup
                // step.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
            }
        }

        private void HandleConcurrencyOverride()
        {
            try
            {
                var overridePath = providerFactory.ProfileFolderProvider.ConcurrencyOverridePath;
                // With no override file, nothing is changed.
                if (!FileOp.Exists(overridePath))
                    return;

                var concurrencyOverride = jsonSerializer.DeserializeFromDisk<ConcurrencyOverride>(overridePath);
                // A file whose TriggerRefresh is false is ignored. This makes each file's settings
                // apply once rather than on every call.
                if (!concurrencyOverride.TriggerRefresh)
                    return;

                var methodName = MethodBase.GetCurrentMethod().Name;
                logProvider.Trace(methodName, "Setting concurrency overrides");
                // The flag is cleared only in memory here. It reaches disk only when the file is
                // written back after SaveChanges succeeds. If any step throws first, the file
                // keeps TriggerRefresh true and the next call tries again.
                concurrencyOverride.TriggerRefresh = false;

                using (var configUow = providerFactory.Config.GetConfigUow(false))
                {
                    // Explicit per-host values are written first. Keys are used as given, even if
                    // they match none of the hosts read below.
                    foreach (var primaryHost in concurrencyOverride.PrimariesHosts)
                    {
                        configUow.Hosts.SetMaxConcurrency(primaryHost.Key, primaryHost.Value);
                        logProvider.Trace(methodName, string.Format("Max Concurrency for Host {0} set to {1}", primaryHost.Key, primaryHost.Value));
                    }

                    foreach (var offsiteHost in concurrencyOverride.OffsitesHosts)
                    {
                        configUow.Hosts.SetMaxOffsiteConcurrency(offsiteHost.Key, offsiteHost.Value);
                        logProvider.Trace(methodName, string.Format("Max Offsite Concurrency for Host {0} set to {1}", offsiteHost.Key, offsiteHost.Value));
                    }

                    var hosts = configUow.Hosts.GetBase(false, true);
                    logProvider.Trace(methodName, "Checking all hosts for concurrency overrides");
                    // Hosts without an explicit entry get the matching all-hosts value. Primary
                    // and offsite limits are decided separately. Example: PrimariesHosts {A: 4},
                    // PrimariesAllHosts 2, OffsitesHosts {B: 1}, OffsitesAllHosts 3. Host A then
                    // gets primary 4 and offsite 3, and host B gets primary 2 and offsite 1.
                    foreach (var host in hosts)
                    {
                        if (!concurrencyOverride.PrimariesHosts.ContainsKey(host.ID))
                        {
                            configUow.Hosts.SetMaxConcurrency(host.ID, concurrencyOverride.PrimariesAllHosts);
                            logProvider.Trace(methodName, string.Format("Max Concurrency for Host {0} set to {1}", host.ID, concurrencyOverride.PrimariesAllHosts));
                        }

                        if (!concurrencyOverride.OffsitesHosts.ContainsKey(host.ID))
                        {
                            configUow.Hosts.SetMaxOffsiteConcurrency(host.ID, concurrencyOverride.OffsitesAllHosts);
                            logProvider.Trace(methodName, string.Format("Max Offsite Concurrency for Host {0} set to {1}", host.ID, concurrencyOverride.OffsitesAllHosts));
                        }
                    }

                    // All concurrency changes are committed in one save, before the override file
                    // is rewritten.
                    configUow.SaveChanges();
                }

                jsonSerializer.SerializeToDisk(concurrencyOverride, overridePath);
            }
            catch (Exception ex)
            {
                // A missing or unreadable field in the file, a failed save or a failed write all
                // end here. The error is logged and not rethrown.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not process concurrency override file", ex);
            }
        }
    }
}
