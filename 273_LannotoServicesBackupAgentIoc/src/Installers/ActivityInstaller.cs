/*
 * Registers the activity-state storage stack and the two singletons that use it, ActivityBroadcast
 * and ActivityProcessor, with a Windsor container. One ActivityStateDatabase singleton is shared
 * by every transient ActivityState, ActivityStateUow and ActivityStateContext. Two typed factories
 * create units of work and contexts on demand. Dependencies are bound by component name, so each
 * name used here must exist in the same container when the component that asks for it is resolved.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Activity;
using Lannoto.Providers.Activity.Cache;
using Lannoto.Providers.Activity.Cache.Repositories;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ActivityInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Only registers; nothing is resolved here, so each named dependency is looked up when a
        /// component is first requested, not at install time.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Factories
            container.Register(
                Component.For<IBasicFactory<IActivityStateUow>>()
                    .Named("ActivityStateConfigurationFactory")
                    .LifeStyle.Singleton
                    .AsFactory());

            // AsFactory needs the TypedFactoryFacility on the container. The facility generates
            // the factory implementation, which hands out components resolved from the container
            // under their own lifestyles.
            container.Register(
                Component.For<IBasicFactory<IContext<IActivityStateUow>>>()
                    .Named("ActivityStateContextConfigurationFactory")
                    .LifeStyle.Singleton
                    .AsFactory());

            // Database
            container.Register(
                Component.For<IActivityStateDatabase>()
                    .ImplementedBy<ActivityStateDatabase>()
                    .Named("ActivityStateDatabase")
                    .LifeStyle.Singleton);

            // Repositories
            container.Register(
                Component.For<IActivityState>()
                    .ImplementedBy<ActivityState>()
                    .DependsOn(Dependency.OnComponent(typeof(IActivityStateDatabase), "ActivityStateDatabase"))
                    .LifeStyle.Transient);

            // UOW
            container.Register(
                Component.For<IActivityStateUow>()
                    .ImplementedBy<ActivityStateUow>()
                    .DependsOn(Dependency.OnComponent(typeof(IActivityStateDatabase), "ActivityStateDatabase"))
                    .Named("ActivityStateUow")
                    .LifeStyle.Transient);

            // The provider gets the context factory and a unit of work from the transient
            // ActivityStateUow registration. Each provider therefore gets a new unit of work, yet
            // all of them reach the one shared ActivityStateDatabase.
            container.Register(
                Component.For<IDatabaseProvider<IActivityStateUow>>()
                    .ImplementedBy<ActivityStateDatabaseProvider>()
                    .Named("ActivityStateDatabaseProvider")
                    .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IContext<IActivityStateUow>>), "ActivityStateContextConfigurationFactory"))
                    .DependsOn(Dependency.OnComponent(typeof(IActivityStateUow), "ActivityStateUow"))
                    .LifeStyle.Transient);

            // Context
            container.Register(
                Component.For<IContext<IActivityStateUow>>()
                    .ImplementedBy<ActivityStateContext>()
                    .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IActivityStateUow>), "ActivityStateConfigurationFactory"))
                    .DependsOn(Dependency.OnComponent(typeof(IActivityStateUow), "ActivityStateUow"))
                    .LifeStyle.Transient);

            // Main
            container.Register(Component.For<IActivityBroadcast>()
                .ImplementedBy<ActivityBroadcast>()
                .Named("ActivityBroadcast")
                .DependsOn(Dependency.OnComponent(typeof(IConnectionManager), "ConnectionManager"))
                .DependsOn(Dependency.OnComponent(typeof(IProxyHelper<IAgentCustomAuthService>), "AgentCustomAuthProxyHelper"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "BackupAgentLogProvider"))
                .LifeStyle.Singleton);

            // ActivityProcessor is a singleton, so the transient ActivityStateDatabaseProvider it
            // depends on is created once and held for the processor's whole lifetime. The
            // transient lifestyle only gives fresh instances to other resolutions.
            container.Register(Component.For<IActivityProcessor>()
                .ImplementedBy<ActivityProcessor>()
                .Named("ActivityProcessor")
                .DependsOn(Dependency.OnComponent(typeof(IActivityBroadcast), "ActivityBroadcast"))
                .DependsOn(Dependency.OnComponent(typeof(IJobManager), "JobManager"))
                .DependsOn(Dependency.OnComponent(typeof(IDatabaseProvider<IActivityStateUow>), "ActivityStateDatabaseProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "BackupAgentLogProvider"))
                .LifeStyle.Singleton);
        }
    }
}
