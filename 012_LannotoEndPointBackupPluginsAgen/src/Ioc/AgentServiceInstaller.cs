/*
 * Registers the core service channel as a singleton, built when the installer runs through the
 * shared client.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Agent.WebServer;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
	public class AgentServiceInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			// If the shared client already exists, its channel is reused and this new Signaler
			// goes unused.
			container.Register(
				Component.For<ICoreServiceAgent>()
					.Instance(CoreServiceClient.GetInstance(new Signaler(null), null, null))
					.LifeStyle.Singleton);
		}
	}
}
