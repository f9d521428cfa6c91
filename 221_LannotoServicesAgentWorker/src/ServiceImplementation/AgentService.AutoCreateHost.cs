/*
 * Populates the configuration database with the Hyper-V host the agent runs on and with any other
 * nodes of its cluster. Each saved host is paired with a backup agent record, and hosts without a
 * license get trial keys. Config writes go through units of work from providerFactory.Config, each
 * committed with SaveChanges, and global flags record progress: the in-progress flag is saved
 * before any detection and is deleted only in the commit that saves the hosts. The remaining
 * helpers seed a default event-log notification setting and rerun configuration sync on a
 * background task. They also load from the HKLM registry the hardware and download IDs that the
 * licensing activation calls send along.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using Lannoto.Base;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Registry;
using Lannoto.Common.Core;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Providers.Config;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using System.Threading.Tasks;
using System.Net.WebSockets;
using Microsoft.Win32;
using Lannoto.Constants;
using Lannoto.Contracts.Data.Licensing;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using ProductPollingActionType = Lannoto.Vmb.SharedContracts.Data.Licensing.ProductPollingActionType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing,
        IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore,
        IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations,
        IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        // Do not ever change operation system type of hosts that aren't created automatically because it will result in major breakdowns for users
        private void AutoCreateHost(HostOperatingSystemType operationSystem)
        {
            // The in-progress flag is committed on its own before any detection. It therefore
            // stays set if anything below throws, or if no local Hyper-V host is found.
            using (var uow = providerFactory.Config.GetConfigUow())
            {
                uow.Globals.Set(Globals.AutoHostCreationInProgress, true);
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Saved Auto Host Creation Progress in ConfigDB");
                uow.SaveChanges();
            }

            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Auto Host not yet created");

            // One shared list holding only the default backup-agent port. The same list instance
            // is assigned to every HostDei built below, and its first entry is passed to GetHost
            // as an invariant-culture string.
            List<int> ports = new List<int> { Lannoto.Vmb.SharedContracts.Constants.Ports.BackupAgent.V9DefaultPort };
            var agentRunsOnHyperVHost = true;
            Lannoto.Vmb.SharedContracts.Data.Config.Host localHyperVHost = null;
            Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster hyperVCluster = null;

            try
            {
                // Any exception here is read as "not a Hyper-V host". A null return without an
                // exception leaves agentRunsOnHyperVHost true, so GetCluster is still called. The
                // null check on localHyperVHost below then ends the method with only the
                // in-progress flag saved.
                localHyperVHost = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHost("LOCALHOST", ports.First().ToString(System.Globalization.CultureInfo.InvariantCulture), null, null, string.Empty);
            }
            catch (Exception ex)
            {
                // Failed to connect to hyperV host, implies that the agent is not running on a hyperV host
                agentRunsOnHyperVHost = false;
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Agent is not running on HyperV host", ex);
            }

            if (agentRunsOnHyperVHost)
            {
                try
                {
                    // A failure here is not fatal: hyperVCluster stays null and the host is
                    // handled as standalone.
                    hyperVCluster = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetCluster(localHyperVHost);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Host is not in a cluster", ex);
                }
            }

            // Collects every host to save, with any remote cluster nodes first and the local host
            // last.
            var hostDeis = new List<HostDei>();
            // Set only once the local HostDei has been built and added; it decides whether
            // anything is written to the config DB.
            var mainHostCheck = false;

            if (localHyperVHost != null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Host is not null");

                // Other nodes are added only when the cluster has a non-empty name and at least
                // one host. A cluster object that fails this check is still passed to Hosts.Create
                // below, because that call only tests hyperVCluster for null.
                if (hyperVCluster != null && !string.IsNullOrEmpty(hyperVCluster.ClusterName) && hyperVCluster.Hosts.Any())
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                        "Cluster is not null and it contains hosts");

                    foreach (var host in hyperVCluster.Hosts)
                    {
                        // The local node is matched by name, case-insensitively, and skipped here
                        // because it is added once below with the LOCALHOST address. For a cluster
                        // of nodes A, B and local C, hostDeis ends up as A, B, C.
                        if (host.HostName.Equals(localHyperVHost.HostName, StringComparison.OrdinalIgnoreCase))
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), string.Format("Host ({0}) in cluster is localhost - Skip", localHyperVHost.HostName));
                        }
                        else
                        {
                            // Remote nodes keep the address reported by the cluster.
                            HostDei hostDei = new HostDei
                            {
                                Id = host.ID,
                                HostName = host.HostName,
                                AutoBackupAllVms = host.AutoBackupAllVms,
                                ClusterId = host.ClusterId,
                                HostLabel = host.HostName,
                                HostPorts = ports,
                                HostAddress = host.HostAddress,
                                HostType = host.HostType,
                                HostOperatingSystem = operationSystem,
                                IsAzureStackHci = host.IsAzureStackHci
                            };

                            hostDeis.Add(hostDei);
                            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), string.Format("Added Host ({0}) to the list", hostDei.HostName));
                        }
                    }
                }

                try
                {
                    // Added last, so the local host is the final entry of hostDeis whenever this
                    // block completes.
                    HostDei hostDei = new HostDei
                    {
                        Id = localHyperVHost.ID,
                        HostName = localHyperVHost.HostName,
                        AutoBackupAllVms = localHyperVHost.AutoBackupAllVms,
                        ClusterId = localHyperVHost.ClusterId,
                        HostLabel = localHyperVHost.HostName,
                        HostPorts = ports,
                        HostAddress = "LOCALHOST",
                        HostType = localHyperVHost.HostType,
                        HostOperatingSystem = operationSystem,
                        IsAzureStackHci = localHyperVHost.IsAzureStackHci
                    };
                    hostDeis.Add(hostDei);

                    // Set before Authenticate runs. If Authenticate throws, the catch only logs,
                    // and the hosts are still saved, just without a token.
                    mainHostCheck = true;
                    string token;
                    // A non-success result is only traced; the host goes on to be saved without an
                    // authentication token.
                    if (Authenticate(localHyperVHost, out token).ReturnResult == ServiceReturnResult.Success)
                    {
                        hostDei.AuthenticationToken = token;
                    }
                    else
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), string.Format("Host ({0}) could not be authenticated after attempt number 1", localHyperVHost.HostName));
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Localhost authentication failed. Host was not created", ex);
                }

                if (mainHostCheck)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "There are hosts to add");

                    List<HostDei> hosts;

                    using (var uow = providerFactory.Config.GetConfigUow())
                    {
                        // The second argument is true only for a standalone host. A cluster
                        // description of type HyperV is passed only when a cluster object was
                        // found.
                        hosts = uow.Hosts.Create(hostDeis, hyperVCluster == null, true, hyperVCluster == null ? null : new HostClusterDei
                        {
                            ClusterName = hyperVCluster.ClusterName,
                            ClusterType = ClusterType.HyperV
                        }).ToList();
                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Host saved in config DB");

                        // Nothing in this block catches exceptions, so a throw anywhere up to
                        // SaveChanges leaves the method without deleting the in-progress flag in
                        // this unit of work.
                        uow.Globals.Set(Globals.AlreadyAutoCreatedHost, true);
                        
                        // Walks the hosts returned by Create, not the input list. Each remote node
                        // gets a new backup agent record on the default port, and the host is
                        // pointed back at it. The local node reuses an existing local backup agent
                        // if there is one.
                        foreach (var dei in hosts)
                        {
                            if (!dei.IsLocalHost())
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Created host " + dei.Id + " is a remote host. Adding backup agent");

                                // Remote agent records are created without an authentication
                                // token.
                                var backupAgentDei = new Contracts.Data.Config.BackupAgent
                                {
                                    Address = dei.HostAddress,
                                    Port = Lannoto.Vmb.SharedContracts.Constants.Ports.BackupAgent.V9DefaultPort,
                                    RunsOnHostId = dei.Id,
                                    Node = Lannoto.Contracts.Data.BackupAgents.BackupAgentNodes.HyperVHost
                                };

                                backupAgentDei = uow.BackupAgents.Create(backupAgentDei);
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Backup agent for remote "+ dei.Id + " created with ID " + backupAgentDei.Id);

                                uow.Hosts.SetManagedByBackupAgentId(dei.Id, backupAgentDei.Id);
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Host ID "+ dei.Id + " Managed By Backup Agent ID set to " + backupAgentDei.Id);
                            }
                            else
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Created host " + dei.Id + " is running locally");

                                // Only the first agent for which IsLocalHost is true is used.
                                var backupAgentDei = uow.BackupAgents.Get().FirstOrDefault(x => x.IsLocalHost());

                                if (backupAgentDei == null)
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Local backup agent not found. Creating");

                                    // An empty token read from disk is stored as null rather than
                                    // as an empty string.
                                    var providerToken = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();

                                    backupAgentDei = new Contracts.Data.Config.BackupAgent
                                    {
                                        Address = dei.HostAddress,
                                        Port = Lannoto.Vmb.SharedContracts.Constants.Ports.BackupAgent.V9DefaultPort,
                                        RunsOnHostId = dei.Id,
                                        AuthenticationToken = !string.IsNullOrEmpty(providerToken) ? providerToken : null,
                                        Node = Lannoto.Contracts.Data.BackupAgents.BackupAgentNodes.HyperVHost
                                    };

                                    backupAgentDei = uow.BackupAgents.Create(backupAgentDei);

                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Local backup agent with ID "+ backupAgentDei.Id +" created");
                                    uow.Hosts.SetManagedByBackupAgentId(dei.Id, backupAgentDei.Id);
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Host ID "+ dei.Id + " Managed By Backup Agent ID set to " + backupAgentDei.Id);

                                    // Set only when a new local agent is created here, not when
                                    // one already existed.
                                    uow.Globals.Set(Globals.AlreadyAutoCreatedBackupAgent, true);
                                }
                                else
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Local backup agent found");

                                    // An existing local agent is linked to the newly created host
                                    // ID in both directions: agent to host, then host to agent.
                                    uow.BackupAgents.SetRunsOnHostId(backupAgentDei.Id, dei.Id);
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Backup Agent ID " + backupAgentDei.Id + " RunOnHostId set to " + dei.Id);
                                    uow.Hosts.SetManagedByBackupAgentId(dei.Id, backupAgentDei.Id);
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Host ID "+ dei.Id + " SetManagedByBackupAgentId set to " + backupAgentDei.Id);
                                }
                            }
                        }

                        uow.Globals.Delete(Globals.AutoHostCreationInProgress);

                        uow.SaveChanges();
                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "AlreadyAutoCreatedHost set to true in config DB");
                    }

                    // A count above 1 means at least one node besides the local host was added,
                    // since the local host is always in the list at this point.
                    if (hyperVCluster != null && hostDeis.Count > 1)
                    {
                        using (var uow = providerFactory.Config.GetConfigUow())
                        {
                            uow.Globals.Set(Globals.RequireClusterNodesCredentials, true);
                            uow.SaveChanges();
                            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Saved RequireClusterNodesCredentials global variable to config DB");
                        }
                    }
                    try
                    {
                        // Licensing runs only if Create returned hosts, but it walks the input
                        // hostDeis and uses the ID each entry was built with; entries with an
                        // empty ID are skipped. Each host gets its own unit of work and
                        // SaveChanges, so keys saved for earlier hosts persist if a later one
                        // throws. The catch then ends the loop for the remaining hosts.
                        if (hosts != null && hosts.Any())
                        {
                            foreach (var hostDei in hostDeis.ToList())
                            {
                                if (!string.IsNullOrEmpty(hostDei.Id))
                                {
                                    using (var uow = providerFactory.Config.GetConfigUow())
                                    {
                                        var createdHostBase = uow.Hosts.GetBase(hostDei.Id);

                                        // A host that already has a license key is left untouched;
                                        // continue disposes this unit of work without saving.
                                        if (!string.IsNullOrEmpty(createdHostBase.LicenseKeyId))
                                        {
                                            continue;
                                        }

                                        // Azure Stack HCI hosts get a trial ending at
                                        // azureStackHciTrialExpriesIn. All other hosts use the
                                        // GenerateTrialKey overload without an expiry date.
                                        if (createdHostBase.IsAzureStackHci.HasValue &&
                                            createdHostBase.IsAzureStackHci.Value)
                                        {
                                            GenerateSaveAndActivateTrailKey(uow, createdHostBase, azureStackHciTrialExpriesIn);
                                        }
                                        else
                                        {
                                            GenerateSaveAndActivateTrailKey(uow, createdHostBase);
                                        }

                                        uow.SaveChanges();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Error activating trial keys", ex);
                    }
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "There aren't any hosts to add");
                }

                // Runs whenever a local host was found, whether or not any hosts were saved.
                CheckAllowedOsVersions();
            }
        }

        /// <summary>
        /// Passing null selects the GenerateTrialKey overload without an expiry date.
        /// </summary>
        private void GenerateSaveAndActivateTrailKey(IConfigUow uow, HostBase hostToBeLicensed)
            => GenerateSaveAndActivateTrailKey(uow, hostToBeLicensed, null);
        /// <summary>
        /// Works inside the caller's unit of work and does not save it; the caller commits
        /// afterwards. The license record and the host's link to the key are staged before the
        /// activation request is sent. That request carries the download ID, the host type as an
        /// integer, the agent version, the new key, this agent's hardware ID, and the host's own
        /// hardware ID.
        /// </summary>
        private void GenerateSaveAndActivateTrailKey(IConfigUow uow, HostBase hostToBeLicensed, DateTime? expireTrialOn)
        {
            LicenseDetails licenseDetails;

            if (expireTrialOn.HasValue)
            {
                providerFactory.LicensingProvider.GenerateTrialKey(expireTrialOn.Value, out licenseDetails);
            }
            else
            {
                providerFactory.LicensingProvider.GenerateTrialKey(out licenseDetails);
            }

            // A null IsAzureStackHci counts as false.
            uow.Licenses.Create(licenseDetails, hostToBeLicensed.IsAzureStackHci.HasValue ? hostToBeLicensed.IsAzureStackHci.Value : false);
            uow.Hosts.SetLicense(hostToBeLicensed.ID, licenseDetails.LicenseKey);

            // The host's hardware ID is sent as an empty string when it is null or empty. The
            // result of this call is not used.
            providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.Activation, downloadId, (int)hostToBeLicensed.HostType, agentProductVersion, licenseDetails.LicenseKey, hardwareId, string.IsNullOrEmpty(hostToBeLicensed.HardwareId) ? "" : hostToBeLicensed.HardwareId);
        }

        /// <summary>
        /// Failures are logged and swallowed, so callers carry on even if notifications remain
        /// disabled.
        /// </summary>
        private void EnableNotifications()
        {
            try
            {
                providerFactory.NotificationProvider.EnableNotifications();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Failed to enable Notifications", ex);

                // Silent exception
            }
        }

        /// <summary>
        /// Seeds one EventLog notification setting only when the config DB holds no notification
        /// settings of any kind. It therefore does nothing once any setting exists, even one of
        /// another type. All errors are logged and swallowed.
        /// </summary>
        private void EnableEventLogNotificationsByDefault()
        {
            try
            {
                IEnumerable<NotificationSetting> notificationSettings;

                // The read unit of work is opened with true and disposed before a separate one is
                // opened for the write.
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    notificationSettings = uow.NotificationSettings.Get();
                }


                if (notificationSettings == null || !notificationSettings.Any())
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Enabling EventLog Notifications by default");

                    using (var uow = providerFactory.Config.GetConfigUow())
                    {
                        // All five notify flags are on, with one server at LOCALHOST and an empty
                        // credential.
                        uow.NotificationSettings.Create(new NotificationSetting
                        {
                            NotificationType = NotificationType.EventLog,
                            NotifySuccess = true,
                            NotifyWarnings = true,
                            NotifyFailure = true,
                            NotifyRestoreSuccess = true,
                            NotifyRestoreFailure = true,
                            NotificationServers = new List<NotificationServer> {
                            new EventLogNotificationServer
{
                                 HostAddress = "LOCALHOST",
                                 HostCredential = new NetworkCredential()
                            } }
                        });

                        uow.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Failed to enable EventLog Notifications by default", ex);

                // Silent exception
            }
        }

        /// <summary>
        /// Returns at once: loading connections and syncing run on a background task, and any
        /// exception there is only traced, never seen by the caller. connectionManager.Load runs
        /// first, and a throw from it skips the sync.
        /// </summary>
        public void OnConfigurationUpdateTrigger()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodInfo.GetCurrentMethod().Name), "Configuration Updating");

                    connectionManager.Load();
                    // A false result from the sync, rather than an exception, is what queues the
                    // MSP configuration callback.
                    if (!configSync.SyncConfiguration(false))
                    {
                        OnConfigurationSyncIssueTrigger();
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(
logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ex);
                }
            });
        }

        /// <summary>
        /// Queues the callback with a null payload on a further task. This task has no try/catch,
        /// so an exception from the queue call is not logged here.
        /// </summary>
        private void OnConfigurationSyncIssueTrigger()
        {
            Task.Factory.StartNew(() =>
            {
                providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.MspConfiguration, null), true);
            });
        }

        private void SetHardwareId()
        {
            try
            {
                // The agentId value from HKLM is reused across runs. Only when it is missing or
                // empty is a new GUID made, written back, and reported once through an activation
                // call with an empty license key.
                hardwareId = RegistryUtilities.GetHklmRegistryKey(@"SOFTWARE\Vellarel\VellarelBackup\AgentDetails", "agentId", logProvider);
                if(string.IsNullOrEmpty(hardwareId))
                {
                    hardwareId = System.Guid.NewGuid().ToString();
                    RegistryUtilities.SetHklmRegistryKey(@"SOFTWARE\Vellarel\VellarelBackup\AgentDetails", "agentId", hardwareId, logProvider);
                    // Reads the downloadId field as it stands, so the value sent depends on
                    // whether SetDownloadId has already run. If the registry write above throws,
                    // the field keeps the new GUID but this call is skipped.
                    providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.Activation, downloadId, 3, agentProductVersion, "", hardwareId, "AHB");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Error while initialising agentId", ex);
            }
        }

        private void SetDownloadId()
        {
            try
            {
                // The registry is checked first. The setup data file is read only when the
                // registry value is missing or empty.
                downloadId = RegistryUtilities.GetHklmRegistryKey(@"SOFTWARE\Vellarel\VellarelBackup\AgentDetails", "agentSrcId", logProvider);
                if (string.IsNullOrEmpty(downloadId))
                {
                    //checking for the setup data file
                    var setupDataPath = Paths.Combine(providerFactory.ProfileFolderProvider.InstallersFolder, "SetupData.dat");
                    if (FileOp.Exists(setupDataPath))
                    {
                        // The file's whole text becomes the ID and is copied to the registry, so
                        // later runs find it there without reading the file.
                        downloadId = TextWriter.ReadAllText(setupDataPath);
                        RegistryUtilities.SetHklmRegistryKey(@"SOFTWARE\Vellarel\VellarelBackup\AgentDetails", "agentSrcId", downloadId, logProvider);
                    }
                }
                // The provider receives the value even when it is still empty because neither
                // source had it. An exception before this line leaves the provider's DownloadId
                // unchanged.
                providerFactory.LicensingProvider.DownloadId = downloadId;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Error while initialising agentId", ex);
            }
        }
    }
}
