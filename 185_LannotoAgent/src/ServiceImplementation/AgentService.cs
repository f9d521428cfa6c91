namespace Lannoto.Agent.ServiceImplementation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using WelleRix.Contracts.Dto.Enums.BackupServer;
    using WelleRix.Contracts.Dto.Enums.Common;
    using Lannoto.BackupServer.Provider.Proxy;
    using Lannoto.Agent.Interface;
    using Lannoto.Agent.Interface.Data;
    using Lannoto.Agent.Mappers;
    using Lannoto.Common;
    using Lannoto.Common.Interfaces;
    using Lannoto.Common.Services;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.Callbacks;
    using Lannoto.Contracts.Data.CentralMonitoringConsole;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.ErrorReport;
    using Lannoto.Contracts.Data.FileLevelRestore;
    using Lannoto.Contracts.Data.History;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.JobManagement;
    using Lannoto.Contracts.Data.Progress;
    using Lannoto.Contracts.Interfaces.Callbacks;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Interfaces.Controllers;
    using Lannoto.Contracts.Interfaces.DataTransfer;
    using Lannoto.Contracts.Interfaces.ErrorReport;
    using Lannoto.Contracts.Interfaces.FileLevelRestore;
    using Lannoto.Contracts.Interfaces.History;
    using Lannoto.Contracts.Interfaces.HostManagement;
    using Lannoto.Contracts.Interfaces.Installers;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Managers;
    using Lannoto.Contracts.Interfaces.MspClient;
    using Lannoto.Contracts.Interfaces.Notifications;
    using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
    using Lannoto.Contracts.Interfaces.Scheduling;
    using Lannoto.Contracts.Interfaces.Security;
    using Lannoto.Contracts.Interfaces.Vmware;
    using Lannoto.Contracts.Interfaces.Vss;

    using WelleRix.Contracts.Dto;
    using WelleRix.Contracts.Dto.Devices;

    using System.ServiceModel;
    using System.ServiceProcess;
#if !DEBUG
    using Lannoto.SubAgent.Interface;
    using Lannoto.SubAgent.Proxy;
