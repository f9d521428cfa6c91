/*
 * Runs the agent's startup and post-upgrade housekeeping. Several steps are one-time migrations
 * that check a flag in the Globals config, do their work, then set the flag and save in the same
 * unit of work, so they are skipped on later starts. PostInitialiseOperationsAysc runs a fixed
 * sequence of these steps on a background task, and HandleAfterMigration runs a smaller set after
 * a migration. The subscription sync reconciles subscription licenses with the results of
 * HandleSubscriptionLicenseSync, removes licenses from virtual machines where needed, and then
 * pushes configuration and infrastructure updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Logging;
using System.Threading.Tasks;
using Lannoto.Contracts.Data;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Providers.Proxmox.Installers;
using Lannoto.Common.Core;
using Lannoto.Contracts.Interfaces;
using Lannoto.Base.Drives;
using Lannoto.Base;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Retention;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Resources.Strings;
using Lannoto.Common.Encryption;
using Lannoto.Common.Utils;
using Renci.SshNet.Common;
using Microsoft.Owin.Hosting;
using Lannoto.Providers.Metrics;
using Lannoto.Providers.TracingLogProvider;
using System.Data.SqlClient;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Store.Operation;
using Renci.SshNet.Messages.Authentication;
using System.Data;
using Constants = Lannoto.Vmb.SharedContracts.Constants;
using System.Net.Http;
using Newtonsoft.Json;
using Lannoto.Providers.PathBuilders;
using Exception = System.Exception;
using IPAddress = System.Net.IPAddress;
using VmbShared = Lannoto.Vmb.SharedContracts;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using SubscriptionStatus = Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        #region Startup Tasks

        /// <summary>
        /// Seeds the default maintenance routines once. It also makes sure the backup health
        /// monitor setting exists.
        /// </summary>
        private void PopulateMaintenanceSchedulerPolicies()
        {
            try
            {
                List<MaintenanceRoutine> maintenanceRoutines;

                using (var confUow = providerFactory.Config.GetConfigUow(false))
                {
                    // Only a missing value is defaulted to true, so a stored false is kept. This
                    // check runs before the flag test below, so it happens on every start.
                    if (confUow.Globals.Get(Globals.BackupHealthMonitorEnabled) == null)
                    {
                        confUow.Globals.Set(Globals.BackupHealthMonitorEnabled, true);
                        confUow.SaveChanges();
                    }

                    // Once the defaults have been added, later starts return here, so routines the
                    // user has removed or edited are not inserted again.
                    if (confUow.Globals.GetState(Globals.AddedDefaultMaintenancePolicies))
                    {
                        return;
                    }
                }

                maintenanceRoutines = MaintenanceSchedulerMapper.DefaultMaintenanceRoutines();

                // The inserts and the flag are saved together. If an insert throws, the flag stays
                // unset, the catch below only logs, and the whole seeding is tried again on the
                // next start.
                using (var confUow = providerFactory.Config.GetConfigUow(false))
                {
                    foreach (MaintenanceRoutine t in maintenanceRoutines)
                    {
                        confUow.MaintenanceRoutine.Insert(t);
                    }

                    confUow.Globals.Set(Globals.AddedDefaultMaintenancePolicies, true);
                    confUow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Failed to Insert Retention Policies.", ex);
            }
        }

        /// <summary>
        /// One-time change to every BackupWarning notification setting: it turns on the status
        /// email and sets its trigger time to 08:00.
        /// </summary>
        private void UpdateEmailNotificationSettings()
        {
            try
            {
                using (var configUow = providerFactory.Config.GetConfigUow(false))
                {
                    if (configUow.Globals.GetState(Globals.UpdatedEmailNotificationSettings))
                    {
                        return;
                    }

                    var notificationSettings = configUow.NotificationSettings.Get().Where(x => x.NotificationType.Equals(NotificationType.BackupWarning)).ToList();
                    if (notificationSettings.Count > 0)
                    {
                        foreach (var setting in notificationSettings)
                        {
                            setting.SendStatusEmail = true;
                            setting.StatusEmailTriggerHour = 8;
                            setting.StatusEmailTriggerMinute = 0;
                            configUow.NotificationSettings.Update(setting);
                        }
                    }

                    // The flag is set even when no BackupWarning settings were found, so settings
                    // created later are never touched by this method.
                    configUow.Globals.Set(Globals.UpdatedEmailNotificationSettings, true);
                    configUow.SaveChanges();
                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Email notification settings updated successfully.");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Updating email notification settings failed.", ex);
            }
        }

        /// <summary>
        /// Runs the startup steps one after another on a LongRunning task, so the caller returns at
        /// once. A step that has its own try/catch logs its failure and lets the sequence continue.
        /// An exception that escapes a step goes to the catch below and skips every later step,
        /// including the creation of metricProvider.
        /// </summary>
        private void PostInitialiseOperationsAysc()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    ConfigureProxySettings(false);
                    InitializeNewSubscriptionLicenseCheckTimer();
                    // InitialiseTimers runs before SetUpBackupAgentConnectionTesterTimer, and that
                    // method has no try/catch of its own, so a config read failure there ends the
                    // sequence.
                    InitialiseTimers();
                    SetUpBackupAgentConnectionTesterTimer();
                    CheckAllowedOsVersions();
                    SetupDefaultScheduleGroups();
                    AutoConfigureHostEnvironment();
                    SetCheckForUpdateState();
                    HandleConcurrencyOverride();
                    SetVssOverride();
                    SetDedupDefaultDisableOverride();
                    UpdateNextBackupAndOffsiteTimes();
                    UpdateEmailNotificationSettings();
                    SetupVssRepo();
                    PopulateRetentionPolicies();
                    PopulateMaintenanceSchedulerPolicies();
                    PopulateVirtualMachineOffsiteLocationPools();
                    MigrateLicensingInformation();
                    FixDefaultBackupLocation();
                    CheckForBlacklistLicenseKeys();
                    CleanupProxmoxTrialLicenses();
                    HandleMaintenanceRoutineUpdates();
                    PushBackupAgentUpdate();
                    RolledBackInstallation();
                    // This call has no local try/catch here, so if it throws, the remaining fixes
                    // and the metric provider are skipped.
                    providerFactory.ReplicationSummary.MarkReplicationAndBootStatusAsFailed();

                    // FixMissingCredentialsAfterConfigRestore does not catch its own exceptions,
                    // so a failure there also stops this sequence.
                    FixMissingCredentialsAfterConfigRestore();
                    FixOffsitePrioirty();
                    // metricProvider is only assigned once every earlier step has returned without
                    // throwing.
                    metricProvider = new MetricProvider(
                        configProvider,
                        providerFactory.VirtualMachineSummaryProvider,
                        providerFactory.ChartsProvider,
                        providerFactory.LicensingProvider,
                        providerFactory.ProfileFolderProvider.ProfileFolderParent,
                        this.hardwareId);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ex);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Creates the host connectivity timer. It first fires after 20 seconds and then repeats
        /// every minute if any backup agent still has NotaccessedYet status, otherwise every 10
        /// minutes.
        /// </summary>
        private void SetUpBackupAgentConnectionTesterTimer()
        {
            using (var confUow = providerFactory.Config.GetConfigUow(true))
            {
                //If any host has not been succesfully connected to previously set the timer to more frequent syncs
                var anyHostUnSuccesfullyConnected = confUow.BackupAgents.Get().Any(w => w.ConnectionStatus == BackupAgentConnectionStatus.NotaccessedYet);
                // The period is chosen once, when this method runs. For example, one agent still
                // NotaccessedYet gives 1-minute checks until the timer is set up again.
                hostConnectivityTimer = new Timer(ConnectivityCheckElapsed, null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(anyHostUnSuccesfullyConnected ? 1 : 10));
            }
        }

        /// <summary>
        /// Public entry point for work after a migration. It runs on its own LongRunning task and
        /// returns immediately. force=true makes FixDefaultBackupLocation run even if its flag is
        /// already set.
        /// </summary>
        public void HandleAfterMigration()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    FixDefaultBackupLocation(true);
                    PushBackupAgentUpdate();
                    OnConfigurationUpdateTrigger();
                    // Discovery runs last, after the configuration update has been triggered. The
                    // out value is discarded.
                    providerFactory.VirtualMachineSummaryProvider.DiscoverLiveVirtualMachines(null, out _, true, true);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ex);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Re-applies the stored virtual machine offsite pool assignments through the summary
        /// provider. The same list is passed as both the first and the fourth argument, along with
        /// every pool returned by BackupLocationPools.Get(false).
        /// </summary>
        private void FixOffsitePrioirty()
        {
            try
            {
                List<VirtualMachineOffsiteLocationPool> prioirtyVmPools;
                IEnumerable<VmbShared.Data.Config.BackupLocationPool> allOffsiteLocationPools;

                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    prioirtyVmPools = configUow.VirtualMachineOffsiteLocationPools.Get();
                    // When no assignments are stored, the method returns without calling the
                    // summary provider.
                    if (prioirtyVmPools.Count == 0)
                    {
                        return;
                    }

                    allOffsiteLocationPools = configUow.BackupLocationPools.Get(false);
                }

                // This call runs after the read unit of work has been disposed, using the lists
                // already loaded into memory.
                providerFactory.VirtualMachineSummaryProvider.SetVirtualMachinesOffsiteBackupLocationPool(prioirtyVmPools, new List<string>(), allOffsiteLocationPools, prioirtyVmPools);
            }
            catch (Exception ex)
            {
                Tracer.Error(string.Empty, ex, this, nameof(FixOffsitePrioirty));
            }
        }

        /// <summary>
        /// Gives unassigned virtual machines the default primary pool and adds an offsite pool
        /// entry for each VM that has no secondary location. When force is false, this happens only
        /// once.
        /// </summary>
        private void FixDefaultBackupLocation(bool force = false)
        {
            try
            {
                List<VirtualMachineOffsiteLocationPool> newVmPools = new List<VirtualMachineOffsiteLocationPool>();
                using (var configUow = providerFactory.Config.GetConfigUow(false))
                {
                    // The flag is bypassed only when force is true, as HandleAfterMigration
                    // passes.
                    if (configUow.Globals.GetState(Globals.DefaultBackupLocationsUpgradeDone) && !force)
                    {
                        return;
                    }

                    var primaryDefault = configUow.BackupLocationPools.GetDefault(true);
                    var offsiteDefault = configUow.BackupLocationPools.GetDefault(false);
                    if (primaryDefault != null)
                    {
                        // This step is skipped when no primary default exists. The offsite step
                        // below still runs on its own.
                        configUow.VirtualMachines.SetVirtualMachinePrimaryDefaultLocationForUnassigned(primaryDefault.ID);
                    }

                    if (offsiteDefault != null)
                    {
                        var vmsAssaignedToMultiLocations = configUow.VirtualMachines.GetVirtualMachinesWithoutSecondaryLocationSet();
                        // Each VM without a secondary location gets one entry that points to the
                        // offsite default. The new entries are also collected so they can be
                        // passed to the summary provider after saving.
                        foreach (string vmId in vmsAssaignedToMultiLocations)
                        {
                            var newVmPool = new VirtualMachineOffsiteLocationPool(vmId, offsiteDefault.ID);
                            configUow.VirtualMachineOffsiteLocationPools.Insert(newVmPool, true);
                            newVmPools.Add(newVmPool);
                        }
                    }

                    // The flag is set even if neither default pool existed, so a later call
                    // without force does nothing.
                    configUow.Globals.Set(Globals.DefaultBackupLocationsUpgradeDone, true);
                    configUow.SaveChanges();
                }

                // Runs after the save, and also when newVmPools is empty. In that case every list
                // passed in is empty.
                providerFactory.VirtualMachineSummaryProvider.SetVirtualMachinesOffsiteBackupLocationPool(newVmPools, new List<string>(), new List<VmbShared.Data.Config.BackupLocationPool>(), newVmPools);
            }
            catch (Exception ex)
            {
                Tracer.Info("Configuring vms to default backup locations failed", ex, this, nameof(FixDefaultBackupLocation));
            }
        }

        /// <summary>
        /// Finishes an upgrade. It reports the installed status if a marker file exists, reinstalls
        /// the backup agent on remote Hyper-V hosts whose version differs from this agent's, and
        /// starts a plugin install on every Proxmox host.
        /// </summary>
        private void PushBackupAgentUpdate()
        {
            bool isInteractive = false;
            OperationCancelledReason opCancelledreason;
            try
            {
                // The marker is deleted before the status is sent. If sending throws, the marker
                // is already gone, so the status is not sent again on the next start, and the
                // outer catch skips all host updates.
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.CmcSubAgentUpgradePath))
                {
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.CmcSubAgentUpgradePath);
                    providerFactory.MspProvider.SendInstallationStatus(WelleRix.Contracts.Dto.Enums.Common.InstallationStatus.Installed);
                }
                HashSet<string> hyperVhosts;
                HashSet<VmbShared.Data.Config.HostBase> proxmoxHosts;
                Guid sblInstallationStoreId;
                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    // Only Hyper-V hosts that are not the local host and whose recorded Version is
                    // not exactly agentProductVersion are kept. Proxmox hosts are not filtered by
                    // version.
                    hyperVhosts = configUow.Hosts.GetHostDetailsOnly(VmbShared.Data.Config.HostType.HyperV).Where(w => !w.IsLocalHost() && !String.Equals(w.Version, agentProductVersion)).Select(s => s.ID).ToHashSet();
                    proxmoxHosts = configUow.Hosts.GetHostDetailsOnly(VmbShared.Data.Config.HostType.Proxmox).ToHashSet();
                    sblInstallationStoreId = Providers.SblStore.SblCommonHelper.GetSblInstallationStoreId(configUow);
                }

                // Stored host credentials decide which Hyper-V hosts can be reached. A Hyper-V
                // host with no matching credential entry is skipped by the Where filter below.
                var credentails = providerFactory.BackupAgentInstallerProvider.UnprotectAndDeserializeHostCredentials();
                Tracer.Debug($"VM Backup Installation Updated Successful. Sending Update Status and Updating connected Hosts {credentails.Count} {hyperVhosts.Count} {proxmoxHosts.Count} {sblInstallationStoreId}");
                // Hosts are updated one at a time. A failure on one host is logged and the loop
                // moves on to the next.
                foreach (var host in credentails.Where(w => hyperVhosts.Contains(w.Id)))
                {
                    try
                    {
                        providerFactory.BackupAgentInstallerProvider.InstallBackupAgentAsync(
                            host.HostAddress,
                            host.Domain,
                            host.Username,
                            host.Password,
                            Guid.Empty.ToString(),
                            host.Id, out isInteractive, out opCancelledreason);
                        // Blocks the current thread for 15 seconds after each successful call. For
                        // example, four hosts add at least 60 seconds before the Proxmox loop
                        // starts. A host that throws skips its wait.
                        Thread.Sleep(15000);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Info($"Failed to send upgrade call to host ID: {host.Id}", ex, this, nameof(PushBackupAgentUpdate));
                    }
                }

                // Each Proxmox install is started as a separate task that is not awaited, so this
                // method can return before the plugins are installed. Their failures are logged
                // only inside each task.
                foreach (var proxmoxHost in proxmoxHosts)
                {
                    // The tracer and this are captured in locals so the task body uses these
                    // instances. It opens a trace scope from the captured tracer, which the using
                    // declaration disposes when the body ends.
                    var capturedTracer = Tracer;
                    var capturedThis = this;
                    Task.Factory.StartNew(() =>
                    {
                        using var _ = TraceManager.StartDeclassifiedTraceScope(capturedTracer);
                        try
                        {
                            ProxmoxPluginManager.PluginInstaller.InstallPlugin(proxmoxHost, sblInstallationStoreId, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            capturedTracer.Info($"Failed to upgrade plugin on host with ID: {proxmoxHost.ID}", ex, capturedThis, nameof(PushBackupAgentUpdate));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to update agents after install", ex, this, nameof(PushBackupAgentUpdate));
            }
        }

        /// <summary>
        /// If the rollback marker file exists, deletes it and reports the Rolledback status to the
        /// MSP provider. As with the upgrade marker, it is deleted before sending, so a failed send
        /// is not retried on the next start.
        /// </summary>
        private void RolledBackInstallation()
        {
            try
            {
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.CmcInstallerRolledBackPath))
                {
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.CmcInstallerRolledBackPath);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "VM Backup Installation Updated Rolledback. Sending Rolledback instruction");
                    providerFactory.MspProvider.SendInstallationStatus(WelleRix.Contracts.Dto.Enums.Common.InstallationStatus.Rolledback);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Rolledback notification failed", ex);
            }
        }

        /// <summary>
        /// Fixes a broken fk relation while updating from previous versions.
        /// </summary>
        public void FixMissingCredentialsAfterConfigRestore()
        {
            // Goes through every credentials key referenced by the notification settings. Keys
            // whose credentials record has a non-null ID are left alone, and every other key is
            // passed to UpdateNotificationServerCredentialsFk. All changes are saved once at the
            // end. This method has no try/catch, so its exceptions reach the caller.
            using (var configUow = providerFactory.Config.GetConfigUow(false))
            {
                foreach (string id in configUow.NotificationSettings.GetNotificationServerCredentialsFk())
                {
                    var credentials = configUow.Credentials.Get(id);
                    if (credentials.ID != null)
                    {
                        continue;
                    }

                    configUow.NotificationSettings.UpdateNotificationServerCredentialsFk(id);
                }
                configUow.SaveChanges();
            }
        }
        /// <summary>
        /// Syncs subscription to the licenses.
        /// </summary>
        private void SubscriptionLicensesSyncTimerElapsedEvent(long count)
        {
            // Every timer tick runs the same full sync, whatever the count value is.
            SubscriptionLicensesSync();
        }

        private void SubscriptionLicensesSync()
        {
            // Does nothing until the service has set initialised, so ticks that arrive early are
            // dropped rather than queued.
            if (!initialised)
            {
                return;
            }

            string methodLabel = logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name);
            try
            {
                logProvider.Trace(methodLabel, "Subscription Licenses Sync: Starting...");

                List<LicenseDetails> licenses = new List<LicenseDetails>();
                // The licenses are read once into a list, and each later write opens its own unit
                // of work. A failure on one license therefore does not undo changes already saved
                // for earlier ones.
                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    licenses = configUow.Licenses.Get(true).Where(x => x.Type == LicenseType.Subscription).ToList();
                }
                logProvider.Trace(methodLabel, $"Subscription Licenses Sync. Syncing {licenses.Count} licenses");

                foreach (var license in licenses)
                {
                    try
                    {
                        // The license's Deleted state is passed to the sync call. Any local
                        // deletion below happens only if this call returns without throwing.
                        var syncResult = HandleSubscriptionLicenseSync(license.LicenseKey, license.Deleted, false);
                        // When a license is suspended for exceeding its grace period and reports
                        // oversubscribed VMs, it is removed from the VMs updated most recently.
                        // For example, with 5 VMs and OversubscribedVMs = 2, the two with the
                        // latest LicenseLastUpdateDate lose the key. If there are fewer VMs than
                        // that, Take returns all of them.
                        if (syncResult.SubscriptionStatus == SubscriptionStatus.SuspendedDueToGracePeriodExceeded && syncResult.OversubscribedVMs > 0)
                        {
                            using (var configUow = providerFactory.Config.GetConfigUow(false))
                            {
                                var vmsWithTheLicenseKey = configUow.VirtualMachines.GetByLicenseKey(license.LicenseKey).OrderByDescending(x => x.LicenseLastUpdateDate);
                                var vmstoBeLicenseDeAssigned = vmsWithTheLicenseKey.Take(syncResult.OversubscribedVMs).ToList();

                                logProvider.Trace(methodLabel, $"License with key {license.LicenseKey} requires deassignment of {syncResult.OversubscribedVMs} vm. {vmstoBeLicenseDeAssigned.Count} out of {vmsWithTheLicenseKey.Count()} vms will have thier license de-assigned");

                                // Setting the license key to null removes the license from the
                                // selected VMs. The sync is then run again with deleted=false to
                                // refresh the status.
                                configUow.VirtualMachines.UpdateLicenseKeyId(vmstoBeLicenseDeAssigned.Select(x => x.ID).ToList(), null);
                                configUow.SaveChanges();
                            }
                            //Update status
                            HandleSubscriptionLicenseSync(license.LicenseKey, false, false);
                        }

                        // Deleted licenses are removed locally only after a successful sync. If
                        // the sync throws a general exception, the deletion is skipped and tried
                        // again on the next tick.
                        if (license.Deleted)
                        {
                            using (var configUow = providerFactory.Config.GetConfigUow(false))
                            {
                                configUow.Licenses.Delete(license.LicenseKey, true);
                                configUow.SaveChanges();
                            }
                        }
                    }
                    catch (LicenseDoesNotExistException)
                    {
                        //Update head unit to not have the subscription assigned
                        using (var configUow = providerFactory.Config.GetConfigUow(false))
                        {
                            // When the license is reported as nonexistent, every VM holding it
                            // loses the key and the license is deleted, whether or not it was
                            // marked Deleted.
                            var vmsWithTheLicenseKey = configUow.VirtualMachines.GetByLicenseKey(license.LicenseKey).ToList();
                            configUow.VirtualMachines.UpdateLicenseKeyId(vmsWithTheLicenseKey.Select(x => x.ID).ToList(), null);
                            configUow.Licenses.Delete(license.LicenseKey, false); //Need to be deleted to make sure that EG Re installation works.
                            configUow.SaveChanges();

                            logProvider.Trace(methodLabel, $"License with key {license.LicenseKey} will deassigned from the {vmsWithTheLicenseKey.Count()} it is currently assigned to and deleted");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged for this license only, and the loop
                        // continues with the next license.
                        logProvider.Trace(methodLabel, $"Failed to sync up license with key '{license.LicenseKey}' due to exception", ex);
                    }
                }

                // Expiry notifications, the configuration push to backup agents and the portal
                // update run once after all licenses are processed. An exception in any of them is
                // caught by the outer handler and skips the rest.
                HandeExpiringLicensesNotifications();

                logProvider.Trace(methodLabel, "Syncing config changes related to licensing from Agent to Backup Agent");
                OnConfigurationUpdateTrigger();

                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                logProvider.Trace(methodLabel, "Subscription Licenses Sync: Completed");
            }
            catch (Exception ex)
            {
                logProvider.Trace(methodLabel, ex);
            }
        }
        #endregion
    }
}
