/*
 * Registers every non-abstract ApiController subclass in this assembly as scoped, so each request
 * scope gets its own controller instances, which are released when the scope ends.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Web.Http;

namespace Lannoto.PhysicalBackup.Ioc
{
    public class WebApiInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Classes
                    .FromThisAssembly()
                    .BasedOn<ApiController>()
                    .LifestyleScoped()
            );
        }
    }
}
