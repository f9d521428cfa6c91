/*
 * Builds the agent service and prepares its first run. It stores the providers it gets from the
 * factory and subscribes to their events. Before the shared config provider is used, it creates
 * the config database schema. It then seeds persistent state: registry identifiers, default
 * notification, schedule and update-check rows, and on Windows hosts the auto-registered local
 * Hyper-V host with trial licences. Last, it starts four repeating timers. Inner try blocks log
 * and skip failing optional steps. Any other exception is logged by the outer catch, and the
 * constructor still returns an instance with initialised left unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Properties;
using System.Diagnostics;
using System.Reflection;
using Lannoto.Contracts.Data.Backup;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Vmware;
using System.Diagnostics.Contracts;
using Lannoto.Contracts.Data.Archiving;
using Lannoto.Contracts.Data.ItemLevelRestore;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Managers;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.ErrorReport.DataModel;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Agent.Interface;
using Lannoto.Base.Security.Certificates;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Connectivity;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Data.DatabaseDrivers.Sqlite;
using Lannoto.Contracts.Data.Agent;
using Lannoto.Contracts.Data.Archiving2;
using Lannoto.Contracts.Data.BackupServer;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Hosts;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.ServiceImplementation.Helpers;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Management;
using Lannoto.Base.Utilities.Registry;
using Lannoto.Base.Signing;
using Lannoto.Contracts.Data.DataTransfer;
using System.Timers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Instant;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Queues;
using Lannoto.Contracts.Data.VmSummary;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Globals = Lannoto.Resources.Strings.Globals;
using Misc = Lannoto.Base.Misc;
using Path = Lannoto.Base.IO.Paths;
using Host = Lannoto.Contracts.Data.Config.Host;
using Timer = System.Timers.Timer;
using Lannoto.Contracts.Data.Agent.Charts;
using Lannoto.Contracts.Data.BackupData.Charts;
using Lannoto.Contracts.Data.DataTransfer.Charts;
using Lannoto.Contracts.Data.Jobs.Charts;
using Lannoto.Contracts.Data.ErrorReport.Charts;
using System.Globalization;
using Lannoto.Contracts.Interfaces.DeviceManager;
using System.Net;

namespace Lannoto.Agent.ServiceImplementation
{
    /// <summary>
    /// The main implementation of the Agent Service
    /// </summary>
    public partial class AgentService : IAgentService
    {
        #region Constructor

        /// <summary>
        /// Creates an instance of the Agent Service
        /// </summary>
        public AgentService(IProviderFactory providerFactory,
            ILogProvider logProvider)
        {
            
            // A null log provider becomes a blank one. This runs before the outer try, so every
            // later Trace call, including the one in the outer catch, has a provider to use.
            if (logProvider == null)
                logProvider = new BlankLogProvider();

            this.logProvider = logProvider;

            // Each step below that can fail on its own has its own try and catch that logs and
            // moves on. An exception outside those blocks jumps to the outer catch at the end,
            // which skips every remaining step, including setting initialised.
            try
            {
                // vddkLogPath and vddkError are filled by the VDDK step further down; vddkError
                // receives its error code by ref.
                string vddkLogPath = null;
                string vddkError = null;
                // A single license value is shared by every trial-key iteration below; each
                // GenerateTrialKey call overwrites it by ref before it is stored.
                LicenseDetails license = default(LicenseDetails);

                // This throw sits inside the outer try, so the outer catch logs it and the caller
                // gets an object whose providers are all unset, not an exception.
                if (providerFactory == null)
                    throw new ArgumentNullException("providerFactory");

                this.providerFactory = providerFactory;

                // Sessions are kept in a SortedList keyed by string. Ordinal-style ordering and
                // key uniqueness follow from SortedList, so adding a duplicate key would throw.
                sessionList = new SortedList<string, AgentServiceSessionData>();

                // The version is read once here; it goes into the startup banner and into every
                // licence activation call made by this constructor.
                agentProductVersion = providerFactory.ProductVersion;

                // The banner lines bracket the assembly version and the service protocol version,
                // so each service start is easy to find in the trace.
                logProvider.Trace("STARTUP: ", "***********************************************");

                logProvider.Trace("STARTUP: ", "");

                logProvider.Trace("STARTUP: ", "");

                logProvider.Trace("ASSEMBLY VERSION: ", agentProductVersion);

                logProvider.Trace("SERVICE PROTOCOL VERSION: ", AgentServiceConnectionDetails.AgentProtocolVersion);

                logProvider.Trace("STARTUP: ", "");

                logProvider.Trace("STARTUP: ", "");

                logProvider.Trace("STARTUP: ", "***********************************************");


                //Ensure the config database is working
                IDatabase databaseCheck = providerFactory.GetIDatabaseInstance();

                // The connection points at the config database file in the profile folder, with
                // foreign key support off and an empty password. The same details object is given
                // to both the definition builder and the provider.
                ConnectionStringDetails connectionDetails = new ConnectionStringDetails
                {
                    DataSource = providerFactory.ProfileFolderProvider.ConfigDatabasePath,
                    ForeignKeySupport = false,
                    Password = ""
                };

                // A throwaway ConfigProvider on a fresh database instance is built only to run
                // schema creation, separate from the factory's shared Config provider.
                IConfigProvider configProviderCheck = new ConfigProvider(databaseCheck,
                                                                          new DataDefinitionBuilder(
                                                                               databaseCheck,
                                                                               connectionDetails
                                                                               ),
                                                                               connectionDetails
                                                                               );

                // This must run before configProvider is assigned and before any unit of work
                // below, because every later step reads or writes config tables through
                // providerFactory.Config.
                configProviderCheck.CreateConfigSchema();

                //Now we can use the config database without needing to worry about locking.

                    
                configProvider = providerFactory.Config;
                

                // The job manager gets the same log provider, which may be the blank substitute
                // from above.
                JobManager = providerFactory.GetIJobManagerInstance(logProvider);

                EmailProvider = providerFactory.EmailProvider;

                NotificationProvider = providerFactory.NotificationProvider;

                ArchivedJobProvider = providerFactory.ArchivedJobProvider;

                ArchivedJobProvider2 = providerFactory.ArchivedJobProvider2;

                ErrorRepositoryProvider2 = providerFactory.ErrorRepositoryProvider2;

                SuccessfulSandboxRestoreProvider = providerFactory.SuccessfulSandboxRestoreProvider;

                VirtualMachineSummaryProvider = providerFactory.VirtualMachineSummaryProvider;
                
                // The handler stays attached for the life of the service, so summary updates reach
                // the MSP handler from here on.
                VirtualMachineSummaryProvider.UpdateMspEventHandler += VirtualMachineSummaryProviderUpdateMspEventHandler;

                ErrorRepositoryProvider = providerFactory.GetIErrorRepositoryProviderInstance();

                jobScheduler = providerFactory.JobScheduler;

                // The schedule-trigger handler is attached before ReloadDetailsFromConfig runs
                // further down.
                jobScheduler.ScheduleTriggeredHandler += ScheduleTriggred;

                splaManager = providerFactory.SplaManager;

                scheduleSearcher = providerFactory.ScheduleSearcher;

                sandboxRestoreManager = providerFactory.SandboxRestoreManager;

                allowedUsersManager = providerFactory.GetIAllowedUsersManagerInstance();

                subAgentInstallerProvider = providerFactory.SubAgentInstallerProvider;

                // All three installer events are wired before any other code in this constructor
                // can start an install.
                subAgentInstallerProvider.InstallCompletedHandler += SubAgentInstallCompleted;

                subAgentInstallerProvider.UninstallCompletedHandler += SubAgentUninstallCompleted;

                subAgentInstallerProvider.InstallProgressChangedHandler += SubAgentProgressChanged;

                // The VMware and remote Hyper-V environment providers get the log provider. The
                // local Hyper-V provider is used below to discover the local host and its cluster.
                vmwareHostEnvironmentProvider = providerFactory.GetVmwareHostEnvironmentProvider(logProvider);

                hyperVRemoteHostEnvironmentProvider = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider);

                hyperVLocalHostEnvironmentProvider = providerFactory.GetHyperVLocalHostEnvironmentProvider();

                // This configuration object is only initialised in the VDDK step below; until then
                // it is just the factory's instance.
                vmwareBackupConfiguration = providerFactory.GetVmwareConfigurationProvider();

                chartsProvider = providerFactory.ChartsProvider;

                // The download id is read from the registry first. If it is empty, it falls back
                // to SetupData.dat in the installers folder and writes that value back. So the
                // file is read only while the registry value is missing, and a later start finds
                // it in the registry.
                try
                {
                    downloadId = RegistryUtilities.GetHklmRegistryKey(@"SOFTWARE\Lannoto\LannotoBackup\AgentDetails", "agentSrcId", this.logProvider);

                    if (string.IsNullOrEmpty(downloadId))
                    {
                        string setupDataFilePath = Path.Combine(providerFactory.ProfileFolderProvider.InstallersFolder,"SetupData.dat");

                        if (FileOp.Exists(setupDataFilePath))
                        {
                            downloadId = TextWriter.ReadAllText(setupDataFilePath);
                            RegistryUtilities.SetHklmRegistryKey(@"SOFTWARE\Lannoto\LannotoBackup\AgentDetails", "agentSrcId", downloadId, this.logProvider);
                        }
                    }
                    
                    // This runs even when both sources were empty, so the licensing provider may
                    // receive a null or empty id. Any exception here is only logged.
                    providerFactory.LicensingProvider.DownloadId = downloadId;
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Error while initialising agentId"), ex);
                }

                // The hardware id persists in the registry. On a fresh install the value is empty,
                // so a new GUID is generated, stored, and announced with a Create activation. On
                // the next start the GUID is found, and no activation is sent from here.
                try
                {
                    hardwareId = RegistryUtilities.GetHklmRegistryKey(@"SOFTWARE\Lannoto\LannotoBackup\AgentDetails", "agentId", this.logProvider);

                    if (string.IsNullOrEmpty(hardwareId))
                    {
                        hardwareId = Guid.NewGuid().ToString();

                        RegistryUtilities.SetHklmRegistryKey(@"SOFTWARE\Lannoto\LannotoBackup\AgentDetails", "agentId", hardwareId, this.logProvider);

                        // This uses downloadId, so the download id block above has to run first;
                        // otherwise the activation would carry a null id.
                        providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.Create,
                            downloadId, 3, agentProductVersion,
                            "", hardwareId, "AHB");
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Error while initialising agentId"), ex);
                }

                try
                {
                    // The first character of the timestamp extension is dropped before ".log" is
                    // appended, so each start writes its own log file when timestamps differ.
                    string fileName = providerFactory.PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1) + ".log";

                    // The log goes into a VddkLog folder beside the normal log folder, named
                    // Vddk-<timestamp>.log.
                    vddkLogPath = System.IO.Path.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "VddkLog");

                    vddkLogPath = Path.Combine(vddkLogPath, "Vddk-" + fileName);

                    // The folder is created before Initialise receives the path, in case the
                    // library cannot create missing folders.
                    if (!FolderOp.Exists(Path.GetDirectoryName(vddkLogPath)))
                        FolderOp.Create(Path.GetDirectoryName(vddkLogPath));

                    // Failure shows up in two ways. A false return with a code in vddkError is
                    // traced. An exception goes to the catch below. Neither stops startup.
                    bool vddkInitialised = vmwareBackupConfiguration.Initialise(vddkLogPath, ref vddkError);

                    if (!vddkInitialised)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Could not initialise VDDK. Error Code: {0}", vddkError));
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Error while initialising VDDK"), ex);
                }
                
                try
                {
                    // The settings are read in a read-only unit of work. Only when none exist is a
                    // separate writable unit of work opened to add the default, so settings a user
                    // changed are never overwritten on restart.
                    using(var context = configProvider.DbContext)
                    {
                        IEnumerable<NotificationSetting> notificationSettings;

                        using (IConfigUow uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            notificationSettings = uow.NotificationSettings.Get();
                        }

                        // A null result and an empty one are both treated as having no settings.
                        if (notificationSettings == null || (!notificationSettings.Any()))
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Enabling EventLog Notifications by default"));
                            using (IConfigUow newUow = context.CreateUnitOfWork())
                            {
                                newUow.NotificationSettings.Create(new NotificationSetting
                                {
                                    NotificationType = NotificationType.EventLog,
                                    NotifySuccess = true,
                                    NotifyWarnings = true,
                                    NotifyFailure = true,
                                    NotifyRestoreSuccess = true,
                                    NotifyRestoreFailure = true,
                                    NotificationServers = new List<NotificationServer>() { new EventLogNotificationServer() { HostAddress = "LOCALHOST", HostCredential = new Contracts.Data.Config.NetworkCredential() } }
                                });
                                // The default is an EventLog setting on LOCALHOST with every
                                // success, warning, failure and restore flag on. It is saved in
                                // one call.
                                newUow.SaveChanges();
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Failed to enable EventLog Notifications by default"), ex);
                }

                try
                {
                    // Notifications are enabled after the seeding step, and a failure here is only
                    // logged.
                    providerFactory.NotificationProvider.EnableNotifications();
                }
                catch(Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Failed to enable Notifications"), ex);
                }

                // Only Windows client, Windows server and Hyper-V Server systems take the
                // auto-host path; every other OS value goes to the final else.
                var operatingSystem = providerFactory.AgentEnvironmentProvider.GetOperatingSystem();

                if (operatingSystem == HostOperatingSystemType.WindowsClient ||
                    operatingSystem == HostOperatingSystemType.WindowsServer ||
                    operatingSystem == HostOperatingSystemType.HyperVServer)
                {
                    // Both flags come from one read-only unit of work, and both are traced before
                    // any decision is made.
                    bool autoHostCreated, configRestored;

                    using (var context = providerFactory.Config.DbContext)
                    using (IConfigUow unitOfWork = context.CreateUnitOfWork(true))
                    {
                        autoHostCreated = unitOfWork.Globals.GetState(Resources.Strings.Globals.AlreadyAutoCreatedHost);
                        configRestored = unitOfWork.Globals.GetState(Resources.Strings.Globals.ConfigRestored);
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("AlreadyAutoCreatedHost in Config: {0}", autoHostCreated));
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("configRestored in Config: {0}", configRestored));
                    }

                    // A restored config takes precedence over auto-creation: the stored local host
                    // is reauthenticated instead of a new one being created, even when
                    // autoHostCreated is false.
                    if (configRestored)
                    {
                        using (var context = providerFactory.Config.DbContext)
                        using (IConfigUow unitOfWork = context.CreateUnitOfWork())
                        {
                            try
                            {
                                var host = unitOfWork.Hosts.Get(HostType.HyperVHost, false).FirstOrDefault(x => x.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || x.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase));

                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The Local Host has been retrieved - Reauthenticating");

                                string token;
                                // Authenticate returns a result code and gives back a fresh token
                                // through its out parameter.
                                var result = Authenticate(host, out token);

                                if (result.ReturnResult == AgentServiceReturnResult.OK)
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The Local Host has been reauthenticated");

                                    // The new token and the cleared ConfigRestored flag are saved
                                    // together by one SaveChanges. If authentication fails, the
                                    // flag stays true, so the next start tries again.
                                    unitOfWork.Hosts.SetAuthenticationToken(host.ID, token);
                                    
                                    // So we don't reauthenticate unnecessarily in the future
                                    unitOfWork.Globals.Set(Resources.Strings.Globals.ConfigRestored, false);

                                    unitOfWork.SaveChanges();

                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "ConfigRestore set to false");
                                }
                                else
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("The Local Host could not be authenticated. ReturnResult: {0}", result.ReturnResult));
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception here is logged and ConfigRestored stays set, so the
                                // reauthentication is retried on the next service start.
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "An exception has occured while reauthenticating the hosts", ex);
                            }
                        }
                    }
                    else if (!autoHostCreated)
                    {
                        // The in-progress flag is saved before discovery begins. It is deleted
                        // only after hosts are saved successfully, so a failed or interrupted
                        // creation leaves it set in the config.
                        using (var context = providerFactory.Config.DbContext)
                        using (IConfigUow unitOfWork = context.CreateUnitOfWork())
                        {
                            unitOfWork.Globals.Set(Globals.AutoHostCreationInProgress, true);
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saved Auto Host Creation Progress in ConfigDB");

                            unitOfWork.SaveChanges();
                        }

                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Auto Host not yet created");

                        // The same single-port list instance is given as HostPorts to every host
                        // object built below, both cluster nodes and the local host.
                        List<int> ports = new List<int> { 35108 };

                        bool auto = true;
                        Host localHost = null;
                        HostCluster cluster = null;

                        try
                        {
                            // If GetHost throws, auto becomes false and localHost stays null. The
                            // cluster lookup and the whole creation block are then skipped without
                            // further tracing.
                            localHost = hyperVLocalHostEnvironmentProvider.GetHost("LOCALHOST", ports.First().ToString(CultureInfo.InvariantCulture));
                        }
                        catch (Exception ex)
                        {
                            auto = false;

                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("Agent is not running on HyperV host"), ex);
                        }

                        if (auto)
                        {
                            try
                            {
                                // If the cluster lookup throws, the host is treated as standalone;
                                // cluster stays null, and only the local host can be added.
                                cluster = hyperVLocalHostEnvironmentProvider.GetCluster(localHost);
                            }
                            catch (Exception ex)
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("Host is not in a cluster"), ex);
                            }
                        }

                        // Other cluster nodes are added first; the local host is appended last and
                        // only after it authenticates.
                        var hostsToAdd = new List<HostDei>();

                        // Only a successful local-host authentication sets this to true. Cluster
                        // nodes gathered without that success are never saved.
                        bool clusterNodesAdded = false;

                        if (localHost != null)
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Host is not null");

                            // A cluster counts only when it exists, has a name and has at least
                            // one host. The same three-part test is repeated as inCluster when
                            // saving.
                            if (cluster != null && !string.IsNullOrEmpty(cluster.ClusterName) && cluster.Hosts.Any())
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Cluster is not null and it contains hosts");

                                foreach (var hostInCluster in cluster.Hosts)
                                {
                                    // The local node is found by a case-insensitive name match and
                                    // skipped here, because it is added separately with a token
                                    // and the LOCALHOST address.
                                    if (hostInCluster.HostName.Equals(localHost.HostName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Host ({0}) in cluster is localhost - Skip", localHost.HostName));
                                        continue;
                                    }

                                    // Cluster nodes are saved with their discovered address and no
                                    // authentication token; their label is their host name.
                                    var hostDei = new HostDei
                                    {
                                        Id = hostInCluster.ID,
                                        HostName = hostInCluster.HostName,
                                        AutoBackupAllVms = hostInCluster.AutoBackupAllVms,
                                        ClusterId = hostInCluster.ClusterId,
                                        HostLabel = hostInCluster.HostName,
                                        HostPorts = ports,
                                        HostAddress = hostInCluster.HostAddress,
                                        HostType = hostInCluster.HostType
                                    };

                                    hostsToAdd.Add(hostDei);
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Added Host ({0}) to the list", hostDei.HostName));
                                }
                            }

                            // Example: if every attempt fails, there are ten attempts with a
                            // 12-second sleep after each of the first nine. That blocks the
                            // constructor for about 108 seconds of sleeping before it gives up.
                            for (int x = 0; x < 10; x++) // Attempts to authenticate host will occur a maximum of 10 times, with a delay between attempts.
                            {
                                try
                                {
                                    string clientCredentialHash;
                                    var result = Authenticate(localHost, out clientCredentialHash);

                                    if (result.ReturnResult == AgentServiceReturnResult.OK)
                                    {
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Host ({0}) authenticated.", localHost.HostName));

                                        // The local host is saved with the literal LOCALHOST
                                        // address, not its discovered one. That is the same value
                                        // the restored-config path looks for on later starts.
                                        var hostDei = new HostDei
                                        {
                                            Id = localHost.ID,
                                            HostName = localHost.HostName,
                                            AutoBackupAllVms = localHost.AutoBackupAllVms,
                                            AuthenticationToken = clientCredentialHash,
                                            ClusterId = localHost.ClusterId,
                                            HostLabel = localHost.HostName,
                                            HostPorts = ports,
                                            HostAddress = "LOCALHOST",
                                            HostType = localHost.HostType,
                                        };

                                        hostsToAdd.Add(hostDei);
                                        clusterNodesAdded = true;
                                        // The first successful attempt ends the loop, so the local
                                        // host is added to the list only once.
                                        break;
                                    }
                                    else
                                    {
                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("Host ({0}) could not be authenticated after attempt number {1}", localHost.HostName, x+1));
                                        if (x < 9) // We don't sleep on the 10th iteration
                                            Thread.Sleep(12000);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("Localhost authentication failed. Host was not created"), ex);

                                    // Exceptions use the same no-sleep-after-the-tenth rule as
                                    // failed results, so both kinds of failure share the same
                                    // retry timing.
                                    if (x < 9)
                                        Thread.Sleep(12000);
                                }
                            }
                        
                            if (clusterNodesAdded)
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("There are hosts to add"));

                                IEnumerable<HostDei> hostsAdded;

                                using (var context = providerFactory.Config.DbContext)
                                using (IConfigUow unitOfWork = context.CreateUnitOfWork())
                                {
                                    // The cluster test is recomputed because cluster may be
                                    // non-null but nameless or empty. In that case the hosts are
                                    // created without a cluster object.
                                    bool inCluster = cluster != null && !string.IsNullOrEmpty(cluster.ClusterName) && cluster.Hosts.Any();
                                    // A HostClusterDei of type HyperV, with the discovered cluster
                                    // name, is passed only for a real cluster. Otherwise null is
                                    // passed and the second argument becomes true.
                                    hostsAdded = unitOfWork.Hosts.Create(hostsToAdd, !inCluster, true,
                                        inCluster
                                            ? new HostClusterDei
                                              {
                                                  ClusterName = cluster.ClusterName,
                                                  ClusterType = ClusterType.HyperV
                                               }
                                            : null);

                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Host saved in config DB");

                                    // The done flag is set and the in-progress flag is removed in
                                    // the same save. After this, later starts take the "Auto Host
                                    // already created" branch.
                                    unitOfWork.Globals.Set(Globals.AlreadyAutoCreatedHost, true);
                                    unitOfWork.Globals.Delete(Globals.AutoHostCreationInProgress);
                                    unitOfWork.SaveChanges();

                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "AlreadyAutoCreatedHost set to true in config DB");
                                }

                                // Example: on a three-node cluster the list holds two other nodes
                                // plus the local host, so its count of 3 is over 1 and the flag
                                // asking for node credentials is saved. A standalone host gives a
                                // count of 1 and skips this.
                                if (cluster != null && hostsToAdd.Count > 1)
                                {
                                    using (var context = providerFactory.Config.DbContext)
                                    using (var unitOfWork2 = context.CreateUnitOfWork())
                                    {
                                        unitOfWork2.Globals.Set(Globals.RequireClusterNodesCredentials, true);
                                        unitOfWork2.SaveChanges();

                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saved RequireClusterNodesCredentials global variable to config DB");
                                    }
                                }

                                // One try surrounds the whole loop, so an exception for one host
                                // stops trial keys for every host after it in the list.
                                try
                                {
                                    // The loop runs only if Create returned at least one host. It
                                    // walks hostsToAdd and looks up each saved host by the Id set
                                    // on its object before creation.
                                    if (hostsAdded != null && hostsAdded.Any())
                                    {
                                        foreach (var hostDei in hostsToAdd.ToList())
                                        {
                                            if (!string.IsNullOrEmpty(hostDei.Id))
                                            {
                                                using (var context2 = providerFactory.Config.DbContext)
                                                using (IConfigUow unitOfWork2 = context2.CreateUnitOfWork())
                                                {
                                                    var host = unitOfWork2.Hosts.Get(hostDei.Id);

                                                    // A host that already has a licence key id keeps it,
                                                    // which prevents a second trial key on a repeated
                                                    // run.
                                                    if (!string.IsNullOrEmpty(host.LicenseKeyId))
                                                    {
                                                        continue;
                                                    }

                                                    // The trial key, its licence row and the host link
                                                    // are saved together in this host's own unit of
                                                    // work. Then activation is requested with the host
                                                    // type cast to int.
                                                    providerFactory.LicensingProvider.GenerateTrialKey(ref license);

                                                    unitOfWork2.Licenses.Create(license);

                                                    unitOfWork2.Hosts.SetLicense(hostDei.Id, license.LicenseKey);

                                                    unitOfWork2.SaveChanges();

                                                    providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(
                                                        ProductPollingActionType.Create, downloadId, (int)host.HostType, agentProductVersion,
                                                        license.LicenseKey, hardwareId,
                                                        string.IsNullOrEmpty(localHost.HardwareId) ? string.Empty : host.HardwareId);
                                                }
                                            }
                                        }
                                    }


                                }
                                catch (Exception ex)
                                {
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Error activating trial keys", ex);
                                }
                            }
                            else
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "There aren't any hosts to add");
                            }
                            
                        }
                    }
                    else
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Auto Host already created");
                    }
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "No need to auto create host on this OS");
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Adding default schedules");

                using (var context = providerFactory.Config.DbContext)
                {
                    using (IConfigUow unitOfWork = context.CreateUnitOfWork())
                    {
                        // The default schedules are written only while DefaultSchedulesSaved is
                        // unset or false. Setting the flag in the same save stops them from being
                        // added twice.
                        if (!unitOfWork.Globals.GetState(Globals.DefaultSchedulesSaved))
                        {
                            var schedules = new List<BackupSchedule>();

                            //Default schedules for when first run, as well as after the config has been reset
                            var dayTime = new BackupSchedule
                            {
                                PrimaryDays =
                                    new List<DayOfWeek>() {
                                        DayOfWeek.Monday,
                                        DayOfWeek.Tuesday,
                                        DayOfWeek.Wednesday,
                                        DayOfWeek.Thursday,
                                        DayOfWeek.Friday
                                    },
                                ScheduleType = ScheduleType.Weekly,
                                StartTime = new TimeSpan(22, 0, 0),
                                Enabled = true,
                                PrimaryJobType = new JobType
                                {
                                    OperationType = JobOperationType.Backup
                                }
                            };

                            // Saturday and Sunday get a second weekly backup schedule that starts
                            // earlier, at 20:00, and is also enabled.
                            var weekendTime = new BackupSchedule
                            {
                                PrimaryDays =
                                    new List<DayOfWeek>() {
                                        DayOfWeek.Saturday,
                                        DayOfWeek.Sunday
                                    },
                                ScheduleType = ScheduleType.Weekly,
                                StartTime = new TimeSpan(20, 0, 0),
                                Enabled = true,
                                PrimaryJobType = new JobType
                                {
                                    OperationType = JobOperationType.Backup
                                }
                            };

                            schedules.Add(dayTime);
                            schedules.Add(weekendTime);

                            unitOfWork.BackupSchedules.Create(schedules);

                            unitOfWork.Globals.Set(Globals.DefaultSchedulesSaved, true);

                            unitOfWork.SaveChanges();
                        }
                    }

                    try
                    {
                        // The reload runs after the defaults are saved, so a fresh or reset config
                        // loads both default schedules. A failure is logged and startup continues.
                        jobScheduler.ReloadDetailsFromConfig();
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Failed to load backup schedules from config. Job scheduler won't work"), ex);
                    }


                    try
                    {
                        // The V4 profile counts as present only when the folder exists and
                        // contains the master XML file; the folder alone is not enough.
                        if (FolderOp.Exists(providerFactory.ProfileFolderProvider.ProfileFolderParentV4) &&
                            FileOp.Exists(Path.Combine(providerFactory.ProfileFolderProvider.ProfileFolderParentV4,
                                @"LannotoHyperVBackupMaster.xml")))
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "V4 Profile Folder has been detected");

                            using (var context2 = providerFactory.Config.DbContext)
                            using (IConfigUow uow2 = context2.CreateUnitOfWork())
                            {
                                // The global is written as true only when it has no row yet; an
                                // existing row is left as it is.
                                if (uow2.Globals.Get(Globals.V4ProfileFolderDetected) == null)
                                {
                                    uow2.Globals.Set(Globals.V4ProfileFolderDetected, true);
                                    uow2.SaveChanges();

                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "V4ProfileFolderDetected Global has been saved to Config DB");
                                }
                            }
                        }
                        else // If the V4 folder is not present, we need to ensure the global is set to false
                        {
                            using (var context2 = providerFactory.Config.DbContext)
                            using (IConfigUow uow2 = context2.CreateUnitOfWork())
                            {
                                // The global is set to false only when it currently reads true, so
                                // no save happens when nothing changes.
                                if (uow2.Globals.GetState(Globals.V4ProfileFolderDetected))
                                {
                                    uow2.Globals.Set(Globals.V4ProfileFolderDetected, false);
                                    uow2.SaveChanges();

                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "V4ProfileFolderDetected Global has been set to false since V4 Profile folder does no longer exist");
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Failed to detect V4 Profile Folder"), ex);
                    }
                }
                
                mspProvider = providerFactory.MspProvider;
                // MSP events are handled from this point on; the 3-second timer below polls for
                // MSP actions.
                mspProvider.MspEventHandler += MspEvent;

                // Timer is used to check for updates
                var checkForUpdatesTimer = new Timer(300000D) { Enabled = false };  // Set to 5 minutes - Every 5 mins
                // Each timer starts disabled and is then started. System.Timers.Timer repeats by
                // default and raises Elapsed on thread-pool threads, so the first update check
                // fires 300000 ms (5 minutes) after startup.
                checkForUpdatesTimer.Elapsed += CheckForUpdatesTimerElapsedEvent;
                checkForUpdatesTimer.Start();

                // Activates license keys
                var activeLicenseKeysTimer = new Timer(300000D) { Enabled = false };
                // Licence activation runs on its own 5-minute timer, independent of the update
                // check.
                activeLicenseKeysTimer.Elapsed += LicenseActivationsTimerElapsedEvent;
                activeLicenseKeysTimer.Start();

                // Poll Queues Table for MSP actions
                var mspTimer = new Timer(3000D) { Enabled = false };   // Set to 3s - every 3 sec
                // Every 3000 ms the MSP timer fires. If a handler runs longer than that,
                // System.Timers.Timer can raise Elapsed again while the previous call is still
                // running.
                mspTimer.Elapsed += MspActvityTimerElapsedEvent;
                mspTimer.Start();

                // Connectivity to registered remote hosts
                var hostConnectivityTimer = new Timer(300000D) { Enabled = false };  // Set to 5 minutes - Every 5 mins
                // Connectivity to registered hosts is checked every 5 minutes, starting one
                // interval after startup.
                hostConnectivityTimer.Elapsed += HostsConnectivityTimerElapsedEvent;
                hostConnectivityTimer.Start();
                
                //Ensure global ProductUpdate_CheckForFuture row exists
                using (var context = providerFactory.Config.DbContext)
                using (IConfigUow uow = context.CreateUnitOfWork())
                {
                    // Each product-update global is added as true only when its row is missing, so
                    // values that are already stored are kept.
                    var updateCheckGlobal = uow.Globals.Get(Globals.ProductUpdate_CheckForFuture);
                    var updateWaitSevenDaysGlobal = uow.Globals.Get(Globals.ProductUpdate_WaitSevenDays);

                    bool saveChanges = false;

                    if (updateCheckGlobal == null)
                    {
                        uow.Globals.Set(Globals.ProductUpdate_CheckForFuture, true);
                        saveChanges = true;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Check For Future has been set to true");
                    }

                    if (updateWaitSevenDaysGlobal == null)
                    {
                        uow.Globals.Set(Globals.ProductUpdate_WaitSevenDays, true);
                        saveChanges = true;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Wait Seven Days has been set to true");
                    }

                    // SaveChanges runs only when at least one of the two globals was added.
                    if (saveChanges)
                    { 
                        uow.SaveChanges();
                    }
                }
                
                // This runs only if every step inside the outer try completed. Failures swallowed
                // by the inner catches do not stop it.
                initialised = true;

            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller always receives an
                // instance, possibly with initialised unset and some providers missing.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Failed to start AgentService"), ex);
            }
        }

        #endregion

        #region Private Members

        private readonly object cmcLock = new object();

        /// <summary>
        /// The helper map starts empty and uses the default string comparer for its keys, which is
        /// case-sensitive.
        /// </summary>
        private Dictionary<string, IVmwareGuestHelperProvider> activeGuestAgentHelpers =
            new Dictionary<String, IVmwareGuestHelperProvider>();

        private readonly Object upgradeLock = new Object();

        readonly Object progressLock = new Object();

        /// <summary>
        /// This field initialiser runs before the constructor body, so the value is the moment the
        /// service object was created.
        /// </summary>
        DateTime lastRequestedProgressListDate = DateTime.Now;

        /// <summary>
        /// This stays empty when providerFactory is null, because the throw above happens before
        /// ProductVersion is read.
        /// </summary>
        private string agentProductVersion = "";

        #endregion

    }
}
