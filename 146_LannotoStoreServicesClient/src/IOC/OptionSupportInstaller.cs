/*
 * Registers the dedup, operation and locking client option types as singletons through
 * OptionsComponent. Every component that resolves, for example, IDedupClientOptions therefore
 * shares one instance, such as the one RobustDedupSvcClient receives through its constructor.
 */
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.IOC;
using Lannoto.Store.Services.Client.OptionSupport;

using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.MicroKernel.SubSystems.Conversion;
using Castle.Windsor;

namespace Lannoto.Store.Services.Client.IOC
{
	public class OptionSupportInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.Register(
				OptionsComponent.For<IDedupClientOptions, DedupClientOptions>().LifestyleSingleton(),
				OptionsComponent.For<IOperationClientOptions, OperationClientOptions>().LifestyleSingleton(),
				OptionsComponent.For<ILockingClientOptions, LockingClientOptions>().LifestyleSingleton()
			);
		}
	}
}
