/*
 * Registers the job scheduler and the schedule searcher it uses, both as singletons logging
 * through JobSchedulerLogProvider.
 */
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Management.Scheduler.Handler;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class JobSchedulerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // JobScheduler has no Named call, so Windsor names it after its implementation type's
            // full name. serviceName is fixed at registration from BackupAgentStartupHelper, while
            // SnapshotQueueWcf and the other named components are matched when the scheduler is
            // resolved.
            container.Register(
                Component.For<IJobScheduler>().ImplementedBy<JobScheduler>()
                  .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<Lannoto.Contracts.Interfaces.Cache.IConfigurationUow>), "ConfigurationDatabaseProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobSchedulerLogProvider"))
                  .DependsOn(Dependency.OnComponent(typeof(IScheduleSearcher), "ScheduleSearcher"))
                  .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                  .DependsOn(Dependency.OnComponent(typeof(Lannoto.Contracts.Interfaces.CredentialManagement.IServiceCredentialManagement), "ServiceCredentialManagement"))
                  .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.VSS.ISnapshotQueue), "SnapshotQueueWcf"))
                  .DependsOn(Dependency.OnValue("serviceName", Lannoto.Services.BackupAgent.Interface.Helpers.BackupAgentStartupHelper.BackupAgentServiceName))
                  .LifeStyle.Singleton
                );
            // ScheduleSearcher is registered after the scheduler that names it; this works because
            // Windsor checks dependencies when a component is resolved, not when it is registered.
            container.Register(
                Component.For<IScheduleSearcher>()
                  .ImplementedBy<ScheduleSearcher>()
                  .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "JobSchedulerLogProvider"))
                  .Named("ScheduleSearcher")
                  .LifeStyle.Singleton
                );
        }
    }
}
