/*
 * Wires the job handling core: a generated worker factory, the operation controller manager, the
 * concurrency provider, the job manager and the job worker. All of these are singletons except the
 * worker, which is transient. Each request for a worker yields a new object that shares the
 * singletons. The job manager receives the factory rather than a worker. This lets workers depend
 * on the job manager without a construction cycle, because a worker is built only when the manager
 * later calls the factory, and by then the manager already exists.
 */
using Lannoto.Contracts.Interfaces.Managers;
using Castle.Core;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    /// <summary>
    /// Windsor calls Install once, when this installer is handed to the container. All named
    /// lookups happen later, at resolve time.
    /// </summary>
    public class JobManagerInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Only records registrations. No component is constructed until something resolves it.
        /// </summary>
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // AsFactory has the typed factory facility generate an implementation of
            // IJobWorkerFactory at run time, so that facility must already be added to the
            // container. The generated factory resolves the component matching each method's
            // return type. For a method whose name starts with Get, it resolves the component
            // named by the rest of that name. Method arguments are passed to the constructor by
            // parameter name.
            container.Register(

                Component.For<Lannoto.Contracts.Interfaces.Managers.IJobWorkerFactory>().AsFactory()
                .Named("JobWorkerFactory")
                .LifeStyle.Singleton

                );

            // Gathers what running operations need: controller log paths, a log provider factory,
            // kill list, replication, retention and backup server factories, the provider factory,
            // the configuration database, the working folder base path, instant boot sessions and
            // config backup downloads. IHostEnvironmentProvider is bound to
            // "LocalHyperVHostEnvironmentProvider" by name because three components share that
            // service, so the choice does not depend on registration order. It logs through
            // "JobHandlerLogProvider", the same named logger that the concurrency provider,
            // manager and workers use.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.Controllers.IOperationControllerManager>().ImplementedBy<Lannoto.Management.Job.Handler.OperationControllerManager>()
                    .Named("OperationControllerManager")
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IControllerLoggerPathBuilder),
                                componentKeyOrType: "ControllerLoggerPathBuilder")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                componentKeyOrType: "JobHandlerLogProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProviderFactory),
                                componentKeyOrType: "LogProviderFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList.IKillListServiceFactory),
                                componentKeyOrType: "KillListServiceFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Replication.IReplicationDataTransmitterFactory),
                                componentKeyOrType: "ReplicationDataTransmitterFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention.IRetentionPolicyFactory),
                                componentKeyOrType: "RetentionPolicyFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.IProviderFactory),
                                componentKeyOrType: "ProviderFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Database.IDatabaseProvider<Contracts.Interfaces.Cache.IConfigurationUow>),
                                componentKeyOrType: "ConfigurationDatabaseProvider")
                        )

                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IWorkingFolderBasePathProvider),
                                componentKeyOrType: "WorkingFolderBasePathProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.InstantBoot.IInstantBootSessionProvider),
                                componentKeyOrType: "InstantBootSessionProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.BackupServer.IBackupServerProviderFactory),
                                componentKeyOrType: "BackupServerProviderFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.ConfigBackup.IConfigBackupFileDownload),
                                componentKeyOrType: "ConfigBackupFileDownload")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.HostManagement.IHostEnvironmentProvider),
                                componentKeyOrType: "LocalHyperVHostEnvironmentProvider")
                        )
                        .LifeStyle.Singleton
                );

            // Holds only a logger. As a singleton, it is one object shared by the job manager and
            // every transient worker, so any state it keeps is seen by all of them alike.
            container.Register(

                Component.For<Lannoto.Contracts.Interfaces.Managers.IJobConcurrencyProvider>().ImplementedBy<Lannoto.Management.Job.Handler.JobConcurrencyProvider>()
                    .Named("JobConcurrencyProvider")
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                componentKeyOrType: "JobHandlerLogProvider")
                        )
                        .LifeStyle.Singleton
                );

            // Takes the configuration and state databases, archived job storage and sync,
            // callbacks, connection management, maintenance, the custom auth proxy helper and the
            // "JobWorkerFactory". It shares the same singleton OperationControllerManager and
            // JobConcurrencyProvider instances with every worker. A direct IJobWorker constructor
            // parameter in place of the factory would give this singleton one worker for its whole
            // life, because a transient injected into a singleton is created only once.
            container.Register(

                        Component.For<Lannoto.Contracts.Interfaces.Managers.IJobManager>().ImplementedBy<Lannoto.Management.Job.Handler.JobManager>()
                        .Named("JobManager")
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Controllers.IOperationControllerManager),
                                    componentKeyOrType: "OperationControllerManager")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IJobConcurrencyProvider),
                                    componentKeyOrType: "JobConcurrencyProvider")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Database.IDatabaseProvider<Contracts.Interfaces.Cache.IConfigurationUow>),
                                    componentKeyOrType: "ConfigurationDatabaseProvider")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Database.IDatabaseProvider<Contracts.Interfaces.Cache.IStateUow>),
                                    componentKeyOrType: "StateDatabaseProvider")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                    componentKeyOrType: "JobHandlerLogProvider")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.HistoryCache.IArchivedJobProvider),
                                    componentKeyOrType: "ArchivedJobProvider")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IJobWorkerFactory),
                                    componentKeyOrType: "JobWorkerFactory")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.DataSync.History.IJobArchivedSync),
                                    componentKeyOrType: "JobArchivedSync")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Callbacks.ICallbackProvider),
                                    componentKeyOrType: "CallbackProvider")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Proxy.IProxyHelper<Lannoto.Services.Agent.CustomAuth.Interface.IAgentCustomAuthService>),
                                    componentKeyOrType: "AgentCustomAuthProxyHelper")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IConnectionManager),
                                    componentKeyOrType: "ConnectionManager")
                            )
                        .DependsOn(
                                Dependency.OnComponent(
                                    dependencyType: typeof(Lannoto.Contracts.Interfaces.Maintenance.IBackupAgentMaintenanceProvider),
                                    componentKeyOrType: "BackupAgentMaintenanceProvider")
                            )
                        .LifeStyle.Singleton
                    );

            // Transient, so each resolve, normally through the factory, builds a new worker. The
            // worker depends back on the singleton "JobManager". When the manager's own factory
            // call builds the worker, Windsor hands over the manager that already exists. If a
            // worker were resolved first, Windsor would build the manager first, and the manager
            // asks only for the factory, so no cycle arises either way. Windsor tracks transient
            // instances that need decommissioning, such as disposable ones, until they are
            // released through the factory or the container.
            container.Register(

                Component.For<Lannoto.Contracts.Interfaces.Managers.IJobWorker>().ImplementedBy<Lannoto.Management.Job.Handler.JobWorker>()
                    .Named("JobWorker")
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Logging.ILogProvider),
                                componentKeyOrType: "JobHandlerLogProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Controllers.IOperationControllerManager),
                                componentKeyOrType: "OperationControllerManager")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IJobConcurrencyProvider),
                                componentKeyOrType: "JobConcurrencyProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Database.IDatabaseProvider<Contracts.Interfaces.Cache.IConfigurationUow>),
                                componentKeyOrType: "ConfigurationDatabaseProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Database.IDatabaseProvider<Contracts.Interfaces.Cache.IStateUow>),
                                componentKeyOrType: "StateDatabaseProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Managers.IJobManager),
                                componentKeyOrType: "JobManager")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Scheduler.IScheduleSearcher),
                                componentKeyOrType: "ScheduleSearcher")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.HistoryCache.IArchivedJobProvider),
                                componentKeyOrType: "ArchivedJobProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.VSS.Cache.IVssManager),
                                componentKeyOrType: "VssManager")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DataSync.History.IJobArchivedSync),
                                componentKeyOrType: "JobArchivedSync")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.HistoryCache.IErrorRepositoryProvider),
                                componentKeyOrType: "ErrorRepositoryProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.IProviderFactory),
                                componentKeyOrType: "ProviderFactory")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Maintenance.IBackupAgentMaintenanceProvider),
                                componentKeyOrType: "BackupAgentMaintenanceProvider")
                        )
                    .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IDedupServiceAdminTokens),
                                componentKeyOrType: "DedupServiceAdminTokens")
                        )
                    .LifeStyle.Transient

                );
        }
    }
}
