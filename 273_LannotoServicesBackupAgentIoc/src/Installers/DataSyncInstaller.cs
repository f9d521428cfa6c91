/*
 * Registers the archived-job synchronizer and a heartbeat that wraps it, both as singletons. The
 * synchronizer draws on the job cache, error repository, custom-auth proxy helper, connection
 * manager and configuration database provider, all pinned by name. The heartbeat is pinned to the
 * synchronizer by its name, so both share one synchronizer instance.
 */
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Data.Sync.Job;
using Lannoto.Providers.Data.Sync.Job.History;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class DataSyncInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // ConfigurationDatabaseProvider is registered as transient. This singleton therefore
            // receives a single provider when it is first resolved and keeps it for as long as the
            // container lives.
            container.Register(Component.For<IJobArchivedSync>().ImplementedBy<JobArchivedSync>()
                .Named("JobArchivedSync")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobHandlerLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IJobCache), "JobCacheProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IErrorRepositoryProvider), "ErrorRepositoryProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))
                .LifeStyle.Singleton);

            // The component name JobArchivedSyncHeartbeat differs from the class name
            // JobSyncHeartbeat, so anything requesting this heartbeat by name must use this
            // string.
            container.Register(Component.For<IJobSyncHeartbeat>().ImplementedBy<JobSyncHeartbeat>().Named("JobArchivedSyncHeartbeat")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobHandlerLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IJobArchivedSync), "JobArchivedSync"))
                .LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
