/*
 * Registers the core store-service components: a profile path provider built by a factory method,
 * an open generic TermManager, the deduplication manager and service, the locking core and
 * LockManager, and AuthManager behind two interfaces. The managers and AuthManager are singletons
 * whose state every caller shares. DedupServiceCore and LockingServiceCore are transient, so each
 * resolution gets its own instance.
 */
using Castle.Core;
using Castle.Core.Configuration;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.IOC;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Admin;
using Lannoto.Store.Services.Server.Deduplication;
using Lannoto.Store.Services.Server.Locking;
using Lannoto.Store.Services.Server.OptionSupport;
using Lannoto.Store.Services.Server.Terms;
using TraitDefinitions = Lannoto.Store.Contracts.TraitDefinitions;

namespace Lannoto.Store.Services.Server.IOC
{
	public class ServiceInstaller : IWindsorInstaller
	{
		public void Install(Castle.Windsor.IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
		{
			container.Register(
				Component.For<IProfilePathProvider>().UsingFactoryMethod(ProfilePathProvider.CreateStoreServiceDefault)
					.LifestyleSingleton(),

				Component.For(typeof(TermManager<>))
					.LifestyleSingleton(),

				Component.For<DeduplicationManager>()
					.LifestyleSingleton()
					.DependsOn(Dependency.OnComponent(typeof(Common.Tracing.Sources.ITraceSource), TracingInstaller.GetComponentName(TraitDefinitions.ServiceTypeTraits.DedupService)))
					.OnCreate(dedupManager => dedupManager.SetupDedupManager())
				,
				Component.For<IDeduplicationService>()
					.ImplementedBy<DedupServiceCore>()
					.LifestyleTransient(),

				Component.For<LockingServiceCore>()
					.LifestyleTransient(),

				Component.For<IAuthenticator, IAuthTokenManager>().ImplementedBy<AuthManager>()
					.LifestyleSingleton(),

				Component.For<LockManager>()
					.LifestyleSingleton()
			);
		}
	}
}
