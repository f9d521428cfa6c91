/*
 * Registers the store-service clients with Windsor: a single shared PollyRegistry, one
 * WcfRobustClientCache per scope for each service type, and a WCF client factory plus a service
 * implementation for each of the operation, dedup and locking services. The operation and dedup
 * services each get two implementations, the robust WCF client and a no-op class, told apart by
 * the DisconnectedOperation extended property. The locking service gets one implementation and no
 * handler selector.
 */
using Lannoto.Store.Services.Client.Dedup;
using Lannoto.Store.Services.Contracts;

using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Store.Services.Client.IOC
{
	public class ClientInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.Register(
				Component.For<PollyRegistry>().LifestyleSingleton(),
				Component.For(typeof(WcfRobustClientCache<>)).LifestyleScoped(),
				Component.For<IWcfClientFactory<IOperationServiceWcf>>()
					.ImplementedBy<WcfClientFactory<IOperationServiceWcf>>()
					.LifestyleScoped().DynamicParameters((kernel, args) =>
					{
						args["endpointConfigurationName"] = string.Empty;
						// Each time a factory is resolved, the server address is read from the
						// SessionContext held in the basket. Every factory therefore targets the
						// StoreServiceIpOverride of the session that is current at resolution
						// time.
						var basket = kernel.Resolve<Kernel.IBasket>();
						var sessionDescriptor = basket.GetItem<Store.Contracts.SessionContext>().SessionDescriptor;
						args["serverAddress"] = sessionDescriptor.StoreServiceIpOverride;
						// Pairs with the Resolve above; Windsor expects a component resolved by
						// hand inside the lambda to be released by hand.
						kernel.ReleaseComponent(basket);
					}),
				Component.For<IOperationService>()
					.ImplementedBy<RobustOpSvcClient>()
					.LifestyleScoped()
					.ExtendedProperties(
						Property.ForKey("DisconnectedOperation").Eq(false)
					),
				Component.For<IOperationService>()
					.ImplementedBy<NoOperationService>()
					.LifestyleScoped().Named("NoOperationService")
					.ExtendedProperties(
						Property.ForKey("DisconnectedOperation").Eq(true)
					),
				Component.For<IWcfClientFactory<IDedupServiceWcf>>()
					.ImplementedBy<WcfClientFactory<IDedupServiceWcf>>()
					.LifestyleScoped().DynamicParameters((kernel, args) =>
					{
						// The same address lookup as the operation factory, so dedup calls go to
						// the same StoreServiceIpOverride address.
						args["endpointConfigurationName"] = string.Empty;
						var basket = kernel.Resolve<Kernel.IBasket>();
						var sessionDescriptor = basket.GetItem<Store.Contracts.SessionContext>().SessionDescriptor;
						args["serverAddress"] = sessionDescriptor.StoreServiceIpOverride;
						kernel.ReleaseComponent(basket);
					}),
				Component.For<IDeduplicationService>()
					.ImplementedBy<RobustDedupSvcClient>().LifestyleScoped()
					.ExtendedProperties(
						Property.ForKey("DisconnectedOperation").Eq(false)
					),
				Component.For<IDeduplicationService>()
					.ImplementedBy<NoDedupService>()
					.LifestyleScoped().Named("NoDedupService")
					.ExtendedProperties(
						Property.ForKey("DisconnectedOperation").Eq(true)
					),
				
				Component.For<IWcfClientFactory<ILockingServiceWcf>>()
					.ImplementedBy<WcfClientFactory<ILockingServiceWcf>>()
					.LifestyleScoped().DynamicParameters((kernel, args) =>
					{
						args["endpointConfigurationName"] = string.Empty;
						var basket = kernel.Resolve<Kernel.IBasket>();
						var sessionDescriptor = basket.GetItem<Store.Contracts.SessionContext>().SessionDescriptor;
						args["serverAddress"] = sessionDescriptor.StoreServiceIpOverride;
						kernel.ReleaseComponent(basket);
					}),
				Component.For<ILockingService>()
					.ImplementedBy<RobustLockingSvcClient>().LifestyleScoped()
			);

			// Chooses which IDeduplicationService and IOperationService registration to resolve,
			// using the DisconnectedOperation properties.
			container.Kernel.AddHandlerSelector(new Kernel.IOC.DummyServiceHandlerSelector<IDeduplicationService>(container));
			container.Kernel.AddHandlerSelector(new Kernel.IOC.DummyServiceHandlerSelector<IOperationService>(container));
		}
	}
}
