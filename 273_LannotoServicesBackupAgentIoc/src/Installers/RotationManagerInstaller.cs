/*
 * Registers the rotation manager as a singleton named RotationManager, the name the provider
 * factory installer uses to inject it; any constructor dependencies of its own are filled by
 * Windsor by type.
 */
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class RotationManagerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IRotationManager>().ImplementedBy<RotationManager>().Named("RotationManager").LifeStyle.Singleton);
        }
    }
}
