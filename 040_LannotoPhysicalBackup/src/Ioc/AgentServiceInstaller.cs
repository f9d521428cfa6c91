/*
 * Registers the web server Signaler as ISignaler and AgentService as IAgentService in the Windsor
 * container, both as singletons, so every resolve of either interface returns the same shared
 * instance.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.PhysicalBackup.Ioc
{
    /// <summary>
    /// Installs the Castle based IOC container
    /// </summary>
    public class AgentServiceInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<ISignaler>().ImplementedBy<Lannoto.PhysicalBackup.Plugins.WebServer.Signaler>().LifestyleSingleton());
            container.Register(Component.For<IAgentService>().ImplementedBy<Lannoto.PhysicalBackup.Providers.AgentService.AgentService>().LifestyleSingleton());
        }
    }
}
