/*
 * Registers public request data as scoped, so each Web API request scope gets its own instance,
 * shared by every component resolved within that request.
 */
using Lannoto.EndPointBackup.Contracts.Data.Session;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;


namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
    public class RequestDataInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IPublicRequestData>().ImplementedBy<PublicRequestData>().LifestyleScoped(null));
        }
    }
}
