/*
 * Registers two singletons: the duplex proxy to the core service, and the signaler that pushes
 * events to browser clients.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
{
    public class AgentServiceInstaller : IWindsorInstaller
    {

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The proxy is built when Install runs, not on first resolve. The named-pipe channel
            // and its callback subscription are therefore set up while the container is being
            // built. The Signaler passed here is a separate instance from the one registered
            // below.
            container.Register(Component.For<ICoreServiceManager>().Instance(CoreServiceClient.GetInstance(new Signaler(null), null, null)).LifeStyle.Singleton);
            container.Register(Component.For<ISignalerManager>().ImplementedBy<Signaler>().LifeStyle.Singleton);
        }
    }
}
