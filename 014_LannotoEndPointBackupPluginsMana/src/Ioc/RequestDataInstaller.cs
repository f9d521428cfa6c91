/*
 * Registers the public request data so that all components resolved within one web request share a
 * single instance.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.Contracts.Data.Session;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
{
    public class RequestDataInstaller : IWindsorInstaller
    {

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Scoped lifestyle gives a fresh PublicRequestData per request scope. It is released
            // when the scope is disposed.
            container.Register(Component.For<IPublicRequestData>()
                .ImplementedBy<PublicRequestData>()
                .LifestyleScoped());
        }
    }
}
