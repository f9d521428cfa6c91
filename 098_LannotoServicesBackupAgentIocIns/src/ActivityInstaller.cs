/*
 * Wires the activity-state storage chain and the activity processing singletons into Windsor. The
 * two AsFactory registrations have no implementation class, so they only work once
 * TypedFactoryFacility has been added to the container, which BackupAgentServiceControl does
 * before installing. One ActivityStateDatabase instance backs every transient ActivityState and
 * unit of work. The transient database provider and context each receive a fresh unit of work plus
 * a named factory. ActivityProcessor sits at the top, taking the broadcaster, the database
 * provider and components named ConnectionManager, JobManager, AgentCustomAuthProxyHelper and
 * BackupAgentLogProvider, which this installer does not register.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Providers.Activity;
using Lannoto.Providers.Activity.Cache;
using Lannoto.Providers.Activity.Cache.Repositories;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ActivityInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Windsor builds a proxy for this interface whose methods resolve IActivityStateUow
            // from the container on each call.
            container.Register(
                Component.For<IBasicFactory<IActivityStateUow>>()
                    .AsFactory()
                    .Named("ActivityStateConfigurationFactory")
                    .LifeStyle.Singleton
            );

            container.Register(Component.For<IBasicFactory<IContext<IActivityStateUow>>>().AsFactory().Named("ActivityStateContextConfigurationFactory").LifeStyle.Singleton);
            // Singleton, so one database object is shared by every ActivityState and
            // ActivityStateUow created below; the explicit name lets those registrations pin it
            // with Dependency.OnComponent.
            container.Register(Component.For<IActivityStateDatabase>().ImplementedBy<ActivityStateDatabase>().Named("ActivityStateDatabase").LifeStyle.Singleton);
            container.Register(Component.For<IActivityState>().ImplementedBy<ActivityState>().DependsOn(Dependency.OnComponent(typeof(IActivityStateDatabase), "ActivityStateDatabase")).LifeStyle.Transient);
            container.Register(Component.For<IActivityStateUow>().ImplementedBy<ActivityStateUow>().DependsOn(Dependency.OnComponent(typeof(IActivityStateDatabase), "ActivityStateDatabase")).Named("ActivityStateUow").LifeStyle.Transient);
            // Transient: each resolution builds a new provider with its own new ActivityStateUow,
            // while the context factory it receives is the shared singleton proxy.
            container.Register(Component.For<IDatabaseProvider<IActivityStateUow>>().ImplementedBy<ActivityStateDatabaseProvider>().Named("ActivityStateDatabaseProvider").DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IContext<IActivityStateUow>>), "ActivityStateContextConfigurationFactory")).DependsOn(Dependency.OnComponent(typeof(IActivityStateUow), "ActivityStateUow")).LifeStyle.Transient);
            container.Register(Component.For<IContext<IActivityStateUow>>().ImplementedBy<ActivityStateContext>().DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IActivityStateUow>), "ActivityStateConfigurationFactory")).DependsOn(Dependency.OnComponent(typeof(IActivityStateUow), "ActivityStateUow")).LifeStyle.Transient);
            
            container.Register(Component.For<IActivityBroadcast>().ImplementedBy<ActivityBroadcast>().Named("ActivityBroadcast").DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager")).DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Proxy.IProxyHelper<Services.Agent.CustomAuth.Interface.IAgentCustomAuthService>), "AgentCustomAuthProxyHelper")).DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider")).LifeStyle.Singleton);
            // Because ActivityProcessor is a singleton, the transient database provider it depends
            // on is created once, when the processor is first resolved, and is kept for the
            // processor's lifetime.
            container.Register(Component.For<IActivityProcessor>().ImplementedBy<ActivityProcessor>().Named("ActivityProcessor").DependsOn(Dependency.OnComponent(typeof(IActivityBroadcast), "ActivityBroadcast")).DependsOn(Dependency.OnComponent(typeof(IJobManager), "JobManager")).DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IActivityStateUow>), "ActivityStateDatabaseProvider")).DependsOn(Dependency.OnComponent(typeof(ILogProvider), "BackupAgentLogProvider")).LifeStyle.Singleton);
        }
    }
}
