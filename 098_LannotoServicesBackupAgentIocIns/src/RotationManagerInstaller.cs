/*
 * Registers RotationManager as the single shared IRotationManager, named RotationManager so that
 * other registrations can bind to it with Dependency.OnComponent.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class RotationManagerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(
                Component.For<IRotationManager>()
                    .ImplementedBy<RotationManager>()
                    .Named("RotationManager")
                    .LifeStyle.Singleton
            );
        }
    }
}
