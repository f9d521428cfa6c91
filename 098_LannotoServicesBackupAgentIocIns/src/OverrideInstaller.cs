/*
 * Registers the override machinery: an open generic override type, a typed factory over it, and a
 * singleton provider that uses the factory together with its own log and the profile folder
 * provider.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Overrides;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class OverrideInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Open generic registration: Windsor closes Override<> for each requested IOverride<T>
            // and builds a new instance per resolve, since the lifestyle is transient.
            container.Register(Component.For(typeof(IOverride<>)).ImplementedBy(typeof(Override<>)).Named("Override")
                .LifeStyle.Transient);

            // Generated by the typed factory facility, which must already be on the container; its
            // methods resolve components from the container.
            container.Register(
                Component.For<IOverrideFactory>()
                .AsFactory()
                .Named("OverrideFactory")
                .LifeStyle.Singleton);

            container.Register(Component
                .For<IOverrideProvider>()
                .ImplementedBy<OverrideProvider>()
                .DependsOn(Dependency.OnComponent(typeof(ILogProvider), "OverrideLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IOverrideFactory), "OverrideFactory"))
                .Named("OverrideProvider")
                .LifeStyle.Singleton);
        }
    }
}
