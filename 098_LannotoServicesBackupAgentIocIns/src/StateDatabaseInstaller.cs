/*
 * Wires the agent's state store as a chain. The transient database provider gets the context
 * factory, each context built by that factory gets the unit-of-work factory, and each unit of work
 * gets the one singleton StateDatabase. Both factories come from AsFactory, so calling them
 * resolves a new transient component from the container instead of running a hand-written class.
 * VirtualMachineStates is also transient and shares that same StateDatabase, so every unit of work
 * and state reader created here works against one instance.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Scheduler.Repositories;
using Lannoto.Management.Scheduler.Cache;
using Lannoto.Management.Scheduler.Cache.Repositories;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class StateDatabaseInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The factory is a singleton but its products are not: IStateUow is registered
            // transient, so each call yields a new StateUow.
            container.Register(
               Component.For<IBasicFactory<IStateUow>>()
                   .AsFactory()
                   .Named("StateUowFactory")
                   .LifeStyle.Singleton
               );

            container.Register(
                Component.For<IBasicFactory<IContext<IStateUow>>>()
                    .AsFactory()
                    .Named("ContextStateFactory")
                    .LifeStyle.Singleton
                );

            container.Register(
                Component.For<IStateDatabase>()
                    .ImplementedBy<StateDatabase>()
                    .Named("StateDatabase")
                    .LifeStyle.Singleton
                );

            container.Register(
                Component.For<IVirtualMachineStates>()
                    .ImplementedBy<VirtualMachineStates>()
                    .DependsOn(Dependency.OnComponent(typeof(IStateDatabase), "StateDatabase"))
                    .LifeStyle.Transient
                );

            container.Register(
               Component.For<IStateUow>()
                   .ImplementedBy<StateUow>()
                   .DependsOn(Dependency.OnComponent(typeof(IStateDatabase), "StateDatabase"))
                   .Named("StateUow")
                   .LifeStyle.Transient
                );

            container.Register(
                Component.For<IDatabaseProvider<IStateUow>>()
                    .ImplementedBy<StateDatabaseProvider>()
                    .Named("StateDatabaseProvider")
                    .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IContext<IStateUow>>), "ContextStateFactory"))
                    .LifeStyle.Transient
                );

            // StateContext has no explicit name, so Windsor gives it its default name. The context
            // factory finds it by type when asking for IContext<IStateUow>.
            container.Register(
                Component.For<IContext<IStateUow>>()
                    .ImplementedBy<StateContext>()
                    .DependsOn(Dependency.OnComponent(typeof(IBasicFactory<IStateUow>), "StateUowFactory"))
                    .LifeStyle.Transient
                );
        }
    }
}
