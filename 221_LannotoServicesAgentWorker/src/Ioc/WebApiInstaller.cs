/*
 * Registers every ApiController subclass in this assembly with Windsor under a scoped lifestyle,
 * so each Web API dependency scope gets its own controller instances.
 */
using System.Web.Http;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.Agent.Worker.Ioc
{
    public class WebApiInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Scoped controllers are only resolvable while a scope is open, which
            // CastleDependencyScope provides.
            container.Register(
                Classes
                    .FromThisAssembly()
                    .BasedOn<ApiController>()
                    .LifestyleScoped());
        }
    }
}
