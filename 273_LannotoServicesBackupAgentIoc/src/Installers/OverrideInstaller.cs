/*
 * Registers override components with Castle Windsor so a singleton provider can get transient
 * override instances through a generated factory. The provider's log and profile-folder
 * dependencies are chosen by component name.
 */
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Providers.Overrides;
using Castle.Core;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class OverrideInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For(typeof(IOverride<>)).ImplementedBy(typeof(Override<>)).Named("Override").LifeStyle.Transient);
            // AsFactory makes Windsor generate this interface's implementation, which needs the
            // typed factory facility added to the container first. Because Override<> is
            // transient, each resolve through the factory builds a new instance.
            container.Register(Component.For<IOverrideFactory>().Named("OverrideFactory").AsFactory().LifeStyle.Singleton);
            container.Register(Component.For<IOverrideProvider>().ImplementedBy<OverrideProvider>().Named("OverrideProvider")
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.Logging.ILogProvider), "OverrideLogProvider"))
                .DependsOn(Dependency.OnComponent(typeof(Contracts.Interfaces.PathBuilders.IProfileFolderProvider), "ProfileFolderProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IOverrideFactory), "OverrideFactory")).LifeStyle.Singleton);
        }
    }
}
