/*
 * Wires up the agent service's start-up work and its recurring jobs. Event handlers react to the
 * virtual machine summary provider by pushing infrastructure to the MSP portal, applying auto
 * configuration or syncing a subscription licence. One-time setup steps seed config globals and
 * default schedules, and turn the presence of override files into service flags. Reactive timers
 * and a daily System.Timers.Timer drive cleanup, licence sync and a batch of daily checks.
 * AutoConfigureHostEnvironment, on listed Windows Server versions, either reauthenticates the
 * localhost host after a config restore or creates it once, waits for backup agents and runs
 * discovery. Config units of work are opened per step, and writes only persist through
 * SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.Host;
using Lannoto.Providers.History.Summary.Helpers;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using ScheduleType = Lannoto.Vmb.SharedContracts.Data.Config.ScheduleType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// Pushes infrastructure to the portal only when the MSP provider exists, is initialised
        /// and has an ActiveMode above zero; otherwise the event is ignored.
        /// </summary>
        private void VirtualMachineSummaryProviderUpdateMspEventHandler(object sender, EventArgs e)
        {
            // The null test comes first so Initialised is never read on a missing provider.
            if (providerFactory.MspProvider != null && providerFactory.MspProvider.Initialised)
            {
                // An ActiveMode of zero or below sends nothing, even on an initialised provider.
                if (providerFactory.MspProvider.ActiveMode > 0)
                    providerFactory.MspProvider.PortalSendInfrastructure(false);
            }
        }

        /// <summary>
        /// Applies auto configuration only when the event carries at least one system id; null
        /// event args, a null list or an empty list all go to the console message instead.
        /// </summary>
        private void VirtualMachineSummaryProviderAutoConfigHandler(object sender, DataTransferAutoConfigEventArgs e)
        {
            // Auto configure some virtual machines?
            if (e?.VirtualMachinesSystemIds != null && e.VirtualMachinesSystemIds.Count > 0)
            {
                // The host id from the same event is passed with the ids so they are configured
                // against that host.
                ConfigApplyAutoConfiguration(e.VirtualMachinesSystemIds, e.HostId);
            }
            else
            {
                System.Console.WriteLine("No configurations to process.");
            }
        }

        private void VirtualMachineSummaryProviderSubscriptionLicenseSyncEventHandler(object sender, EventArgs e)
        {
            // This is a direct cast, so an EventArgs of any other type throws InvalidCastException
            // here instead of being ignored.
            SubscriptionLicenseSyncEventArgs args = (SubscriptionLicenseSyncEventArgs)e;
            HandleSubscriptionLicenseSyncAsync(args.LicenseKey, true);
        }

        /// <summary>
        /// Check for Update State set Check For and Wait Seven Days to true.
        /// This means if they are not set they are now turned on. 
        /// </summary>
        private void SetCheckForUpdateState()
        {
            // Both globals are read and written through this one unit of work, which is opened
            // with false.
            using (var uow = providerFactory.Config.GetConfigUow(false))
            {
                var checkForProductUpdates = uow.Globals.Get(Globals.ProductUpdate_CheckForFuture);
                var waitSevenDays = uow.Globals.Get(Globals.ProductUpdate_WaitSevenDays);

                bool saveChanges = false;

                // Only a null value, meaning the global was never stored, is replaced; a stored
                // false is left alone, so a user who turned the option off keeps it off.
                if (checkForProductUpdates == null)
                {
                    uow.Globals.Set(Globals.ProductUpdate_CheckForFuture, true);
                    saveChanges = true;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Check For Future has been set to true");
                }

                if (waitSevenDays == null)
                {
                    uow.Globals.Set(Globals.ProductUpdate_WaitSevenDays, true);
                    saveChanges = true;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Wait Seven Days has been set to true");
                }

                // SaveChanges is called only when at least one global was set, so a second start
                // with both values present writes nothing.
                if (saveChanges)
                {
                    uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Skip vss if file exists
        /// </summary>
        private void SetVssOverride()
        {
            try
            {
                // Only the presence of the override file matters; its content is not read.
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.VssSettingOverridePath))
                {
                    // The flag is only ever set to true here and is never cleared by this method,
                    // so deleting the file takes effect only once the field is reset.
                    skipVssOverride = true;
                }
            }
            catch (Exception ex)
            {
                // A failure while checking the file is logged and the flag keeps whatever value it
                // had.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not set vss setting using override file", ex);
            }
        }

        /// <summary>
        /// Disable dedup default for proxmox if file exists
        /// </summary>
        private void SetDedupDefaultDisableOverride()
        {
            // The method name is looked up once and reused for both trace calls.
            string method = MethodBase.GetCurrentMethod().Name;
            try
            {
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.DedupDefaultDisableOverridePath))
                {
                    // As with the VSS override, only the file's presence sets the flag, and
                    // nothing here sets it back to false.
                    setDedupDefaultDisableOverride = true;
                    logProvider.Trace(method, "Dedup Default set to disabled.");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(method, "Could not set dedup default to disable using override file", ex);
            }
        }

        private void SetupLinkToCmc()
        {
            // The provider is cached in the mspProvider field before subscribing. Each call adds
            // another pair of handlers, so calling this twice would deliver every MSP event twice.
            mspProvider = providerFactory.MspProvider;

            // MSP Has something to tell us, do something
            mspProvider.MspEventHandler += MspEvent;
            mspProvider.OnRefreshOffsiteLocationDetails += OnRefreshOffsiteLocationDetails;
        }

        private void InitialiseTimers()
        {
            // The first tick fires after 30 seconds and then every 30 seconds; the subscription is
            // kept in a field so it can be disposed later.
            localhostAuthTokenUpdateTimer = Observable
                .Timer(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30))
                .Subscribe(SetBackupAgentAuthTokenTick);

            InitialiseReplicationTimer();

            InitialiseAgentBackupDataCleanupTimer();

            // AutoReset true makes the timer fire again every period. The interval works out to 24
            // × 60 × 60 × 1000 = 86,400,000 ms.
            onceAdayTimer = new System.Timers.Timer
            {
                AutoReset = true, // allow the timer to be restarted
                Enabled = false,
                Interval = 24d * 60 * 60 * 1000, // 24 hours!! interval in milliseconds
            };

            onceAdayTimer.Elapsed += OnceAdayTimer_Elapsed;
            // Start enables the timer despite Enabled = false above. The first Elapsed comes a
            // full 24 hours after start, not at start-up.
            onceAdayTimer.Start();

            InitialiseSubscriptionSyncTimer();
        }
  
        /// <summary>
        /// Runs the daily checks one after another on the timer thread. Nothing here catches
        /// exceptions, so a throw in one check skips the later ones for that day.
        /// </summary>
        private void OnceAdayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckForBlacklistLicenseKeys();
            CheckSmaStatus();
            HandleLicenseActivations();
            HandleCheckForUpdates(false);
            CheckAllowedOsVersions();
            DiscoverUnconfiguredVms();
        }

        /// <summary>
        /// Initialises the timers required for subscription synchronising.
        /// </summary>
        private void InitialiseSubscriptionSyncTimer()
        {
            try
            {
                // The override value is in milliseconds; when it is null the period falls back to
                // 30 minutes, 1,800,000 ms.
                int subscriptionSyncTimerInterval = overrideProvider.GetOverrides().SubscriptionLicensesSyncTimerOverride.GetValue()
                    ?? (int)TimeSpan.FromMinutes(30d).TotalMilliseconds;

                // The first sync runs 10 minutes after start and then every period. For example,
                // an override of 600000 gives a sync every 10 minutes after the first.
                subscriptionLicensesSyncTimer = Observable.Timer(TimeSpan.FromMinutes(10d), TimeSpan.FromMilliseconds(subscriptionSyncTimerInterval))
                    .Subscribe(SubscriptionLicensesSyncTimerElapsedEvent);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to initalise Subscription Sync Timer", ex);
            }
        }

        /// <summary>
        /// Initialise the timer to handle cleaning up old backup history type data
        /// </summary>
        private void InitialiseAgentBackupDataCleanupTimer()
        {
            try
            {
                // The due time and the period are the same constant, so the first cleanup waits
                // one full interval after start.
                agentBackupDataCleanupTimer = Observable.Timer(
                                                    AgentServiceConstants.CleanupAgentBackupDataInterval,
                                                    AgentServiceConstants.CleanupAgentBackupDataInterval)
                                                .Subscribe(HandleAgentBackupDataCleanupTimer);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to initalise Agent Backup Data Cleanup Timer", ex);
            }
        }

        /// <summary>
        /// The tick count from Observable.Timer is not used.
        /// </summary>
        private void HandleAgentBackupDataCleanupTimer(long count)
        {
            // While the running flag is set, a tick is skipped instead of starting a second
            // cleanup. The finally block clears the flag even after a failure, so later ticks can
            // run again.
            if (!agentBackupDataCleanupTimerRunning)
            {
                agentBackupDataCleanupTimerRunning = true;
                try
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting handle Agent Backup Data Cleanup Timer");

                    // The chart history cleanup returns the ids of jobs it removed. These ids then
                    // drive the error cleanup, so this order is required.
                    List<String> jobIDsToDelete = providerFactory.ChartsProvider.CleanupChartsJobHistory();

                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Removing {jobIDsToDelete.Count} old jobs from error history");

                    providerFactory.ErrorRepositoryProvider.CleanupOldJobErrors(jobIDsToDelete);

                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Handle Agent Backup Data Cleanup Timer complete");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to handle Agent Backup Data Cleanup Timer", ex);
                }
                finally
                {
                    agentBackupDataCleanupTimerRunning = false;
                }
            }
        }

        /// <summary>
        /// Call method to add any default schedules
        /// </summary>
        private void SetupDefaultScheduleGroups()
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Adding default schedules");

                //need a config uow to update config
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                {
                    // The DefaultSchedulesSaved global makes the seeding happen once. It is set in
                    // the same unit of work as the schedules and stored by the same SaveChanges;
                    // if anything throws first, neither is saved and seeding is retried next time.
                    if (!uow.Globals.GetState(Globals.DefaultSchedulesSaved))
                    {
                        List<BackupSchedule> baseSchedules = new List<BackupSchedule>();
                        // Weekday schedule: a weekly backup on Monday to Friday starting at 22:00.
                        BackupSchedule weekdayBackup = new BackupSchedule()
                        {
                            PrimaryDays = new List<DayOfWeek>()
                            {
                                DayOfWeek.Monday,
                                DayOfWeek.Tuesday,
                                DayOfWeek.Wednesday,
                                DayOfWeek.Thursday,
                                DayOfWeek.Friday
                            },
                            ScheduleType = ScheduleType.Weekly,
                            StartTime = new TimeSpan(22, 00, 00),
                            Enabled = true,
                            PrimaryJobType = new JobType()
                            {
                                OperationType = JobOperationType.Backup
                            }
                        };

                        // Weekend schedule: a weekly backup on Saturday and Sunday starting at
                        // 20:00.
                        BackupSchedule weekendBackup = new BackupSchedule()
                        {
                            PrimaryDays = new List<DayOfWeek>()
                            {
                                DayOfWeek.Saturday,
                                DayOfWeek.Sunday
                            },
                            ScheduleType = ScheduleType.Weekly,
                            StartTime = new TimeSpan(20, 00, 00),
                            Enabled = true,
                            PrimaryJobType = new JobType()
                            {
                                OperationType = JobOperationType.Backup
                            }
                        };

                        baseSchedules.Add(weekdayBackup);
                        baseSchedules.Add(weekendBackup);

                        uow.BackupSchedules.Create(baseSchedules);

                        uow.Globals.Set(Globals.DefaultSchedulesSaved, true);

                        uow.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// Setup the VSS repo
        /// </summary>
        private void SetupVssRepo()
        {
            try
            {
                // A schema creation failure is only logged, so start-up continues without it.
                vssRepo.CreateSchema();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// Attempt to auto configure host environment
        /// </summary>
        private void AutoConfigureHostEnvironment()
        {
            try
            {
                // only do the batch jobs on the agent
                HostOperatingSystemType operatingSystemType = providerFactory.AgentEnvironmentProvider.GetOperatingSystem();
                // Only these five Windows Server types take part in auto configuration. Any other
                // type falls through to the trace below, but the AutoConfigureHostEnvironment
                // global is still set afterwards.
                if (operatingSystemType == HostOperatingSystemType.WindowsServer2008R2 ||
                    operatingSystemType == HostOperatingSystemType.WindowsServer2012 ||
                    operatingSystemType == HostOperatingSystemType.WindowsServer2012R2 ||
                    operatingSystemType == HostOperatingSystemType.WindowsServer2016 ||
                    operatingSystemType == HostOperatingSystemType.WindowsServer2019)
                {
                    //get if host has already been created
                    bool alreadyCreated;
                    bool configRestored;

                    // Both flags are read and the unit of work is closed before any branch opens
                    // its own unit of work to write.
                    using (IConfigUow uow = providerFactory.Config.GetConfigUow(true))
                    {
                        alreadyCreated = uow.Globals.GetState(Globals.AlreadyAutoCreatedHost);
                        configRestored = uow.Globals.GetState(Globals.ConfigRestored);

                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            $"AlreadyAutoCreatedHost in Config: {alreadyCreated}");

                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            $"configRestored in Config: {configRestored}");
                    }

                    //if config is restored re-authenticate localhost host(s)
                    if(configRestored)
                    {
                        // The decision to create a host is carried out of the unit of work, so
                        // AutoCreateHost runs only after that unit of work is disposed.
                        bool createLocal = false;
                        using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                        {
                            try
                            {
                                // The VMware fix shares this unit of work, so its updates are
                                // stored by the SaveChanges call below.
                                FixVMwareHostsManagedBy(uow);
                                var restoreLocalHost = uow.Hosts.GetBase(false, true).FirstOrDefault(x => x.HostAddress.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                                    || x.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase));
                                if(restoreLocalHost == null)
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    $"No Local Host has been retrieved. Therefore auto create one.");
                                    createLocal = true;
                                }
                                else
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                        $"The Local Host has been retrieved - Reauthenticating");

                                    //re-authenticate local host
                                    string newToken;
                                    // On success, Authenticate returns a fresh token through the
                                    // out parameter.
                                    ServiceReturn result = Authenticate(restoreLocalHost, out newToken);
                                    if (result.ReturnResult == ServiceReturnResult.Success)
                                    {
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                            $"The Local Host has been reauthenticated");

                                        uow.Hosts.SetAuthenticationToken(restoreLocalHost.ID, newToken);
                                        // ConfigRestored is cleared only after a successful
                                        // reauthentication. A failure leaves it true, so the next
                                        // start tries again.
                                        uow.Globals.Set(Globals.ConfigRestored, false);
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "ConfigRestore set to false");
                                    }
                                    else
                                    {
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                            $"The Local Host could not be authenticated. ReturnResult: {result.ReturnResult}");
                                    }
                                }
                                // This runs in every branch without an exception, so the VMware
                                // fixes are stored even when authentication fails.
                                uow.SaveChanges();
                            }
                            catch (Exception ex)
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "An exception has occured while reauthenticating the hosts", ex);
                            }
                         }
                        // With no local host found, a host is created and ConfigRestored is then
                        // cleared in a new unit of work. If AutoCreateHost throws, the outer catch
                        // runs and the flag stays true.
                        if (createLocal)
                        {
                            AutoCreateHost(operatingSystemType);
                            using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                            {
                                uow.Globals.Set(Globals.ConfigRestored, false);
                                uow.SaveChanges();
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "ConfigRestore set to false");
                            }
                        }
                    }
                    else if(!alreadyCreated)
                    {
                        //auto create host
                        AutoCreateHost(operatingSystemType);

                        //have we got backup agent information yet
                        bool backupAgentsStillNull = false;
                        // Counts the 20-second waits for a backup agent before the first discovery
                        // runs.
                        int backupAgentRetryCount = 0;

                        do
                        {
                            try
                            {
                                using (IConfigUow uow = providerFactory.Config.GetConfigUow(true))
                                {
                                    List<Contracts.Data.Config.BackupAgent> backupAgents = uow.BackupAgents.Get();

                                    // The flag is true only when at least one agent exists and one
                                    // of them is Pending. An empty list, or agents none of which
                                    // are Pending, gives false.
                                    backupAgentsStillNull = backupAgents.Count > 0 && backupAgents.Any(w => w.ConnectionStatus == BackupAgentConnectionStatus.Pending);
                                }
                            }
                            catch (DbException ex)
                            {
                                Tracer.Trace(
                                    "Backup Agent Get Issue Retrying", ex, this,
                                    "AutoConfigureHostEnvironment");
                                // A database error sets the flag to true, which ends the loop at
                                // once without sleeping.
                                backupAgentsStillNull = true;
                            }

                            // Each pass with the flag false sleeps 20 seconds. With five such
                            // passes the loop exits after about 100 seconds of waiting and
                            // discovery goes ahead anyway.
                            if (!backupAgentsStillNull)
                            {
                                backupAgentRetryCount += 1;
                                Tracer.Trace(
                                    $"Sleeping for Backup Agent to switch on before doing first discovery Sleep Count: {backupAgentRetryCount}",
                                    this,
                                    "AutoConfigureHostEnvironment");
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(20));
                            }

                        } while (!backupAgentsStillNull && backupAgentRetryCount < 5);

                        //attempt to discover and auto configure objects
                        SortedList<string, ErrorMessage> errors;
                        // Discovery runs with null as the first argument; the errors it returns
                        // are not used here.
                        providerFactory.VirtualMachineSummaryProvider.DiscoverLiveVirtualMachines(null, out errors, true, true);
                    }
                    else
                    {
                        Tracer.Trace(
                            "Auto Host already created", this,
                            "AutoConfigureHostEnvironment");
                    }
                }
                else
                {
                    Tracer.Trace(
                        "No need to auto create host on this OS", this,
                        "AutoConfigureHostEnvironment");
                }

                using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                {
                    // This global is written under a literal name on every path that doesn't
                    // throw, including unsupported OS types and failed reauthentication; the outer
                    // catch skips it.
                    uow.Globals.Set("AutoConfigureHostEnvironment", true);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Auto Configure issue", ex);
            }
        }

        private void FixVMwareHostsManagedBy(IConfigUow uow)
        {
            // Failures are logged only. Host updates made before the failure remain in the
            // caller's unit of work and are saved by the caller.
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    $"Checking if VMware hosts are managed already.");

                // Candidate agents are those registered under the address "LOCALHOST".
                List<Contracts.Data.Config.BackupAgent> backupAgents = uow.BackupAgents.GetByAddress("LOCALHOST");
                // Only VMware hosts with a null or empty ManagedByBackupAgentId are changed; hosts
                // that already have an agent are left alone.
                foreach (HostBase vmwareHost in uow.Hosts.GetHostDetailsOnly(HostType.VmWare, false, false).Where(vmware => string.IsNullOrEmpty(vmware.ManagedByBackupAgentId)))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Setting Vmware host {vmwareHost.ID} managed by backup agent id.");
                    // Picks the first local agent whose HostOsTypes include the host's OS type.
                    // With no match the id becomes null, and the host is still updated without an
                    // agent.
                    vmwareHost.ManagedByBackupAgentId = backupAgents
                        .Where(vmware => vmware.HostOsTypes.Contains(vmwareHost.HostOperatingSystemType)).FirstOrDefault()?.Id;

                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Vmware host {vmwareHost.ID} managed by backup agent {vmwareHost.ManagedByBackupAgentId}.");

                    // The host is converted with ToHostDei and updated through the caller's unit
                    // of work; this method never calls SaveChanges.
                    uow.Hosts.Update(vmwareHost.ToHostDei());
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Fix VMware Hosts ManagedBy", ex);
            }
        }
    }
}
