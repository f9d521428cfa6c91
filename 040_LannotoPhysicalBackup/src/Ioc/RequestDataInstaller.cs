/*
 * Registers PublicRequestData as a scoped IPublicRequestData. Components resolved within one
 * request scope, such as a controller, share one instance, and each new scope gets a fresh one.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Session;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.PhysicalBackup.Ioc
{
    public class RequestDataInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component
                    .For<IPublicRequestData>()
                    .ImplementedBy<PublicRequestData>()
                    .LifestyleScoped()
            );
        }
    }
}
