/*
 * Registers the job scheduler and its schedule searcher as container singletons, and binds each
 * constructor dependency of the scheduler to one named component instead of letting Windsor choose
 * by type. Windsor resolves both registrations lazily. So every name listed here only has to exist
 * in the container when IJobScheduler is first resolved, not when Install runs.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Management.Scheduler.Handler;
using Lannoto.Services.BackupAgent.Ioc.Helpers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class JobSchedulerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Several ILogProvider and IDatabaseProvider components share a service type, so the
            // names pick the exact instance, and a misspelled name fails at resolution rather than
            // here. The serviceName value goes to the constructor parameter with that name.
            container.Register(Component
                .For<IJobScheduler>()
                .ImplementedBy<JobScheduler>()
                .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IConfigurationUow>), "ConfigurationDatabaseProvider"))
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobSchedulerLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IStateUow>), "StateDatabaseProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IScheduleSearcher), "ScheduleSearcher"))
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(IServiceCredentialManagement), "ServiceCredentialManagement"))
                .DependsOn(Dependency.OnComponent(typeof(ISnapshotQueue), "SnapshotQueueWcf"))
                .DependsOn(Dependency.OnValue("serviceName", BackupAgentStartupHelper.BackupAgentServiceName))
                .LifeStyle.Singleton);

            // Registered after the scheduler that depends on it, but resolution is lazy, so the
            // order of these two calls does not matter.
            container.Register(Component
            .For<IScheduleSearcher>()
            .ImplementedBy<ScheduleSearcher>()
            .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobSchedulerLogProvider"))
            .Named("ScheduleSearcher")
            .LifeStyle.Singleton);
        }
    }
}
