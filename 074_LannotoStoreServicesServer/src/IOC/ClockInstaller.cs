/*
 * Registers MonotonicallyIncreasingClock as the IClock implementation with a singleton lifestyle,
 * so every component that resolves IClock from this container gets the same instance.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Services.Server.Clocks;

namespace Lannoto.Store.Services.Server.IOC
{
	public class ClockInstaller : IWindsorInstaller
	{
		public void Install(Castle.Windsor.IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
		{
			container.Register(
				Component.For<IClock>()
					.ImplementedBy<MonotonicallyIncreasingClock>()
					.LifestyleSingleton()
					);
		}
	}
}
