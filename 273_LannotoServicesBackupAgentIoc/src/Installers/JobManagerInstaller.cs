/*
 * Wires the job pipeline: singleton JobManager, OperationControllerManager and
 * JobConcurrencyProvider, plus transient JobWorker instances created on demand through a typed
 * factory. JobManager depends on the factory rather than on workers, while each worker depends on
 * JobManager. This lets the manager be constructed before any worker exists, and workers resolved
 * later through the factory each receive the same manager, controller manager and concurrency
 * provider singletons. The manager, controller manager, concurrency provider and workers all log
 * through JobHandlerLogProvider.
 */
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Factories;
using Lannoto.Management.Job.Handler;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class JobManagerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // AsFactory supplies no implementation; the typed factory facility generates one that
            // resolves components from the container when its methods are called, so that facility
            // must be added to the container.
            container.Register(
                      Component.For<IJobWorkerFactory>()
                               .Named("JobWorkerFactory")
                               .AsFactory()
                               .LifeStyle.Singleton
            );

            // OperationControllerManager receives the local Hyper-V host environment provider by
            // name, chosen from the three IHostEnvironmentProvider components, and
            // InstantBootSessionProvider from its own installer.
            container.Register(
              Component.For<IOperationControllerManager>()
                  .ImplementedBy<OperationControllerManager>()
                  .Named("OperationControllerManager")
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.PathBuilders.IControllerLoggerPathBuilder), "ControllerLoggerPathBuilder"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "JobHandlerLogProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Replication.IReplicationDataTransmitterFactory), "ReplicationDataTransmitterFactory"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.IProviderFactory), "ProviderFactory"))
                  .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<Contracts.Interfaces.Cache.IConfigurationUow>), "ConfigurationDatabaseProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.InstantBoot.IInstantBootSessionProvider), "InstantBootSessionProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.ConfigBackup.IConfigBackupFileDownload), "ConfigBackupFileDownload"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HostManagement.IHostEnvironmentProvider), "LocalHyperVHostEnvironmentProvider"))
                  .LifeStyle.Singleton
            );

            // A single concurrency provider is shared by JobManager and every JobWorker, so any
            // state it keeps about running jobs is seen by all of them.
            container.Register(
              Component.For<IJobConcurrencyProvider>()
                  .ImplementedBy<JobConcurrencyProvider>()
                  .Named("JobConcurrencyProvider")
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "JobHandlerLogProvider"))
                  .LifeStyle.Singleton
                );

            // JobManager takes the worker factory, not IJobWorker, and reaches the agent
            // custom-auth service through the named proxy helper; it shares the configuration
            // database, job cache and archived-job sync with the workers.
            container.Register(
                Component.For<IJobManager>()
                    .ImplementedBy<JobManager>()
                    .Named("JobManager")
                    .DependsOn(Dependency.OnComponent(typeof(IOperationControllerManager), "OperationControllerManager"))
                    .DependsOn(Dependency.OnComponent(typeof(IJobConcurrencyProvider), "JobConcurrencyProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<Contracts.Interfaces.Cache.IConfigurationUow>), "ConfigurationDatabaseProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "JobHandlerLogProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HistoryCache.IJobCache), "JobCacheProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(IJobWorkerFactory), "JobWorkerFactory"))
                    .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.DataSync.History.IJobArchivedSync), "JobArchivedSync"))
                    .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Callbacks.ICallbackProvider), "CallbackProvider"))
                    .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Proxy.IProxyHelper<Lannoto.Services.Agent.CustomAuth.Interface.IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                    .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                    .LifeStyle.Singleton
                );

            // Transient, so every resolve, including every call through JobWorkerFactory, builds a
            // new worker. Apart from JobManager itself, ErrorRepositoryProvider is the only
            // dependency workers have that JobManager lacks.
            container.Register(
              Component.For<IJobWorker>()
                  .ImplementedBy<JobWorker>()
                  .Named("JobWorker")
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "JobHandlerLogProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IOperationControllerManager), "OperationControllerManager"))
                  .DependsOn(Dependency.OnComponent(typeof(IJobConcurrencyProvider), "JobConcurrencyProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<Contracts.Interfaces.Cache.IConfigurationUow>), "ConfigurationDatabaseProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IJobManager), "JobManager"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HistoryCache.IJobCache), "JobCacheProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.DataSync.History.IJobArchivedSync), "JobArchivedSync"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.HistoryCache.IErrorRepositoryProvider), "ErrorRepositoryProvider"))
                  .LifeStyle.Transient
                );
        }
    }
}
