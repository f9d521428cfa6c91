/*
 * Exposes the offsite server's user-interface operations as one WCF service object. The operations
 * cover configuration globals, customer accounts, backup locations, CMC registration, replication
 * hosts and clusters, seeding, replication attach, destroy and summaries, data verification, and
 * history reports. Connect authenticates a Windows user and issues a GUID session token, which is
 * held in an in-memory dictionary. Later calls carry that token in a message header, and
 * VerifySessionToken checks it and its age before any work starts. Most operations read or write
 * through units of work or providers obtained from the provider factory, then serialize the result
 * into a SimpleResponse. Heartbeat is polled to collect job and replication progress, CMC status
 * and queued callbacks, including those raised by the background host connectivity test.
 */
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Data.Callbacks;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Services.OffsiteServer.Library.Helpers;
using Lannoto.Services.OffsiteServer.Library.Mappers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using ErrorNotificationMapper = Lannoto.Services.OffsiteServer.Library.Helpers.ErrorNotificationMapper;


namespace Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiRemote
{
    /// <summary>
    /// With InstanceContextMode.Single and ConcurrencyMode.Multiple, WCF routes every call to this
    /// one instance on many threads at once. That is why access to sessionList is done under a
    /// lock. The other fields are only assigned in the constructor.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public class OffsiteServerUiService : IOffsiteServerUiService, Contracts.OffsiteServer.Service.Interfaces.IOffsiteServerUiServiceCmc,
        Contracts.OffsiteServer.Service.Interfaces.IOffsiteServerUiServiceReplication, Contracts.OffsiteServer.Service.Interfaces.IOffsiteServerUiServiceHost
    {
        /// <summary>
        /// Supplies every provider, manager and unit of work used below. Properties such as
        /// aosCmcManager and replicationTarget re-read it on each access instead of caching the
        /// result.
        /// </summary>
        private readonly IOffsiteServerProviderFactory providerFactory;
        private readonly Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider;
        /// <summary>
        /// One serializer instance is shared by all calls. Every successful payload, including
        /// plain strings, ints and error codes such as "DUPLICATE_BACKUP_LOCATION", is passed
        /// through it before being wrapped by ResponseMapper.
        /// </summary>
        private readonly Base.Utilities.DataSerializers.JsonSerializer serializer = new Base.Utilities.DataSerializers.JsonSerializer();
        private readonly Lannoto.Contracts.Interfaces.Security.IAllowedUsersManager allowedUsersManager;
        private readonly Lannoto.Contracts.Interfaces.ProfileMigration.IProfileMigrationProvider profileMigrationProvider;
        /// <summary>
        /// Live UI sessions, keyed by the token string that Connect hands out. Every read and write
        /// of this dictionary happens inside lock (sessionList), because calls arrive concurrently
        /// on the single service instance.
        /// </summary>
        private readonly Dictionary<string, Contracts.OffsiteServer.Service.Data.Dto.OffsiteServerServiceSessionData> sessionList;
        /// <summary>
        /// Maximum session age in minutes, measured from RegistrationTime. When it is null,
        /// VerifySessionToken applies no age limit.
        /// </summary>
        private readonly int? sessionMaximumDurationMinutes;

        /// <summary>
        /// The logger, the allowed-users manager and an empty session table are set up here.
        /// Construction ends by running the one-time archived-job migration, so a newly constructed
        /// service has attempted that migration before it serves any call.
        /// </summary>
        public OffsiteServerUiService(IOffsiteServerProviderFactory providerFactory, Lannoto.Contracts.Interfaces.ProfileMigration.IProfileMigrationProvider profileMigrationProvider, Int32? sessionMaximumDurationMinutes)
        {
            this.providerFactory = providerFactory;
            logProvider = providerFactory.RemoteUiServiceLogger;
            this.sessionMaximumDurationMinutes = sessionMaximumDurationMinutes;
            this.profileMigrationProvider = profileMigrationProvider;

            var traceSource = providerFactory.GetTraceSource(AosTraceVariety.UIServiceLog);
            Lannoto.Common.Tracing.Sources.BannerTracer.Banner(traceSource, "Remote OffsiteServerUiService", this);
            Lannoto.Common.Tracing.Sources.TraceSourceExtensions.TraceSystemInfo(traceSource, this, props =>
            {
                props["Product Version"] = providerFactory.ProductVersion;
            });

            allowedUsersManager = providerFactory.GetIAllowedUsersManagerInstance();
            sessionList = new Dictionary<string, Contracts.OffsiteServer.Service.Data.Dto.OffsiteServerServiceSessionData>();

            // Any failure inside this call is caught and logged, so it cannot stop the service
            // from being constructed.
            SetArchivedJobEntityTypesToVirtual();

        }
        /// <summary>
        /// Performs a one-time data migration, guarded by a boolean global. When the global is
        /// false or absent, all archived jobs are marked as virtual machine jobs, the flag is
        /// stored and the change is saved. Later constructions then skip the work.
        /// </summary>
        private void SetArchivedJobEntityTypesToVirtual()
        {
            try
            {
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    if (!configUow.Globals.GetState(Resources.Strings.Globals.ArchivedJobEntityTypesToVirtual))
                    {
                        //Update archived job entity types to virtual machine
                        providerFactory.ArchivedJobProvider.MarkJobsAsVirtualMachine();

                        // The flag is written only after MarkJobsAsVirtualMachine returns. If
                        // marking throws, the flag stays unset and the migration is tried again
                        // the next time the service is constructed.
                        configUow.Globals.Set(Resources.Strings.Globals.ArchivedJobEntityTypesToVirtual, true);
                        configUow.SaveChanges();
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                                       MethodBase.GetCurrentMethod().Name), "Archived jobs entity type set to virtual machine");

                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced rather than rethrown, so a failed migration only leaves the
                // flag unset.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                               MethodBase.GetCurrentMethod().Name), "Error while setting archived job entity types to virtual", ex);
            }
        }

        public void PostInitializeOperations()
        {
            
        }