#endif

    using Lannoto.Providers.Exchange;
    using Lannoto.Base.Attributes;
    using Lannoto.Entities.CentralMonitoringConsole;
    using Lannoto.Agent.Interface.MspLink;
    using Lannoto.Contracts.Data.Auth;

    using HostType = Lannoto.Contracts.Data.Config.HostType;

    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360)]
    public partial class AgentService :
        IAgentService, 
        IAgentBackupOperations, 
        IAgentConfiguration, 
        IAgentConnectionManagement,
        IAgentDriveManagement, 
        IAgentErrorHistory, 
        IAgentFileSystem,
        IAgentHistory, 
        IAgentHostEnvironment, 
        IAgentInstantBoot, 
        IAgentItemLevelRestore,
        IAgentJobManagement, 
        IAgentJobScheduling, 
        IAgentLicensing, 
        IAgentMaintenance, 
        IAgentMigrate,
        IAgentNotifications, 
        IAgentOffsiteCopyOperations, 
        IAgentProgress, 
        IAgentQueries, 
        IAgentRestoreOperations,
        IAgentVirtualMachineSummary, 
        IAgentReports, 
        IAgentCallbacks, 
        IAgentInstallers, 
        IAgentExchangeItemLevelRestore,
        IAgentCharts,
        IAgentCentralMonitoringConsole,
        IAgentErrorReport,
        IAgentMspLink
    {
        #region Consts

        private const short UiActivityPollIntervalSeconds = 3;
        private const short MaxLocalSubAgentRestarts = 5;

        #endregion

        #region Fields

        private List<ProgressContainer> lastRequestedProgressList;
        private bool mspActiveMode;
        private string hardwareId;
        private string downloadId;

        private bool initialised;
        private short localSubAgentRestarts;

        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        private readonly ILogProvider mspLinkLogProvider;

        private readonly SortedList<string, AgentServiceSessionData> sessionList;

        private readonly IConfig configProvider;
        private readonly IJobScheduler jobScheduler;
        public readonly ISplaManager splaManager;

        private readonly IScheduleSearcher scheduleSearcher;

        private readonly ISandboxRestoreManager sandboxRestoreManager;
        private ISubAgentInstallerProvider subAgentInstallerProvider;
        private readonly IAllowedUsersManager allowedUsersManager;
        private IVmwareConfigurationProvider vmwareBackupConfiguration;
        private readonly IHostEnvironmentProvider vmwareHostEnvironmentProvider;
        private readonly IHostEnvironmentProvider hyperVRemoteHostEnvironmentProvider;
        private IHostEnvironmentProvider hyperVLocalHostEnvironmentProvider;

        private readonly IChartsProvider chartsProvider;
        private readonly IMspProvider mspProvider;

        public IArchivedJobProvider ArchivedJobProvider;
        public IArchivedJobProvider2 ArchivedJobProvider2;
        public IErrorRepositoryProvider2 ErrorRepositoryProvider2;
        public ISuccessfulSandboxRestoreProvider SuccessfulSandboxRestoreProvider;
        public IErrorRepositoryProvider ErrorRepositoryProvider;
        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider;
        public IJobManager JobManager;
        public IEmailProvider EmailProvider;
        public INotificationProvider NotificationProvider;
        public IExchangeRestoreProvider ExchangeRestoreProvider;
        public IErrorReportManager ErrorReportManager;

        #endregion

        #region Implementation of IAgentQueries

        public AgentServiceReturn GetPendingCallbacks(string sessionToken, out Dictionary<string, CallbackArgument> callbacks)
        {
            callbacks = new Dictionary<string, CallbackArgument>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.Invalid,
                        new Exception("ALTERR_AGENTSERVICE_188"));

                callbacks = providerFactory.CallbackProvider.GetCallbackArguments();

                return Response.Map(
                    AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.Exception,
                    new Exception("ALTERR_AGENTSERVICE_001", ex));
            }
        }

        public AgentServiceReturn GetPendingCallbacksAndProgress(
            string sessionToken, out Dictionary<string, CallbackArgument> callbacks,
            out List<ProgressContainer> progressList)
        {
            callbacks = new Dictionary<string, CallbackArgument>();
            progressList = new List<ProgressContainer>();

            try
            {
                AgentServiceReturn response = GetPendingCallbacks(sessionToken, out callbacks);
                if (response.ReturnResult != AgentServiceReturnResult.Success)
                    return response;
                return GetProgress(sessionToken, out progressList);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.Exception,
                    new Exception("ALTERR_AGENTSERVICE_002", ex));
            }
        }

        public AgentServiceReturn RetrieveAgentInstance(bool checkBackupLocationsStatus, out CmcInstance cmcInstance)
        {
            lock (cmcLock)
            {
                cmcInstance = new CmcInstance();
                try
                {
                    cmcInstance = providerFactory.CentralMonitoringConsoleProvider.RetrieveAgentInstance(
                        checkBackupLocationsStatus, JobManager);

                    return Response.Map(AgentServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Response.Map(
                        AgentServiceReturnResult.Exception,
                        new Exception("ALTERR_AGENTSERVICE_427", ex));
                }
            }
        }

        public AgentServiceReturn ResetHostReconnectionStatus(string hostId)
        {
            lock (cmcLock)
            {
                try
                {
                    providerFactory.CentralMonitoringConsoleProvider.ResetHostReconnectionStatus(hostId);
                    return Response.Map(AgentServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Response.Map(
                        AgentServiceReturnResult.Exception,
                        new Exception("ALTERR_AGENTSERVICE_436", ex));
                }
            }
        }

        public AgentServiceReturn ConfigGetHosts(string sessionToken, out IEnumerable<Host> hosts,
            bool loadClusterDetails = false, bool checkConnectedLocations = false)
        {
            hosts = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.Invalid,
                        new Exception("ALTERR_AGENTSERVICE_189"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    // resolve if host has locations connected
                    List<BackupLocation> backupLocations = new List<BackupLocation>();
                    List<LocalBackupLocation> localBackupLocations = new List<LocalBackupLocation>();
                    if (checkConnectedLocations)
                    {
                        backupLocations = uow.BackupLocations.Get().ToList();
                        localBackupLocations.AddRange(
                            backupLocations.Where(x => x.LocationType == LocationType.Local).Cast<LocalBackupLocation>());
                    }

                    hosts = uow.Hosts.Get(HostType.HyperV);

                    if (loadClusterDetails)
                    {
                        foreach(Host host in hosts.Where(host => !string.IsNullOrEmpty(host.ClusterId)))
                        {
                            HostCluster cluster = uow.Clusters.Get(host.ClusterId);
                            host.Cluster = new HostCluster
                            {
                                ID = cluster.ID,
                                ClusterAddress = cluster.ClusterAddress,
                                ClusterName = cluster.ClusterName,
                                ClusterType = cluster.ClusterType,
                                ClusterPorts = cluster.ClusterPorts,
                                SsoAddress = cluster.SsoAddress,
                                Credentials = cluster.Credentials
                            };
                        }
                    }
                    if (checkConnectedLocations)
                    {
                        foreach (var host in hosts)
                        {
                            host.HasConnectedLocations = localBackupLocations.Any(x => x.ConnectedToHost != null && x.ConnectedToHost.ID == host.ID);
                        }
                    }
                    

                }
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.Exception,
                    new Exception("ALTERR_AGENTSERVICE_003", ex));
            }
        }

        public AgentServiceReturn ConfigGetHostsByType(string sessionToken, out IEnumerable<Host> hosts, HostType hostType,
           bool loadClusterDetails = false, bool checkConnectedLocations = false)
        {
            hosts = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.Invalid,
                        new Exception("ALTERR_AGENTSERVICE_190"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    hosts = uow.Hosts.Get(hostType);

                    if (loadClusterDetails)
                    {
                        foreach (Host host in hosts.Where(host => !string.IsNullOrEmpty(host.ClusterId)))
                        {
                            HostCluster cluster = uow.Clusters.Get(host.ClusterId);
                            host.Cluster = new HostCluster
                            {
                                ID = cluster.ID,
                                ClusterAddress = cluster.ClusterAddress,
                                ClusterName = cluster.ClusterName,
                                ClusterType = cluster.ClusterType,
                                ClusterPorts = cluster.ClusterPorts,
                                SsoAddress = cluster.SsoAddress,
                                Credentials = cluster.Credentials
                            };
                        }
                    }
                }
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.Exception,
                    new Exception("ALTERR_AGENTSERVICE_004", ex));
            }
        }

        public AgentServiceReturn ConfigGetHostsByNames(string sessionToken, out IEnumerable<Host> hosts,
            List<string> hostNames, bool loadClusterDetails = false, bool checkConnectedLocations = false)
        {
            hosts = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.Invalid,
                        new Exception("ALTERR_AGENTSERVICE_190"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    hosts = uow.Hosts.GetByNames(hostNames);

                    if (loadClusterDetails)
                    {
                        foreach (Host host in hosts.Where(host => !string.IsNullOrEmpty(host.ClusterId)))
                        {
                            HostCluster cluster = uow.Clusters.Get(host.ClusterId, true);
                            host.Cluster = new HostCluster
                            {
                                ID = cluster.ID,
                                ClusterAddress = cluster.ClusterAddress,
                                ClusterName = cluster.ClusterName,
                                ClusterType = cluster.ClusterType,
                                ClusterPorts = cluster.ClusterPorts,
                                SsoAddress = cluster.SsoAddress,
                                Credentials = cluster.Credentials
                            };
                        }
                    }

                }
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.Exception,
                    new Exception("ALTERR_AGENTSERVICE_426", ex));
            }
        }

        public AgentServiceReturn ConfigGetBackupLocationPool(
            string sessionToken, string backupLocationPoolId,
            out BackupLocationPool backupLocationPool,
            bool getSubscriberCount = false)
        {
            backupLocationPool = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.Invalid,
                        new Exception("ALTERR_AGENTSERVICE_191"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    backupLocationPool = uow.BackupLocationPools.Get(backupLocationPoolId);
                    if (getSubscriberCount)
                    {
                        backupLocationPool.SubscriberCount = uow.VirtualMachines.GetVmDetailsOnlyByBackupLocationPoolId(backupLocationPool.ID).Count();
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.Exception,
                    new Exception("ALTERR_AGENTSERVICE_005", ex));
            }
        }

        public AgentServiceReturn ConfigGetBackupLocationPools(
            string sessionToken,
            out IEnumerable<BackupLocationPool> backupLocationPools,
            bool? isPrimary = null,
            bool getSubscriberCount = false)
        {
            backupLocationPools = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.Invalid,
                        new Exception("ALTERR_AGENTSERVICE_192"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    backupLocationPools = uow.BackupLocationPools.Get(isPrimary).ToList();
                    if (getSubscriberCount)
                    {
                        foreach (var backupLocationPool in backupLocationPools)
                        {
                            var subscribers = uow.VirtualMachines.GetVmDetailsOnlyByBackupLocationPoolId(backupLocationPool.ID).ToList();
                            backupLocationPool.SubscriberCount = subscribers.Count();
                            backupLocationPool.Subscribers = subscribers;
                        }
                    }
                }
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.Exception,
                    new Exception("ALTERR_AGENTSERVICE_006", ex));
            }
        }

        #endregion
    }
}
