/*
 * Registers four option objects as singletons through OptionsComponent, each exposed by its
 * interface. Only ServiceOperativeOptions gets extra setup when it is created: a profile path
 * provider is resolved from the kernel, assigned to the options, the result is traced, and the
 * provider is then released back to the kernel.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.IOC;
using Lannoto.Store.Services.Contracts.OptionSupport;
using Lannoto.Store.Services.Server.OptionSupport;
using Lannoto.Store.Contracts;
using Lannoto.Common.Tracing;
using static Lannoto.Common.Tracing.Sources.DefaultSources;

namespace Lannoto.Store.Services.Server.IOC
{
	public class OptionSupportInstaller : IWindsorInstaller
	{
		public void Install(Castle.Windsor.IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
		{
			container.Register(
				OptionsComponent.For<IServiceOperativeOptions, ServiceOperativeOptions>()
					.OnCreate((kernel, instance) =>
					{
						var opts = (ServiceOperativeOptions)instance;

						var profilePathProvider = kernel.Resolve<IProfilePathProvider>();
						opts.ProfilePathProvider  = profilePathProvider;

						Tracer.Info("Resolved options ServiceOperativeOptions", opts, this);
						// The options keep the provider after it is released here;
						// IProfilePathProvider is registered as a singleton in ServiceInstaller,
						// and Windsor does not destroy a singleton when it is released.
						kernel.ReleaseComponent(profilePathProvider);
					})
					.LifestyleSingleton(),

				OptionsComponent.For<IDedupServiceOptions, DedupServiceOptions>()
					.LifestyleSingleton(),

				OptionsComponent.For<IOperationServiceOptions, OperationServiceOptions>()
					.LifestyleSingleton(),

				OptionsComponent.For<ILockingServiceOptions, LockingServiceOptions>()
					.LifestyleSingleton()
				);
		}
	}
}