        /// <summary>
        /// Returns the raw string value of a named configuration global. When the global is absent
        /// or has no value, the response succeeds with a null payload.
        /// </summary>
        public SimpleResponse GetGlobal(string name)
        {
            try
            {
                // Each operation that needs a session starts with this check. A missing, unknown
                // or expired token returns PrivilegeEscalationError without touching any provider.
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                string result = null;
                // The unit of work is opened with true for reads like this one. The methods that
                // write open it with false and call SaveChanges before it is disposed.
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    var value = configUow.Globals.Get(name);
                    result = value?.Value;
                }

                // A null result is passed through unserialized, so the caller can tell "not set"
                // apart from a serialized value.
                if (result == null)
                    return ResponseMapper.MapSuccess(null);

                return ResponseMapper.MapSuccess(serializer.Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Stores a boolean global under the given name and saves it immediately in its own unit of
        /// work.
        /// </summary>
        public SimpleResponse SetGlobal(string name, bool value)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    configUow.Globals.Set(name, value);
                    configUow.SaveChanges();

                    return ResponseMapper.MapSuccess();
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Reads three migration globals. Each one maps to true only when the global exists and its
        /// value is exactly "1"; a missing global or any other value gives false.
        /// </summary>
        public SimpleResponse GetAosMigrateGlobals()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                AosMigrateBrief result;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    var accountsSeen = configUow.Globals.Get("V7MigrateAccountsSeen");
                    var accountsDone = configUow.Globals.Get("V7MigrateAccountsDone");
                    var accountsWarning = configUow.Globals.Get("V7MigrateAccountsWarning");

                    // For example, if V7MigrateAccountsSeen is "1", V7MigrateAccountsDone is
                    // absent and V7MigrateAccountsWarning is "0", the brief is MessageSeen=true,
                    // MigrationComplete=false and MigrationError=false.
                    result = new AosMigrateBrief()
                    {
                        MessageSeen = accountsSeen != null && accountsSeen.Value == "1",
                        MigrationComplete = accountsDone != null && accountsDone.Value == "1",
                        MigrationError = accountsWarning != null && accountsWarning.Value == "1"
                    };
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Tests connectivity to a host that has not been saved yet. The caller gets both
        /// connection flags, the resolved host name and the failure reason through a serialized
        /// HostConnectionStatus.
        /// </summary>
        public SimpleResponse TestHostConnection(ReplicationHostDei host)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // These initial values are overwritten by the out parameters of
                // TestHostConnection. They exist only to satisfy definite assignment.
                var failedHostConnectionReason = Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason.namenotresolved;
                var hostName = string.Empty;
                var successfulConnectionHypervisor = false;
                var successfulConnectionManagementServer = false;

                // Chooses which endpoint to test. A VMware host that uses a management server
                // connection and has a blank StandaloneHostLabel tests ManagementServer. A VMware
                // host with a label, or any host that does not use the management server, tests
                // Host. The same rule is used by TestReplciationHostConnectionStatus.
                providerFactory.GetVmwareHostEnvironmentProvider(logProvider).TestHostConnection(ReplicationHostMapper.ToHost(host),
                    host.HostType == HostType.VmwareHost && host.UseManagementServerConnection ? string.IsNullOrWhiteSpace(host.StandaloneHostLabel) ? Contracts.Data.Vmware.ConnectionsToTest.ManagementServer : Contracts.Data.Vmware.ConnectionsToTest.Host : Contracts.Data.Vmware.ConnectionsToTest.Host,
                    out successfulConnectionManagementServer, out successfulConnectionHypervisor, out failedHostConnectionReason, out hostName);

                var connectionStatus = new HostConnectionStatus
                {
                    FailedHostConnectionReason = failedHostConnectionReason,
                    HostName = hostName,
                    SuccessfulConnectionHypervisor = successfulConnectionHypervisor,
                    SuccessfulConnectionManagementServer = successfulConnectionManagementServer
                };
                return ResponseMapper.MapSuccess(serializer.Serialize(connectionStatus));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Lists the hosts of the host's cluster as seen in the live environment and marks each one
        /// against the saved configuration, so the UI can show which ones can still be added.
        /// </summary>
        public SimpleResponse GetCluster(ReplicationHostDei host)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var hostCluster = providerFactory.GetVmwareHostEnvironmentProvider(logProvider).GetCluster(ReplicationHostMapper.ToHost(host));
                var hostBriefs = new List<ReplicationHostBaseBrief>();

                foreach (var clusterHost in hostCluster.Hosts)
                {
                    hostBriefs.Add(ReplicationHostMapper.ToReplicationHostBase(clusterHost));
                }

                // A non-empty host.Id means the host is already saved, so the brief list is
                // reconciled against the hosts stored for the same ClusterId. Otherwise each
                // discovered host is checked by name against all saved hosts.
                if (!string.IsNullOrEmpty(host.Id))
                {
                    List<ReplicationHost> configuredHosts;
                    using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                    {
                        configuredHosts = configUow.ReplicationHosts.GetByClusterId(host.Cluster.ClusterId);
                    }

                    foreach (var configuredHost in configuredHosts)
                    {
                        // Matching uses string.Equals on HostName, which is ordinal and
                        // case-sensitive. For example, "esx01" and "ESX01" count as different
                        // hosts.
                        var matchingBrief = hostBriefs.FirstOrDefault(f => f.HostName.Equals(configuredHost.HostName));

                        if (matchingBrief == null)
                        {
                            // A saved host that the environment no longer reports is still listed,
                            // flagged NotFoundInEnvironment, so it remains visible to the user.
                            var notFoundHostBrief = ReplicationHostMapper.ToReplicationHostBaseBrief(configuredHost);
                            notFoundHostBrief.HostEnvironmentStatus = HostEnvironmentStatus.NotFoundInEnvironment;
                            hostBriefs.Add(notFoundHostBrief);
                        }
                        else
                        {
                            // A matched brief takes the saved host's Id and is flagged
                            // AlreadyAdded. Discovered hosts with no saved counterpart keep
                            // whatever status the mapper gave them.
                            matchingBrief.Id = configuredHost.Id;
                            matchingBrief.HostEnvironmentStatus = HostEnvironmentStatus.AlreadyAdded;
                        }
                    }
                }
                else
                {
                    using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                    {
                        foreach (var brief in hostBriefs)
                        {
                            // In this branch, any saved host with the same name anywhere in the
                            // configuration marks the brief AlreadyAdded; every other brief is
                            // Valid.
                            var alreadyAdded = configUow.ReplicationHosts.HostNameExists(brief.HostName);
                            brief.HostEnvironmentStatus = alreadyAdded ? HostEnvironmentStatus.AlreadyAdded : HostEnvironmentStatus.Valid;
                        }
                    }
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(hostBriefs));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the vSphere provider for the hosts reachable through the given vCenter and maps
        /// each one to a ReplicationHostDei for the UI.
        /// </summary>
        public SimpleResponse DiscoverEnvironment(ReplicationHostDei host)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var originHosts = providerFactory.GetVSphereEnvironmentProvider.DiscoverVCenterEnvironment(ReplicationHostMapper.ToHost(host));
                var hostDeis = new List<ReplicationHostDei>();
                foreach (var originHost in originHosts)
                {
                    hostDeis.Add(ReplicationHostMapper.ToReplicationHostDei(originHost));
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(hostDeis));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse GetVCenterAddress(ReplicationHostDei host)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var result = providerFactory.GetVSphereEnvironmentProvider.GetVCenterAddress(ReplicationHostMapper.ToHost(host));

                // A null address is replaced with an empty string, so the payload is always a
                // serialized string.
                return ResponseMapper.MapSuccess(serializer.Serialize(result ?? string.Empty));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Rebuilds the full Host, together with its cluster, from the stored host id, and then
        /// asks the VMware provider for its datastores.
        /// </summary>
        public SimpleResponse GetHostDatastores(string hostId)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                Host host = null;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    var replicationHost = configUow.ReplicationHosts.Get(hostId);
                    // replicationHost is used without a null check. An unknown hostId therefore
                    // fails inside the try, and the call ends in the generic MapFail.
                    var cluster = configUow.Clusters.Get(replicationHost.ClusterFk);
                    host = ReplicationHostMapper.ToHost(replicationHost, cluster);
                }

                var datastores = providerFactory.GetVmwareHostEnvironmentProvider(logProvider).GetHostDatastores(host);

                return ResponseMapper.MapSuccess(serializer.Serialize(datastores));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Passes the caller's host list straight to the VMware provider and returns the datastores
        /// it reports.
        /// </summary>
        public SimpleResponse GetHostsDatastores(List<HostBase> hosts)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var datastores = providerFactory.GetVmwareHostEnvironmentProvider(logProvider).GetHostsDatastores(hosts);

                return ResponseMapper.MapSuccess(serializer.Serialize(datastores));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Reports whether the configuration-backup password field applies, based on the attach
        /// password state and the CMC link.
        /// </summary>
        public SimpleResponse ShouldHideConfigBackupPassword()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var isAttachPasswordSet = providerFactory.AosServiceHelper.IsAttachConfigPasswordSet();
                var linkedToCmc = aosCmcManager.IsLinkedToCmc();
                // The result is true when the server is not linked to CMC, or when an attach
                // password is already set. It is false only when the server is linked to CMC and
                // no attach password exists.
                var show = isAttachPasswordSet || !linkedToCmc;

                return ResponseMapper.MapSuccess(serializer.Serialize(show));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse SetConfigBackupPassword(ConfigBackupPasswordBrief configBackupPasswordBrief)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // The password from the brief goes directly to the service helper. This method
                // does no validation of its own.
                providerFactory.AosServiceHelper.CreateAttachConfigPassword(configBackupPasswordBrief.Password);
                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse GetAccounts()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var brief = providerFactory.AosServiceHelper.GetUserAccountList();
                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse GetAccountById(string id)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var brief = providerFactory.AosServiceHelper.GetAccountById(id);
                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the pair produced by IsUsernameUniqueAndActive, serialized unchanged. This
        /// method does not interpret either boolean.
        /// </summary>
        public SimpleResponse IsUsernameUnique(string username)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                KeyValuePair<bool, bool> result;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    result = configUow.UserAccounts.IsUsernameUniqueAndActive(username);
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Creates a customer account. Validation failures come back as MapFail with a serialized
        /// code string, checked in this order: INVALID_ACCOUNT,
        /// BACKUP_LOCATION_OR_REPLICATION_LINKS_NEEDED, DUPLICATE_BACKUP_LOCATION, USERNAME_IN_USE.
        /// </summary>
        public SimpleResponse CreateAccount(AccountBrief account)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                if (account == null)
                    return ResponseMapper.MapFail(serializer.Serialize("INVALID_ACCOUNT"));
                // An account needs a backup location or at least one replication link. A null
                // BackupLocation passes only when ReplicationLinks is non-null and non-empty.
                if (account.BackupLocation == null)
                {
                    if (account.ReplicationLinks == null || account.ReplicationLinks.Count == 0)
                    {
                        return ResponseMapper.MapFail(serializer.Serialize("BACKUP_LOCATION_OR_REPLICATION_LINKS_NEEDED"));
                    }
                }

                // When the client sets IgnoreDuplicateBackupLocationWarning, the in-use check is
                // skipped entirely. The UI uses this to resubmit after the user accepts the
                // duplicate.
                if (!account.IgnoreDuplicateBackupLocationWarning && providerFactory.AosServiceHelper.BackupLocationInUse(account.BackupLocation))
                    return ResponseMapper.MapFail(serializer.Serialize("DUPLICATE_BACKUP_LOCATION"));

                string data = providerFactory.AosServiceHelper.CreateAccount(account);
                // The helper signals a failed create by returning null or an empty string. This
                // method reports every such case as a username clash.
                if(string.IsNullOrEmpty(data))
                    return ResponseMapper.MapFail(serializer.Serialize("USERNAME_IN_USE"));

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Updates an account after the same duplicate-location check as CreateAccount. A false
        /// result from the helper gives an uncoded MapFail. DeleteInActive is passed through to the
        /// helper.
        /// </summary>
        public SimpleResponse UpdateAccount(AccountBrief account)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                if (!account.IgnoreDuplicateBackupLocationWarning && providerFactory.AosServiceHelper.BackupLocationInUse(account.BackupLocation))
                    return ResponseMapper.MapFail(serializer.Serialize("DUPLICATE_BACKUP_LOCATION"));
                if (!providerFactory.AosServiceHelper.UpdateAccount(account, account.DeleteInActive))
                    return ResponseMapper.MapFail();

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// ChangePassword and DeleteAccountById both map the helper's boolean directly onto success
        /// or plain failure.
        /// </summary>
        public SimpleResponse ChangePassword(AccountBrief account)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                if (!providerFactory.AosServiceHelper.ChangePassword(account))
                    return ResponseMapper.MapFail();

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse DeleteAccountById(string id)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                if (!providerFactory.AosServiceHelper.DeleteAccountById(id))
                    return ResponseMapper.MapFail();

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Reads the caller's token from the message header and looks it up under the session lock.
        /// Any exception raised while reading the header or looking up the token is caught and
        /// turned into false, so a session can only be accepted by a successful lookup.
        /// </summary>
        bool VerifySessionToken()
        {
            try
            {
                string sessionToken = GetSessionToken();
                lock (sessionList)
                {
                    if (sessionList.TryGetValue(sessionToken, out var session))
                    {
                        // For example, with a 60-minute limit and a current time of 10:00, the
                        // cutoff is 09:00. A session registered at 08:59 is rejected. Age is
                        // measured from RegistrationTime, so a later Heartbeat, which only moves
                        // LastContactTime, does not extend the session.
                        var minRegistrationTime = sessionMaximumDurationMinutes == null ? DateTime.MinValue : DateTime.Now - TimeSpan.FromMinutes(Convert.ToDouble(sessionMaximumDurationMinutes));
                        return session.RegistrationTime > minRegistrationTime;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }

        /// <summary>
        /// The token is the string header named "SessionToken" in the "OffsiteServerUiService"
        /// namespace of the current WCF message. This only works while a service operation is
        /// running, because it depends on OperationContext.Current.
        /// </summary>
        string GetSessionToken()
        {
            var headerIndex = OperationContext.Current.IncomingMessageHeaders.FindHeader("SessionToken", "OffsiteServerUiService");
            return OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(headerIndex);
        }

        /// <summary>
        /// Records the time of the caller's latest contact on its session entry. An unknown token
        /// is ignored.
        /// </summary>
        void UpdateSessionLastContactTime(string sessionId)
        {
            lock (sessionList)
            {
                if (sessionList.TryGetValue(sessionId, out _))
                {
                    sessionList[sessionId].LastContactTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Removes the token under the lock. Removing a token that is not present is a no-op for
        /// Dictionary.Remove.
        /// </summary>
        private void RemoveSession(string sessionToken)
        {
            try
            {
                lock (sessionList)
                {
                    sessionList.Remove(sessionToken);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Adds a session entry stamped with the client address and the current time.
        /// Dictionary.Add throws on a duplicate token; that exception is logged here and not
        /// rethrown.
        /// </summary>
        private void RegisterSession(string sessionToken)
        {
            try
            {
                lock (sessionList)
                {
                    sessionList.Add(sessionToken, new Contracts.OffsiteServer.Service.Data.Dto.OffsiteServerServiceSessionData()
                    {
                        SessionToken = sessionToken,
                        IpAddress = GetClientIpAddress(),
                        RegistrationTime = DateTime.Now,
                        LastContactTime = DateTime.Now
                    });
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Lists the local drives from the agent environment and maps each one to a
        /// BackupLocationBrief.
        /// </summary>
        public SimpleResponse GetDriveList()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                List<LocalBackupLocation> drives = providerFactory.AgentEnvironmentProvider.GetLocalLocationList();

                var brief = new List<BackupLocationBrief>();

                foreach (LocalBackupLocation drive in drives)
                {
                    brief.Add(BackupLocationMapper.MapLocation(drive));
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse ListDirectory(DirectoryBrief location)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // The sub-directories of the given path are mapped straight into a node brief for
                // the UI folder browser.
                var brief = BackupLocationMapper.MapDirectoryInfoToNodeBrief(providerFactory.AgentEnvironmentProvider.GetSubDirectories(location.Path, true));
                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Creates a folder, and returns the CreateNewFolderResult as an int in both the success
        /// and the failure payload.
        /// </summary>
        public SimpleResponse AddDirectory(DirectoryBrief location)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult result;
                if (!providerFactory.AgentEnvironmentProvider.CreateNewDirectory(location.Path, location.FolderName, out _, out var exists, out var invalidPath))
                {
                    // When the provider reports several flags, invalidPath wins over exists, and
                    // FolderCreationFailure covers a false return with neither flag set.
                    if (invalidPath)
                        result = Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult.InvalidPath;
                    else if (exists)
                        result = Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult.FolderAlreadyExists;
                    else
                        result = Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult.FolderCreationFailure;
                }
                else
                    result = Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult.OperationSuccessful;

                return result != Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult.OperationSuccessful ? 
                    ResponseMapper.MapFail(serializer.Serialize((int)result)) : ResponseMapper.MapSuccess(serializer.Serialize((int)result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Checks a network backup location and returns whether the UNC path exists and, if it
        /// does, how available it is.
        /// </summary>
        public SimpleResponse VerifyNetworkBackupLocation(BackupLocationBrief backupLocationBrief)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);


                var response = new VerifyBackupLocationResponseBrief();
                // The brief must map to a NetworkBackupLocation. Any other mapped type throws on
                // the cast, and the outer catch turns that into MapFail.
                var backupLocation = (NetworkBackupLocation)BackupLocationMapper.MapLocation(backupLocationBrief);

                // Preparing the location is best effort. A failure is logged and the folder check
                // below still runs.
                try
                {
                    providerFactory.BackupLocationPoolManager.PrepareBackupLocation(backupLocation);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not verify UNC " + backupLocation.UncPath, ex);
                }

                response.LocalOrUncPathExists = providerFactory.AgentEnvironmentProvider.FolderExists(backupLocationBrief.UncPath);

                // The availability status is filled in only when the path exists. Otherwise it
                // keeps the response's default value.
                if (response.LocalOrUncPathExists)
                {
                    var networkLocation = providerFactory.AgentEnvironmentProvider.GetNetworkLocationStatus(backupLocation);
                    response.BackupLocationAvailabilityStatus = (int)networkLocation.BackupLocationAvailablity;
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(response));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Read from the factory on every access, not stored in a field.
        /// </summary>
        Contracts.OffsiteServer.Interfaces.IAosCmcManager aosCmcManager => providerFactory.AosCmcManager;

        /// <summary>
        /// Fetches MSP details with the supplied CMC credentials and combines them with the stored
        /// user accounts into a migration brief.
        /// </summary>
        public SimpleResponse GetMspDetailsAndAccounts(CmcCredentialBrief cmcCredential)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var mspDetails = aosCmcManager.GetMspDetails(cmcCredential.AccessKey, cmcCredential.Email, cmcCredential.Password);

                var mspBrief = AosCmcMapper.ToMspDetailsBrief(mspDetails);
                var cmcAccounts = new List<UserAccount>();
                using (var cfgUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    cmcAccounts = cfgUow.UserAccounts.Get(true, false, true).ToList();
                }

                var result = AosCmcMapper.ToMigrationBrief(mspBrief, cmcAccounts);

                return ResponseMapper.MapSuccess(serializer.Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse RegisterToCmc(CmcRegistrationBrief registrationDetails)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // Missing credentials give a plain failure. Registration always passes an empty
                // account-pair list.
                if (registrationDetails.Credentials == null)
                {
                    return ResponseMapper.MapFail();
                }

                aosCmcManager.Register(registrationDetails.Credentials.AccessKey, registrationDetails.Credentials.Email, registrationDetails.Credentials.Password,
                    registrationDetails.OffsiteServerAddress, new List<CmcAccountManagementPair>());

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// ReconnectToCmc and UnregisterFromCmc pass straight to the CMC manager and report success
        /// if it does not throw.
        /// </summary>
        public SimpleResponse ReconnectToCmc()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                aosCmcManager.Reconnect();

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse UnregisterFromCmc()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                aosCmcManager.UnRegister();

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Requires no session. It returns only the protocol version and the product version, so a
        /// client can check compatibility before calling Connect.
        /// </summary>
        public SimpleResponse TestConnection(ConnectionRequest connection)
        {
            try
            {
                var session = new SessionBrief
                {
                    ProtocolVersion = ConnectionRequest.ProtocolVersion,
                    AppVersion = providerFactory.ProductVersion
                };
                return ResponseMapper.MapSuccess(serializer.Serialize(session));
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the caller's remote address from the WCF message properties, or an empty string
        /// when the property is missing or reading it fails.
        /// </summary>
        private string GetClientIpAddress()
        {
            try
            {
                var remoteEndpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                if (remoteEndpoint != null)
                    return remoteEndpoint.Address;
                else
                    return "";
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Authenticates a Windows user and opens a session. The username is normalized, the user
        /// is logged on, the allowed-users list is checked, a GUID token is registered, and the
        /// token is returned in a SessionBrief. The client must send that token in the SessionToken
        /// header on later calls.
        /// </summary>
        public SimpleResponse Connect(ConnectionRequest connection)
        {
            try
            {
                // UserSupport connections use the username as given. For other types, a non-blank
                // domain is prefixed, as in "CORP" + "\\" + "alice" giving "CORP\\alice".
                string domainUserName = connection.Type == ConnectionType.UserSupport
                    ? connection.Username
                    : string.IsNullOrWhiteSpace(connection.Domain)
                        ? connection.Username
                        : connection.Domain.Trim() + "\\" + connection.Username.Trim();

                connection.Username = Regex.Replace(domainUserName.TrimStart('\\'), @"(.*?)\\(.*)", "$2@$1").Replace("@.", "");
                // For non-UserSupport connections the domain is cleared, because it is now part of
                // the username.
                connection.Domain = connection.Type == ConnectionType.UserSupport
                    ? connection.Domain
                    : null;

                // The logon identity is disposed as soon as the permission check finishes. A null
                // identity, or a user not on the allowed list, raises AuthenticationException.
                using (WindowsIdentity identity = WindowsAuthentication.LogonUser(logProvider, connection.Username, connection.Domain, connection.Password))
                {
                    if (identity == null || !allowedUsersManager.IsUserAllowed(identity, true, true))
                    {
                        throw new AuthenticationException("Authentication Failed");
                    }
                }

                string sessionToken = Guid.NewGuid().ToString();

                RegisterSession(sessionToken);

                var session = new SessionBrief
                {
                    Domain = connection.Domain,
                    ServerAddress = connection.ServerAddress,
                    ServerPort = connection.ServerPort,
                    Type = connection.Type,
                    AgentMachineName = Environment.MachineName,
                    SessionToken = sessionToken,

                    ProtocolVersion = ConnectionRequest.ProtocolVersion,
                    AppVersion = providerFactory.ProductVersion
                };

                return ResponseMapper.MapSuccess(serializer.Serialize(session));
            }
            catch (AuthenticationException ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);

                return ResponseMapper.MapFail(ServiceReturnResult.OperationFailedNonCriticalServiceError);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Ends the caller's session. The token must still pass VerifySessionToken before it is
        /// removed.
        /// </summary>
        public SimpleResponse Disconnect()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var sessionToken = GetSessionToken();
                RemoveSession(sessionToken);

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the profile migration status reported by the profile migration provider.
        /// </summary>
        public SimpleResponse GetOffsiteProductPreReq()
        {
            try
            {
                ProfileMigrationSupport profileMigrationSupport = new ProfileMigrationSupport();
                profileMigrationSupport = profileMigrationProvider.GetOBSV8ProfileMigrationStatus();

                return ResponseMapper.MapSuccess(serializer.Serialize(profileMigrationSupport));

            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }

        }

        public SimpleResponse StartProfileMigrationTool()
        {
            try
            {
                // Launches the profile migrator process with the ObsV9Ui starter and returns the
                // provider's outcome serialized.
                var profileMigrationOutcome = profileMigrationProvider.LaunchProfileMigratorExe(ProfileMigratorStarter.ObsV9Ui, true);

                return ResponseMapper.MapSuccess(serializer.Serialize(profileMigrationOutcome));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An error occurred while launching the profile migration tool", ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Loads the stored data verification setting and maps it to a brief.
        /// </summary>
        public SimpleResponse GetDataVerificationSetting()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                DataVerificationSettingBrief brief;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    brief = DataVerificationMapper.ToDataVerificationSettingBrief(configUow.DataVerificationSettings.Get());
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Persists the setting in its own unit of work and then notifies the job manager.
        /// </summary>
        public SimpleResponse SaveDataVerificationSetting(DataVerificationSettingBrief setting)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    configUow.DataVerificationSettings.Set(DataVerificationMapper.ToDataVerificationSetting(setting));
                    configUow.SaveChanges();
                }

                // Update worker details for setting change
                providerFactory.JobManager.UpdateWorkerDetails();

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Builds one report entry per account returned by UserAccounts.Get. Each entry combines
        /// the account's backup location with the verification statuses, which are queried once
        /// before the loop.
        /// </summary>
        public SimpleResponse GetDataVerificationReport()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var backupLocationsStatuses = providerFactory.DataVerificationDatabaseProvider.QueryBackupLocationsVerificationStatuses();
                var result = new List<DataVerificationReportBrief>();
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    foreach (var account in configUow.UserAccounts.Get(true, false, true).ToList())
                    {
                        var backupLocation = configUow.UserAccountLocations.GetBackupLocation(account.ID);
                        result.Add(DataVerificationMapper.ToDataVerificationReportBrief(UserAccountMapper.MapAccount(account, backupLocation), backupLocationsStatuses, providerFactory));
                    }
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse DismissAffectedVirtualMachine(AffectedVirtualMachineBrief affectedVirtualMachineBrief)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // Dismissal is keyed by VM system id, cluster id and the latest corrupted version
                // from the brief.
                providerFactory.DataVerificationDatabaseProvider.DismissAffectedVirtualMachine(affectedVirtualMachineBrief.VirtualMachineSystemId, affectedVirtualMachineBrief.ClusterId, affectedVirtualMachineBrief.LatestCorruptedVersion);

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Reports whether corruption was detected and whether any backup location's last
        /// verification job ended with an error.
        /// </summary>
        public SimpleResponse GetDataVerificationStatus()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var results = providerFactory.DataVerificationDatabaseProvider.QueryBackupLocationsVerificationStatuses();
                var lastScanFailed = false;
                foreach (var result in results)
                {
                    // The previous job is checked when there is one; otherwise the current job is.
                    // For example, location A with PreviousJobId "j1" (Error) and location B with
                    // no previous job and CurrentJobId "j2" (Success) give LastScanFailed=true,
                    // because of A.
                    if (providerFactory.ArchivedJobProvider.GetJobResult(string.IsNullOrEmpty(result.PreviousJobId) ? result.CurrentJobId : result.PreviousJobId).OperationResult.JobResult == BaseResult.Error)
                    {
                        lastScanFailed = true;
                    }
                }
                var dataVerificationStatusBrief = new DataVerificationStatusBrief
                {
                    CorruptionDetected = providerFactory.DataVerificationDatabaseProvider.CorruptionDetected(),
                    LastScanFailed = lastScanFailed
                };
                return ResponseMapper.MapSuccess(serializer.Serialize(dataVerificationStatusBrief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// A new lookup through ReplicationTargetManager.GetInstance happens on each access.
        /// </summary>
        private Lannoto.Providers.Replication.Contracts.IReplicationTarget replicationTarget => ReplicationTargetManager.GetInstance(providerFactory);

        /// <summary>
        /// Polled by the UI. It refreshes the session's contact time and returns one
        /// HeartbeatResult with current progress, CMC status and the callback arguments, sorted by
        /// type.
        /// </summary>
        public SimpleResponse Heartbeat()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                string sessionToken = GetSessionToken();

                UpdateSessionLastContactTime(sessionToken);

                // Job manager progress and replication target progress are combined into one
                // activity list. Replication errors reduce only their own part to an empty list.
                var serviceProgress = ProgressMapper.MapProgress(providerFactory.JobManager.GetProgress().ToList());
                serviceProgress.AddRange(GetReplicationProgress());

                // GetCmcStatus never throws, so a CMC fault still leaves the heartbeat successful.
                var cmcStatus = GetCmcStatus();

                var callbacks = providerFactory.CallbackProvider.GetCallbackArguments();

                var replicationCallbacks = new List<ReplicationCompleteCallback>();
                var replicationBootCallbacks = new List<ReplicationBootStatusCallback>();
                var replicationTargetHostHandshakeCallbacks = new List<ReplicationTargetHostConnectionStatusCallback>();

                // Each callback is cast to the concrete type that matches its CallbackType. A
                // mismatched argument type would throw InvalidCastException and fail the whole
                // heartbeat.
                foreach (var callback in callbacks)
                {
                    switch (callback.CallbackType)
                    {
                        case CallbackArgumentType.ReplicationComplete:
                            replicationCallbacks.Add((ReplicationCompleteCallback)callback.Argument);
                            break;
                        case CallbackArgumentType.ReplicationBootStatus:
                            // Boot status is copied into the UI callback type. The status enum
                            // becomes an int, and a non-null LastOperationError becomes an error
                            // notification list built from that single message.
                            var replicationBootStatus = (Contracts.Data.ReplicationSummary.ReplicationBootStatus)callback.Argument;
                            replicationBootCallbacks.Add(new ReplicationBootStatusCallback()
                            {
                                AttachVmName = replicationBootStatus.AttachVmName,
                                BootedVmId = replicationBootStatus.BootedVmId,
                                BootStatus = (int)replicationBootStatus.BootStatus,
                                LastOperationError = replicationBootStatus.LastOperationError == null ? null :
                                Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper.Map(new List<Contracts.Data.Messages.ErrorMessage>() { replicationBootStatus.LastOperationError }, Helpers.Utilities.ProductName),
                                ReplicationSummaryStatus = replicationBootStatus.ReplicationSummaryStatus,
                                SourceVmName = replicationBootStatus.SourceVmName,
                                VirtualMachineClusterId = replicationBootStatus.VirtualMachineClusterId,
                                VirtualMachineId = replicationBootStatus.VirtualMachineId,
                                VirtualMachineSystemId = replicationBootStatus.VirtualMachineSystemId
                            });
                            break;
                        case CallbackArgumentType.ReplicationTargetHostHandshakeFailed:
                            replicationTargetHostHandshakeCallbacks.Add((ReplicationTargetHostConnectionStatusCallback)callback.Argument);
                            break;
                        // Callback types this method does not handle are traced and left out of
                        // the result.
                        default:
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Discarding callback: " + callback.CallbackType.ToString());
                            break;
                    }
                }

                var callbackResults = new HeartbeatResult
                {
                    Activity = serviceProgress,
                    CmcStatus = cmcStatus,
                    ReplicationBootStatus = replicationBootCallbacks,
                    CompleteReplicationJobs = replicationCallbacks,
                    ReplicationTargetHostConnectionStatus = replicationTargetHostHandshakeCallbacks,
                };

                return ResponseMapper.MapSuccess(serializer.Serialize(callbackResults));
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Fetches replication progress from the replication target. ThrowIfError turns an error
        /// response into an exception, and the catch returns an empty list with a warning trace.
        /// </summary>
        private List<ProgressContainerBrief> GetReplicationProgress()
        {
            try
            {
                var result = replicationTarget.GetProgress();
                result.ThrowIfError();
                return ProgressMapper.MapProgress(result.Progress.ToList());
            }
            catch (Exception ex)
            {
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to get replication progress", ex);
                return new List<ProgressContainerBrief>(0);
            }
        }

        /// <summary>
        /// On any exception, it returns a status built as DISABLED with the
        /// APPLICATION_LEVEL_PROBMEM reason, so callers always get a CMC status.
        /// </summary>
        private CmcStatusBrief GetCmcStatus()
        {
            try
            {
                return CmcMapper.ToCmcStatus(providerFactory.AosCmcManager.GetCmcStatus());
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return CmcMapper.ToCmcStatus(new Contracts.Data.MspClient.MspStatus
                {
                    DisconnectedReason = Contracts.Data.MspClient.MspDisconnectedReason.APPLICATION_LEVEL_PROBMEM,
                    ConnectionStatus = Contracts.Data.MspClient.MspConnectionStatus.DISABLED
                });
            }
        }

        /// <summary>
        /// Adds a batch of hosts to one cluster in a single unit of work. The cluster comes from
        /// the first host that carries one, or is a new standalone cluster. Changes are saved only
        /// when every host in the batch was created.
        /// </summary>
        public SimpleResponse CreateReplicationHost(List<ReplicationHostDei> hosts)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                if (hosts == null || !hosts.Any())
                    return ResponseMapper.MapFail(serializer.Serialize("BAD_Request"));

                int hostAdded = 0;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    // Only the first host with a non-null Cluster decides the cluster. A missing
                    // cluster, or one with a blank address, gives a new Standalone cluster.
                    var firstHostWithCluster = hosts.FirstOrDefault(f => f.Cluster != null);
                    bool clusterAdded = false;
                    ClusterDei cluster;

                    if (firstHostWithCluster == null || string.IsNullOrWhiteSpace(firstHostWithCluster.Cluster.ClusterAddress))
                    {
                        cluster = new ClusterDei { ClusterType = Vmb.SharedContracts.Data.HostManagement.ClusterType.Standalone };
                    }
                    else
                    {
                        var existingCluster = configUow.Clusters.GetByClusterAddress(firstHostWithCluster.Cluster.ClusterAddress);
                        cluster = firstHostWithCluster.Cluster;
                        // A cluster already stored under the same address is reused. Its ClusterId
                        // and credential id are copied onto the incoming cluster, and Create is
                        // skipped.
                        if (existingCluster != null)
                        {
                            cluster.ClusterId = existingCluster.ClusterId;
                            cluster.CredentialId = existingCluster.Credential.ID;
                            clusterAdded = true;
                        }
                    }

                    if (!clusterAdded)
                    {
                        // When creating the cluster fails, no hosts are attempted. hostAdded stays
                        // 0 and the call returns Add_Host_Failed.
                        clusterAdded = configUow.Clusters.Create(cluster);
                    }

                    if (clusterAdded)
                    {
                        foreach (var host in hosts)
                        {
                            // Every host in the batch is assigned the chosen cluster, including
                            // hosts that arrived with a different Cluster or none.
                            host.Cluster = cluster;

                            // A host name that already exists returns at once, before SaveChanges
                            // is reached, so nothing from this batch is saved.
                            if (configUow.ReplicationHosts.HostNameExists(host.HostName))
                                return ResponseMapper.MapFail(serializer.Serialize("Duplicate_Host_Detected"));

                            // The host's operating system is probed before it is stored. If
                            // probing fails, GetHostOsVersion returns the value already on the
                            // host.
                            host.HostOperatingSystemType = GetHostOsVersion(ReplicationHostMapper.ToHost(host));

                            if (configUow.ReplicationHosts.Create(host))
                                hostAdded++;
                        }
                    }

                    // For example, with three hosts of which only two are created, hostAdded is 2,
                    // SaveChanges is not called for the hosts or the cluster, and the caller gets
                    // Add_Host_Failed.
                    if (hostAdded == hosts.Count)
                        configUow.SaveChanges();
                }

                return hostAdded == hosts.Count ? ResponseMapper.MapSuccess() : ResponseMapper.MapFail(serializer.Serialize("Add_Host_Failed"));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Deletes every host in the cluster, unlinking each one from its accounts first, then
        /// deletes the cluster. All of it is saved together.
        /// </summary>
        public SimpleResponse RemoveCluster(string clusterId)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    foreach (var replicationHost in configUow.ReplicationHosts.GetByClusterId(clusterId))
                    {
                        configUow.AccountHostLinks.UnLinkByReplicationHostId(replicationHost.Id);
                        configUow.ReplicationHosts.Delete(replicationHost);
                    }
                    configUow.Clusters.Delete(clusterId);

                    configUow.SaveChanges();
                }

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Combines stored hosts and clusters with the per-host replicated counts from the
        /// replication summary store into one brief list.
        /// </summary>
        public SimpleResponse GetReplicationHosts()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                List<Cluster> clusters = null;
                List<ReplicationHost> hosts;
                Dictionary<string, int> replicatedCounts;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    hosts = configUow.ReplicationHosts.Get();
                    clusters = configUow.Clusters.Get();
                }

                using (var replicationUow = providerFactory.ReplicationSummaryProvider.GetReplicationUow(true))
                {
                    replicatedCounts = replicationUow.Replication.GetReplicatedCounts();
                }

                var hostBriefs = ReplicationHostMapper.ToReplicationHostBriefs(hosts, clusters, replicatedCounts);
                return ResponseMapper.MapSuccess(serializer.Serialize(hostBriefs));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Deletes a replication host and, where applicable, its cluster, and saves once at the
        /// end.
        /// </summary>
        public SimpleResponse DeleteReplicationHost(string hostId)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    // Account links are removed even when the host itself is not found, and those
                    // removals are still saved.
                    configUow.AccountHostLinks.UnLinkByReplicationHostId(hostId);

                    var host = configUow.ReplicationHosts.Get(hostId);
                    if (host != null)
                    {
                        configUow.ReplicationHosts.Delete(host);

                        var cluster = configUow.Clusters.Get(host.ClusterFk);
                        // A standalone cluster, or a cluster that cannot be found, is deleted
                        // together with its host. Any other cluster is deleted only when
                        // GetByClusterId returns no hosts.
                        bool emptyCluster = true;
                        if (cluster != null && cluster.ClusterType != Vmb.SharedContracts.Data.HostManagement.ClusterType.Standalone)
                            emptyCluster = configUow.ReplicationHosts.GetByClusterId(host.ClusterFk).Count == 0;

                        if (emptyCluster)
                            configUow.Clusters.Delete(host.ClusterFk);
                    }

                    configUow.SaveChanges();
                }

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Starts the connectivity test on a background task and returns success immediately.
        /// Changed results reach the UI later through Heartbeat callbacks.
        /// </summary>
        public SimpleResponse TestReplicationHostConnection()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                new System.Threading.Tasks.TaskFactory().StartNew(() => 
                {
                    TestReplciationHostConnectionStatus();
                });

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Re-tests every stored non-Hyper-V host. Only hosts whose reachability differs from the
        /// stored HostAccessibiltyStatus get a callback queued and the new status saved. Exceptions
        /// are logged, because nothing waits on the background task.
        /// </summary>
        private void TestReplciationHostConnectionStatus()
        {
            try
            {
                var hosts = new List<Host>();
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    foreach (var repHost in configUow.ReplicationHosts.Get())
                    {
                        // Each host is rebuilt together with its cluster before the unit of work
                        // is disposed, so the connection tests below run without an open unit of
                        // work.
                        hosts.Add(ReplicationHostMapper.ToHost(repHost, configUow.Clusters.Get(repHost.ClusterFk)));
                    }
                }

                var hostEnvironmentProvider = providerFactory.GetVmwareHostEnvironmentProvider(logProvider);

                foreach (var host in hosts)
                {
                    // Hyper-V hosts are skipped and keep their stored status.
                    if (host.HostType != HostType.Hyperv)
                    {
                        var failedHostConnectionReason = Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason.namenotresolved;
                        var hostName = string.Empty;
                        var successfulConnectionHypervisor = false;
                        var successfulConnectionManagementServer = false;

                        hostEnvironmentProvider.TestHostConnection(host,
                            host.HostType == HostType.VmwareHost && host.UseManagementServerConnection ? string.IsNullOrWhiteSpace(host.StandaloneHostLabel) ? Contracts.Data.Vmware.ConnectionsToTest.ManagementServer : Contracts.Data.Vmware.ConnectionsToTest.Host : Contracts.Data.Vmware.ConnectionsToTest.Host,
                            out successfulConnectionManagementServer, out successfulConnectionHypervisor, out failedHostConnectionReason, out hostName);

                        // A host counts as reachable when either connection succeeded. For
                        // example, a host stored as AccessibleHost whose tests both fail gets a
                        // NotAccessibleHost callback and is saved as NotAccessibleHost. An
                        // unchanged host produces no callback and no write.
                        if ((successfulConnectionManagementServer || successfulConnectionHypervisor) != (host.HostAccessibiltyStatus == HostAccessibilityStatus.AccessibleHost))
                        {
                            providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationTargetHostHandshakeFailed, new Contracts.Data.Callbacks.ReplicationTargetHostConnectionStatusCallback()
                            {
                                HostId = host.ID,
                                HostAccessibleStatus = (int)(successfulConnectionManagementServer || successfulConnectionHypervisor ? HostAccessibilityStatus.AccessibleHost : HostAccessibilityStatus.NotAccessibleHost)
                            }), true);

                            using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                            {
                                configUow.ReplicationHosts.SetHostAccessibiltyStatus(host.ID, successfulConnectionManagementServer || successfulConnectionHypervisor ? HostAccessibilityStatus.AccessibleHost : HostAccessibilityStatus.NotAccessibleHost);

                                configUow.SaveChanges();
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Detects a host's operating system. Hyper-V uses the local or the remote provider,
        /// depending on IsLocalHost. VMware uses the VMware provider. Any other host type gives
        /// Unknown.
        /// </summary>
        private Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetHostOsVersion(Vmb.SharedContracts.Data.Config.Host host)
        {
            try
            {
                if (host.HostType == HostType.Hyperv)
                    return host.IsLocalHost() ? 
                        providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOperatingSystem(host) : providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetOperatingSystem(host);

                if (host.HostType == HostType.VmwareHost)
                    return providerFactory.GetVmwareHostEnvironmentProvider(logProvider).GetOperatingSystem(host);

                return Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Unknown;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name), ex);

                // On failure, the value already on the host is kept, so a failed probe does not
                // overwrite a known operating system.
                return host.HostOperatingSystemType;
            }
        }

        /// <summary>
        /// Updates existing hosts and creates new ones in one unit of work. Hosts without a cluster
        /// inherit the cluster of the first host that carries one.
        /// </summary>
        public SimpleResponse UpdateReplicationHost(List<ReplicationHostDei> hosts)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                if (hosts == null || !hosts.Any())
                    return ResponseMapper.MapFail(serializer.Serialize("BAD_Request"));

                // First throws when no host carries a cluster. That exception is caught below and
                // reported as the generic MapFail.
                var updatingCluster = hosts.First(f => f.Cluster != null).Cluster;

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    foreach (var host in hosts)
                    {

                        if (host.Cluster != null)
                        {
                            // Every host that carries a cluster writes it through Clusters.Update.
                            // When several hosts carry one, each of them is updated in list order.
                            configUow.Clusters.Update(host.Cluster);
                        }
                        else
                        {
                            host.Cluster = updatingCluster;
                        }

                        // A blank Id means the host is new and is created; otherwise the stored
                        // host is updated.
                        if (string.IsNullOrWhiteSpace(host.Id))
                        {
                            configUow.ReplicationHosts.Create(host);
                        }
                        else
                        {
                            configUow.ReplicationHosts.Update(host);
                        }
                    }

                    configUow.SaveChanges();
                }

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Reads the virtual machines stored on a seed device, using the seed restore locator with
        /// no entity filter and no cancellation.
        /// </summary>
        public SimpleResponse GetSeededVms(BackupLocationBrief seedLocationBrief)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var vmsOnTemporaryDevice = providerFactory.CreateSeedRestoreLocator().GetRestoreDetails(BackupLocationMapper.MapLocation(seedLocationBrief), Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);

                var seeds = SeedMapper.ToVirtualMachineSeedImportDetailsBrief(vmsOnTemporaryDevice.Cast<VirtualMachineRestoreDetails>().ToList());

                return ResponseMapper.MapSuccess(serializer.Serialize(seeds));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                // Every failure, whatever its cause, is reported with ErrorCode "invalid.path".
                var response = ResponseMapper.MapFail();
                response.ErrorCode = "invalid.path";
                return response;
            }
        }



        /// <summary>
        /// Lists the VMs held in a customer's backup location for reverse seeding. The mapper is
        /// also given the location, and failures use the same "invalid.path" code as GetSeededVms.
        /// </summary>
        public SimpleResponse GetAccountVms(string customerId)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                BackupLocation backupLocation;

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    backupLocation = configUow.UserAccountLocations.GetBackupLocation(customerId);
                }

                var vms = providerFactory.CreateRestoreLocator(customerId, true).GetRestoreDetails(backupLocation, Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
                var vmsBrief = SeedMapper.ToVirtualMachineReverseSeedDetailsBrief(vms.Cast<VirtualMachineRestoreDetails>().ToList(), backupLocation);

                return ResponseMapper.MapSuccess(serializer.Serialize(vmsBrief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                var response = ResponseMapper.MapFail();
                response.ErrorCode = "invalid.path";
                return response;
            }
        }

        /// <summary>
        /// Queues one SeededImport job per selected VM. Each job copies from the seed location into
        /// the customer's backup location.
        /// </summary>
        public SimpleResponse SeedImport(SeedImportBrief seedImportBrief)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                BackupLocation backupLocation;
                string customerName;
                string customerUserName;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    backupLocation = configUow.UserAccountLocations.GetBackupLocation(seedImportBrief.CustomerId);
                    // The account is read with Get(id, true), and its credential is cast to
                    // UserAccountCredential to get the username stored on each job.
                    var customerDetails = configUow.UserAccounts.Get(seedImportBrief.CustomerId, true);
                    customerName = customerDetails.DisplayName;
                    customerUserName = ((UserAccountCredential)customerDetails.Credentials).Username;
                }

                foreach (var v in seedImportBrief.VirtualMachines)
                {
                    // Each job gets a new ID and StoreAuthToken. RealmId is parsed from the VM's
                    // SourcePath, so a SourcePath that is not a GUID throws FormatException, ends
                    // the loop, and returns failure with any earlier jobs already queued.
                    var job = new Job()
                    {
                        ID = Guid.NewGuid().ToString(),
                        VmName = v.VirtualMachineName,
                        VirtualMachineSystemId = v.VirtualMachineSystemId,
                        HostId = v.HostId,
                        HostLabel = v.HostLabel,
                        ClusterId = v.ClusterId,
                        HostType = v.HostType,
                        HostName = v.HostName,
                        JobType = new JobType() { OperationType = JobOperationType.SeededImport },
                        StoreAuthToken = Guid.NewGuid().ToString(),
                        CustomerId = seedImportBrief.CustomerId,
                        CustomerDisplayName = customerName,
                        CustomerUsername = customerUserName,
                        OperationParameters = new OffsiteCopyParameters()
                        {
                            TargetBackupLocation = backupLocation,
                            SeedBackupLocation = BackupLocationMapper.MapLocationForSeedImport(seedImportBrief.SeedBackupLocation),
                            RealmId = new Guid(v.SourcePath)
                        }
                    };

                    // The queue key is a separate new GUID, not the job ID.
                    providerFactory.JobManager.EnqueueJob(Guid.NewGuid().ToString(), job);
                }

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Creates a timestamped export folder on the chosen device or share and queues one reverse
        /// OffsiteCopy job per selected version, each writing into that folder.
        /// </summary>
        public SimpleResponse ReverseSeedExport(ReseedExportBrief reseedExportBrief)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // The start time is read once, so the folder name and every log message share the
                // same "yyyy-MM-dd HH-mm-ss" suffix.
                var timeStarted = DateTime.Now;

                BackupLocation targetBackupLocation;
                string customerName;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    targetBackupLocation = configUow.UserAccountLocations.GetBackupLocation(reseedExportBrief.CustomerId);
                    var account = configUow.UserAccounts.Get(reseedExportBrief.CustomerId, true);
                    customerName = account.DisplayName;
                }

                var reverseSeedPath = string.Empty;
                // reverseSeedPath is the parent in which the folder is created. Local uses
                // DeviceId with a trailing slash, combined with Directory. Network uses UncPath.
                // The brief is then rewritten to point inside the new folder. Any other location
                // type leaves reverseSeedPath empty.
                switch (reseedExportBrief.TargetBackupLocation.LocationType)
                {
                    case Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Local:
                        reverseSeedPath = Base.IO.Paths.Combine(Base.IO.Paths.BasicPathOps.AddSlash(reseedExportBrief.TargetBackupLocation.DeviceId), reseedExportBrief.TargetBackupLocation.Directory);
                        reseedExportBrief.TargetBackupLocation.Directory =
                            Base.IO.Paths.BasicPathOps.AddSlash(Base.IO.Paths.Combine(reseedExportBrief.TargetBackupLocation.Directory, Resources.Strings.FileAndFolderNames.SeedToDiskExportFolder + "-" + timeStarted.ToString("yyyy-MM-dd HH-mm-ss")));
                        break;

                    case Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Network:
                        reverseSeedPath = reseedExportBrief.TargetBackupLocation.UncPath;
                        reseedExportBrief.TargetBackupLocation.UncPath =
                            Base.IO.Paths.BasicPathOps.AddSlash(Base.IO.Paths.Combine(reseedExportBrief.TargetBackupLocation.UncPath, Resources.Strings.FileAndFolderNames.SeedToDiskExportFolder + "-" + timeStarted.ToString("yyyy-MM-dd HH-mm-ss")));
                        break;
                }

                // create seed folder
                if (!providerFactory.AgentEnvironmentProvider.CreateNewDirectory(reverseSeedPath, Resources.Strings.FileAndFolderNames.SeedToDiskExportFolder + "-" + timeStarted.ToString("yyyy-MM-dd HH-mm-ss"), out var directory, out var exists, out var invalidPath))
                {
                    // The failure reasons are checked in the same priority as AddDirectory,
                    // invalid path before existing folder. Each reason is logged separately, but
                    // all of them return the same generic failure.
                    if (invalidPath)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Seed folder " + Resources.Strings.FileAndFolderNames.SeedToDiskExportFolder + "-" + timeStarted.ToString("yyyy-MM-dd HH-mm-ss") +  " is invalid in " + reverseSeedPath);
                        return ResponseMapper.MapFail();
                    }

                    if (exists)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Seed folder " + Resources.Strings.FileAndFolderNames.SeedToDiskExportFolder + "-" + timeStarted.ToString("yyyy-MM-dd HH-mm-ss") + " already exists in " + reverseSeedPath);
                        return ResponseMapper.MapFail();
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Seed folder " + Resources.Strings.FileAndFolderNames.SeedToDiskExportFolder + "-" + timeStarted.ToString("yyyy-MM-dd HH-mm-ss") + " in " + reverseSeedPath + " could not be created");
                    return ResponseMapper.MapFail();
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Seed folder " + directory + " created");

                // Each job's target is the rewritten export folder, and its seed location is the
                // customer's stored backup location, which is the reverse of the roles in
                // SeedImport.
                foreach (var version in reseedExportBrief.RestoreableDetails)
                {
                    var job = new Job()
                    {
                        ID = Guid.NewGuid().ToString(),
                        VmName = version.VirtualMachine.VirtualMachineName,
                        VirtualMachineSystemId = version.VirtualMachine.VirtualMachineSystemId,
                        HostId = version.VirtualMachine.HostId,
                        HostLabel = version.VirtualMachine.HostLabel,
                        ClusterId = version.VirtualMachine.ClusterId,
                        HostType = version.VirtualMachine.HostType,
                        HostName = version.VirtualMachine.HostName,
                        JobType = new JobType() { OperationType = JobOperationType.OffsiteCopy, SubOperationType = JobSubOperationType.Reverse },
                        CustomerId = reseedExportBrief.CustomerId,
                        CustomerDisplayName = customerName,
                        OperationParameters = new OffsiteCopyParameters()
                        {
                            TargetBackupLocation = BackupLocationMapper.MapLocation(reseedExportBrief.TargetBackupLocation),
                            SeedBackupLocation = targetBackupLocation,
                            ReverseSeedVersionTimestamp = version.VersionTimestamp,
                            RealmId = version.RealmId
                        }
                    };

                    providerFactory.JobManager.EnqueueJob(Guid.NewGuid().ToString(), job);
                }

                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse AbortJob(string id)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // Only the ID is filled in; the job manager locates the job from it.
                var job = new Job() { ID = id };
                providerFactory.JobManager.Abort(job);
                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the versions that can be attached for one replicated VM. Errors are traced with
        /// the account, VM and cluster ids.
        /// </summary>
        public SimpleResponse GetReplicationVersions(ReplicationVmDetailsTargetOperationBrief versionDetails)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var versions = providerFactory.ReplicationTargetAttachOperationsManager.GetReplicationAvailableVersions(versionDetails.AccountId, versionDetails.VmName, versionDetails.ClusterId, versionDetails.VirtualMachineSystemId, versionDetails.HostType, versionDetails.ReplicationHostId);
                var versionBrief = ReplicationMapper.MapToBrief(versions);
                return ResponseMapper.MapSuccess(serializer.Serialize(versionBrief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not get replication versions session for Customer: " + versionDetails.AccountId + ", VmName: " + versionDetails.VmName + ", ClusterId: " + versionDetails.ClusterId + " VmId: " + versionDetails.VirtualMachineSystemId, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse AttachAndPowerOnVm(ReplicationVmDetailsAttachBrief versionDetails)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // The attach runs asynchronously, so success here only means it was started.
                // Progress and boot status arrive later through Heartbeat callbacks.
                providerFactory.ReplicationTargetAttachOperationsManager.AttachAndPowerOnVmAsync(versionDetails.AccountId, versionDetails.SourceVmName, versionDetails.VmName, versionDetails.ClusterId, versionDetails.VirtualMachineSystemId, versionDetails.AttachVersion, versionDetails.HostType, versionDetails.ReplicationHostId);
                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not get intiate attach VM for Customer: " + versionDetails.AccountId + ", VmName: " + versionDetails.VmName + ", ClusterId: " + versionDetails.ClusterId + " VmId: " + versionDetails.VirtualMachineSystemId, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse TurnOffAndDiscardVm(ReplicationVmDetailsTargetOperationBrief versionDetails)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // As with attach, success only means the discard operation was started.
                providerFactory.ReplicationTargetAttachOperationsManager.TurnOffAndDiscardVmAsync(versionDetails.AccountId, versionDetails.VmName, versionDetails.ClusterId, versionDetails.VirtualMachineSystemId, versionDetails.HostType, versionDetails.ReplicationHostId);
                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not get intiate discard VM for Customer: " + versionDetails.AccountId + ", VmName: " + versionDetails.VmName + ", ClusterId: " + versionDetails.ClusterId + " VmId: " + versionDetails.VirtualMachineSystemId, ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse ShutdownAndMakeVmLive(ReplicationVmDetailsTargetOperationBrief versionDetails)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // As with attach, success only means the make-live operation was started.
                providerFactory.ReplicationTargetAttachOperationsManager.ShutdownAndMakeVmLiveAsync(versionDetails.AccountId, versionDetails.VmName, versionDetails.ClusterId, versionDetails.VirtualMachineSystemId, versionDetails.HostType, versionDetails.ReplicationHostId);
                return ResponseMapper.MapSuccess();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not get intiate make VM live for Customer: " + versionDetails.AccountId + ", VmName: " + versionDetails.VmName + ", ClusterId: " + versionDetails.ClusterId + " VmId: " + versionDetails.VirtualMachineSystemId, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Builds a flat list of tree nodes linked by Parent ids: root, then accounts, then
        /// hypervisors. Alongside it builds the list of VM summary briefs.
        /// </summary>
        private ReplicationSummaryBrief BuildInfrastrucreNodeTree(List<VirtualMachineReplicationSummary> infrastructure, Dictionary<string, ReplicationHost> replicationHosts)
        {
            // The root node has the fixed id "summaryInf" and Parent "#". Account nodes point back
            // to it by that id.
            var infrastructureNode = new TreeNodeBrief()
            {
                Id = "summaryInf",
                Icon = "fa fa-2x fa-sitemap",
                Text = "Infrastructure",
                OriginalText = "Infrastructure",
                NodeType = 8,
                Parent = "#",
                State = new StructureNodeStateBrief()
                {
                    Disabled = false,
                    Opened = true,
                    Selected = false
                }
            };

            var treeNodes = new List<TreeNodeBrief>();

            treeNodes.Add(infrastructureNode);

            List<UserAccount> accounts = null;

            using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
            {
                // Account nodes come from the account list in configuration, not from the
                // infrastructure rows.
                accounts = configUow.UserAccounts.Get(true, false, true).ToList();
            }

            foreach (var account in accounts)
            {
                treeNodes.Add(new TreeNodeBrief()
                {
                    Id = account.ID,
                    Icon = "fa fa-lg fa-user",
                    Text = account.DisplayName,
                    OriginalText = account.DisplayName,
                    Parent = "summaryInf",
                    State = new StructureNodeStateBrief()
                    {
                        Disabled = false,
                        Opened = false,
                        Selected = false
                    },
                });
            }

            var addedHosts = new HashSet<string>();
            var virtualMachines = new List<VirtualMachineReplicationSummaryBrief>();

            foreach (var vm in infrastructure)
            {
                // A hypervisor node is unique per account and host. For example, two VMs of
                // account "a1" on host "h1" produce one node "a1:h1" under parent "a1". The same
                // host under account "a2" gets a separate node "a2:h1".
                var uniqueHypervisorId = vm.ReplicationAosAccountId + ":" + vm.HostId;

                if (!addedHosts.Contains(uniqueHypervisorId))
                {
                    addedHosts.Add(uniqueHypervisorId);
                    treeNodes.Add(new TreeNodeBrief()
                    {
                        Id = uniqueHypervisorId,
                        Icon = "fa-lg fa fa-th-list",
                        Parent = vm.ReplicationAosAccountId,
                        OriginalText = vm.HostName,
                        Text = vm.HostLabel,
                    });
                }

                // The target host is attached only when the VM has a non-blank target host id that
                // was found in the dictionary; otherwise null is passed to the mapper.
                var host = !string.IsNullOrWhiteSpace(vm.ReplicationTargetHostId) && replicationHosts.ContainsKey(vm.ReplicationTargetHostId) ? replicationHosts[vm.ReplicationTargetHostId] : null;

                virtualMachines.Add(ReplicationMapper.ToVirtualMachineReplicationSummaryBrief(vm, logProvider, host));
            }

            return new ReplicationSummaryBrief()
            {
                InfrastructureTree = treeNodes,
                VirtualMachines = virtualMachines
            };
        }

        /// <summary>
        /// Returns the full replication summary, with both the infrastructure tree and the VM list.
        /// </summary>
        public SimpleResponse ReplicationSummary()
        {
            try
            {
                // Unlike the other checks, a failed session check here returns MapFail with no
                // PrivilegeEscalationError code.
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail();

                List<VirtualMachineReplicationSummary> infrastructure = null;
                using (var uow = providerFactory.ReplicationSummaryProvider.GetReplicationUow(true))
                {
                    infrastructure = uow.Replication.GetVirtualMachineReplicationSummary();
                }

                // Only distinct, non-blank target host ids are looked up, so each stored host is
                // loaded once.
                var hostIds = infrastructure.Where(w => !string.IsNullOrWhiteSpace(w.ReplicationTargetHostId)).Select(s => s.ReplicationTargetHostId).Distinct().ToList();
                var hosts = new Dictionary<string, ReplicationHost>();

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    hosts = configUow.ReplicationHosts.Get(hostIds);
                }

                var infTree = this.BuildInfrastrucreNodeTree(infrastructure, hosts);

                return ResponseMapper.MapSuccess(serializer.Serialize(infTree));
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }
        /// <summary>
        /// Same data source and host lookup as ReplicationSummary, but it returns only the VM
        /// briefs, without rebuilding the tree.
        /// </summary>
        public SimpleResponse RefreshReplicationSummary()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                List<VirtualMachineReplicationSummary> infrastructure = null;
                using (var uow = providerFactory.ReplicationSummaryProvider.GetReplicationUow(true))
                {
                    infrastructure = uow.Replication.GetVirtualMachineReplicationSummary();
                }

                var hostIds = infrastructure.Where(w => !string.IsNullOrWhiteSpace(w.ReplicationTargetHostId)).Select(s => s.ReplicationTargetHostId).Distinct().ToList();
                var hosts = new Dictionary<string, ReplicationHost>();

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    hosts = configUow.ReplicationHosts.Get(hostIds);
                }

                var vms = new List<VirtualMachineReplicationSummaryBrief>();

                foreach (var vm in infrastructure)
                {
                    var host = !string.IsNullOrWhiteSpace(vm.ReplicationTargetHostId) && hosts.ContainsKey(vm.ReplicationTargetHostId) ? hosts[vm.ReplicationTargetHostId] : null;
                    vms.Add(ReplicationMapper.ToVirtualMachineReplicationSummaryBrief(vm, logProvider, host));
                }

                return ResponseMapper.MapSuccess(serializer.Serialize(vms));
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Deletes one replication. The VM and target details are loaded, a replication session is
        /// opened in Update mode, the replica is destroyed, the session is ended, and the summary
        /// record is logically deleted.
        /// </summary>
        public SimpleResponse DeleteReplication(string id)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                var isDeleted = false;
                string accountId;
                string replicationHostId;
                HostType hostType;
                string clusterId, virtualMachineId, virtualMachineSystemId, vmName, hostName, hostLabel, hostId;

                // The replication record and its infrastructure row are read first. Only plain
                // values are kept, so the unit of work can close before any remote work starts.
                using (var replicationUow = providerFactory.ReplicationSummaryProvider.GetReplicationUow(true))
                {
                    var replicationSummaryInfo = replicationUow.Replication.Get(id);
                    var infraSummaryInfo = replicationUow.Infrastructure.Get(replicationSummaryInfo.InfrastructureFk);

                    accountId = replicationSummaryInfo.ReplicationAosAccountId;
                    replicationHostId = replicationSummaryInfo.ReplicationTargetHostId;
                    hostType = infraSummaryInfo.HostType;
                    clusterId = infraSummaryInfo.ClusterId;
                    virtualMachineId = infraSummaryInfo.VirtualMachineId;
                    virtualMachineSystemId = infraSummaryInfo.VirtualMachineSystemId;
                    vmName = infraSummaryInfo.VirtualMachineName;
                    hostName = infraSummaryInfo.HostName;
                    hostLabel = infraSummaryInfo.HostLabel;
                    hostId = infraSummaryInfo.HostId;
                }

                var location = new ReplicationLocationDetails()
                {
                    HostDetails = new ReplicationHostDetails()
                };

                UserAccount account = null;

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    account = configUow.UserAccounts.Get(accountId, true);
                    // The account link is the one whose host id matches. When the replication has
                    // no target host id, the default Hyper-V link is used instead.
                    var link = configUow.AccountHostLinks.GetByAccountId(account.ID).FirstOrDefault(rephost => rephost.ReplicatonHostId == replicationHostId || (string.IsNullOrWhiteSpace(replicationHostId) && rephost.HostType == HostType.Hyperv && rephost.IsDefault));

                    BackupLocation linkLocation = null;

                    // VMware replications need a target host. Without one the code throws
                    // ALTERR_AOSSERVICE_030. Otherwise the datastore name comes from the link's
                    // backup location description, and the host from configuration.
                    if (hostType == HostType.VmwareHost)
                    {
                        if (replicationHostId == null)
                        {
                            throw new Exception("ALTERR_AOSSERVICE_030");
                        }

                        location.HostDetails.DatastoreName = configUow.BackupLocations.Get(link.BackupLocationFk).Description;
                        location.HostDetails.Host = configUow.ReplicationHosts.Get(replicationHostId);
                    }
                    else if (link != null)
                    {
                        linkLocation = configUow.BackupLocations.Get(link.BackupLocationFk);
                    }

                    // The account's default backup location is loaded first and then replaced by
                    // the link's location when a non-VMware link was found.
                    configUow.UserAccountLocations.GetBackupLocation(account.ID, out location.BackupLocation);
                    if (linkLocation != null)
                    {
                        location.BackupLocation = linkLocation;
                    }
                    location.CustomerUserName = (account.Credentials as UserAccountCredential).Username;
                    location.CustomerDisplayName = account.DisplayName;
                    location.CustomerId = account.ID;
                }

                var repTarget = ReplicationTargetManager.GetInstance(providerFactory);
                // The operating system is the local agent's for Hyper-V and the stored host's for
                // VMware. The session opens in Update mode with the current UTC time.
                var destroyReplicationSessionDetails = new StartReplicationSessionDetails(
                    clusterId, virtualMachineId, vmName, virtualMachineSystemId, hostName, hostLabel, hostId, hostType, hostType == HostType.Hyperv ? providerFactory.AgentEnvironmentProvider.GetOperatingSystem() : location.HostDetails.Host.HostOperatingSystemType, ReplicationOpenMode.Update, DateTime.UtcNow, replicationHostId);

                ReplicationStartSessionResponse sessionResponse;

                // VMware uses the StartSession overload that takes host details; Hyper-V uses the
                // one without. Other host types leave the response null, which raises "unknown
                // host type".
                switch (hostType)
                {

                    case HostType.VmwareHost:
                        sessionResponse = repTarget.StartSession(location.CustomerId, location.CustomerUserName, location.CustomerDisplayName,
                            location.HostDetails, location.BackupLocation, destroyReplicationSessionDetails);
                        break;
                    case HostType.Hyperv:
                        sessionResponse = repTarget.StartSession(location.CustomerId, location.CustomerUserName, location.CustomerDisplayName,
                            location.BackupLocation, destroyReplicationSessionDetails);
                        break;
                    default:
                        sessionResponse = null;
                        break;
                }


                if (sessionResponse == null)
                {
                    throw new Exception("unknown host type");
                }

                sessionResponse.ThrowIfError();

                try
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "started destroying");
                    ReplicationDestroyResponse destroyResponse;
                    // Destroy is called repeatedly until the target no longer reports
                    // DestroyInProgress. An error response throws out of the loop.
                    do
                    {
                        destroyResponse = repTarget.Destroy(sessionResponse.ReplicationSessionId, false);
                        destroyResponse.ThrowIfError();
                    }
                    while (destroyResponse.DestroyInProgress);
                }
                finally
                {
                    ReplicationEndSessionResponse response;
                    // The finally block ends the session even when destroying throws, calling
                    // EndSession until IsSessionEnded is true.
                    do
                    {
                        response = repTarget.EndSession(sessionResponse.ReplicationSessionId, ReplicationClientStatus.Succeeded, null, null);
                        response.ThrowIfError();
                    }
                    while (!response.IsSessionEnded);
                }

                using (var replicationUow = providerFactory.ReplicationSummaryProvider.GetReplicationUow(false))
                {
                    // The record is only marked deleted. The response succeeds only when
                    // LogicalDelete returns true.
                    isDeleted = replicationUow.Replication.LogicalDelete(id);
                    replicationUow.SaveChanges();
                }

                return isDeleted ? ResponseMapper.MapSuccess() : ResponseMapper.MapFail();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns one page of archived job history, filtered by optional dates, search text, job
        /// types and excludes, together with the total row count.
        /// </summary>
        public SimpleResponse GetOperationHistory(ReportFilterBrief filter)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                DateTime? fromDate = null;
                if (!string.IsNullOrEmpty(filter.FromDate))
                {
                    // Dates must match "yyyy-MM-dd HH-mm-ss" exactly, with hyphens in the time
                    // part. Any other format throws FormatException, and the call returns MapFail.
                    fromDate = DateTime.ParseExact(filter.FromDate, "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                DateTime? toDate = null;
                if (!string.IsNullOrEmpty(filter.ToDate))
                {
                    toDate = DateTime.ParseExact(filter.ToDate, "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                }

                var filters = new OperationHistoryFilter()
                {
                    FromDate = fromDate,
                    ToDate = toDate,
                    PageIndex = filter.PageIndex,
                    Search = filter.Search,
                    PageSize = filter.PageSize,
                    Sorting = HistoryMapper.MapColumnSorting(filter.Sorting),
                    JobOperationTypes = filter.JobOperationTypes
                };

                // Exclusions are built only when the client sends a list. A null list leaves
                // JobOperationExcludes unset, and the three fixed exclusions below are not added
                // either.
                if (filter.JobOperationExcludes != null)
                {
                    filters.JobOperationExcludes = new List<JobOperationTypeExclude>();
                    foreach (var exclude in filter.JobOperationExcludes)
                    {
                        filters.JobOperationExcludes.Add(new JobOperationTypeExclude()
                        {
                            JobOperationType = exclude.JobOperationType,
                            Result = exclude.Result == null ? (BaseResult?)null : (BaseResult)exclude.Result,
                            SubOperationType = exclude.SubOperationType
                        });
                    }
                    // These exclusions carry no Result, so they remove their job types whatever
                    // the outcome.
                    filters.JobOperationExcludes.Add(new JobOperationTypeExclude() { JobOperationType = 21 });
                    filters.JobOperationExcludes.Add(new JobOperationTypeExclude() { JobOperationType = 16 });
                    filters.JobOperationExcludes.Add(new JobOperationTypeExclude() { JobOperationType = 22 });
                }

                var rows = providerFactory.ArchivedJobProvider.Get(filters, out var total);

                var brief = new ReportResultBrief<OperationHistoryBrief>()
                {
                    TotalResults = total,
                    Result = HistoryMapper.MapOperationHistory(rows)
                };

                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Feeds the dashboard widget with the 50 most recent history rows, sorted by TimeStarted
        /// in descending order.
        /// </summary>
        public SimpleResponse GetWidgetOperationHistory()
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // Types 22 and 16 are excluded only when their Result is Success, so their
                // failures still appear. Type 21 is excluded regardless of result.
                var filters = new OperationHistoryFilter()
                {
                    PageIndex = 1,
                    PageSize = 50,
                    JobOperationExcludes = new List<JobOperationTypeExclude>()
                                {
                                    new JobOperationTypeExclude() { JobOperationType = 22, Result = Vmb.SharedContracts.Data.Controllers.BaseResult.Success },
                                    new JobOperationTypeExclude() { JobOperationType = 16, Result = Vmb.SharedContracts.Data.Controllers.BaseResult.Success },
                                    new JobOperationTypeExclude() { JobOperationType = 21 }
                                },
                    Sorting = new List<OperationHistoryFilter.ColumnSorting>
                                {
                                    new OperationHistoryFilter.ColumnSorting
                                    {
                                        ColumnName = Lannoto.Providers.History.Jobs.Helpers.Schema.ArchivedJob.TimeStarted.Name,
                                        SortAsc = false
                                    }
                                }
                };

                // The total count is discarded, because the widget shows a single page.
                var rows = providerFactory.ArchivedJobProvider.Get(filters, out _);

                // The rows are formatted with the current culture and the branded product name.
                var brief = HistoryMapper.MapWidget(rows,
                    System.Globalization.CultureInfo.CurrentCulture, providerFactory.ProductBrandManager.ProductName);

                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the full error messages for one job, wrapped in a one-element list.
        /// </summary>
        public SimpleResponse GetErrorJobDetails(string id)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                // The query is opened with a token, used for one lookup, and then closed with the
                // same token.
                var token = providerFactory.ErrorRepositoryProvider.BeginErrorMessageQuery();

                var errorMessage = providerFactory.ErrorRepositoryProvider.GetFullErrorMessagesForJobs(token, new List<string>() { id });

                providerFactory.ErrorRepositoryProvider.EndErrorMessageQuery(token);

                var mapper = ErrorNotificationMapper.Map(errorMessage, logProvider);

                return ResponseMapper.MapSuccess(serializer.Serialize(new List<JobErrorMessageResponseBrief>() { new JobErrorMessageResponseBrief() { ErrorMessage = mapper } }));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns one page of error history. It uses the same date parsing and client exclusions
        /// as GetOperationHistory, plus an OperationTypes filter.
        /// </summary>
        public SimpleResponse GetErrorHistory(ReportFilterBrief filter)
        {
            try
            {
                if (!VerifySessionToken())
                    return ResponseMapper.MapFail(ServiceReturnResult.PrivilegeEscalationError);

                DateTime? fromDate = null;
                if (!string.IsNullOrEmpty(filter.FromDate))
                {
                    fromDate = DateTime.ParseExact(filter.FromDate, "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                DateTime? toDate = null;
                if (!string.IsNullOrEmpty(filter.ToDate))
                {
                    toDate = DateTime.ParseExact(filter.ToDate, "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                }

                // The exclusion list is always created here, so the fixed exclusion below applies
                // even when the client sends none.
                var filters = new OperationHistoryFilter()
                {
                    FromDate = fromDate,
                    ToDate = toDate,
                    PageIndex = filter.PageIndex,
                    Search = filter.Search,
                    PageSize = filter.PageSize,
                    Sorting = HistoryMapper.MapColumnSorting(filter.Sorting),
                    OperationTypes = filter.OperationTypes,
                    JobOperationTypes = filter.JobOperationTypes,
                    JobOperationExcludes = new List<JobOperationTypeExclude>()
                    {
                    }
                };

                if (filter.JobOperationExcludes != null)
                {
                    foreach(var exclude in filter.JobOperationExcludes)
                    {
                        filters.JobOperationExcludes.Add(new JobOperationTypeExclude()
                        {
                            JobOperationType = exclude.JobOperationType,
                            Result = exclude.Result == null ? (BaseResult?)null : (BaseResult)exclude.Result,
                            SubOperationType = exclude.SubOperationType
                        });
                    }
                }
                // Unlike GetOperationHistory, only type 21 is added, and it is added on every
                // call.
                filters.JobOperationExcludes.Add(new JobOperationTypeExclude() { JobOperationType = 21 });

                var rows = providerFactory.ErrorRepositoryProvider.GetProper(filters, out var total);

                var brief = new ReportResultBrief<ErrorHistoryResultBrief>()
                {
                    TotalResults = total,
                    Result = HistoryMapper.MapErrorHistory(rows)
                };

                return ResponseMapper.MapSuccess(serializer.Serialize(brief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }
    }
}
