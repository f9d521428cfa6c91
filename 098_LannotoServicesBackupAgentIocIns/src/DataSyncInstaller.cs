/*
 * Registers archived job synchronisation and its heartbeat as two singletons. The heartbeat, named
 * JobArchivedSyncHeartbeat, is given JobArchivedSync by name, so both refer to the one sync
 * object. JobArchivedSync draws on the custom-auth proxy helper and connection manager registered
 * by the other installers, and on the configuration database provider. Like the connection
 * manager, it logs through JobHandlerLogProvider.
 */
using Lannoto.Contracts.Interfaces;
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
    /// <summary>
    /// Installs data sync component
    /// </summary>
    public class DataSyncInstaller : IWindsorInstaller
    {
        #region IWindsorInstaller Members

        /// <summary>
        /// Installs <see cref="Lannoto.Providers.Data.Sync.Job.History.JobArchivedSync"/> and it's dependencies
        /// </summary>
        /// <param name="container">The container to install the component</param>
        /// <param name="store">The configuration store</param>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // ConfigurationDatabaseProvider is transient, so this singleton keeps the single
            // provider created for it at first resolution. ArchivedJobProvider and
            // ErrorRepositoryProvider are pinned by name and must be in the container when this
            // component is resolved.
            container.Register(Component.For<IJobArchivedSync>()
                .ImplementedBy<JobArchivedSync>()
                .Named("JobArchivedSync")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobHandlerLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IArchivedJobProvider), "ArchivedJobProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IErrorRepositoryProvider), "ErrorRepositoryProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))

                .LifeStyle.Singleton);

            // Consumers resolving by name must use JobArchivedSyncHeartbeat, not the
            // implementation name JobSyncHeartbeat.
            container.Register(Component.For<IJobSyncHeartbeat>()
                .ImplementedBy<JobSyncHeartbeat>()
                .Named("JobArchivedSyncHeartbeat")
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobHandlerLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IJobArchivedSync), "JobArchivedSync"))
                .LifeStyle.Singleton);
        }

        #endregion IWindsorInstaller Members
    }
}
