/*
 * Registers the Azure storage provider's components with the Castle Windsor container. Most
 * services are transient and carry an Azure-specific name, so the same service type can also be
 * resolved by key. The configuration provider, AzureCommon and the SAS token provider factory are
 * singletons, and the block manager is scoped. Two registrations use dynamic parameters to open a
 * container scope at resolve time and close it when the component is released. The delete-entity
 * registration also builds the store it needs from the arguments supplied at resolve. Install ends
 * by calling Loader.Load.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Common.Session;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Factories;
using Lannoto.Store.Foundation.Providers.Azure.Config;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Azure.Session;
using Lannoto.Store.Foundation.Providers.Common;
using Castle.Core;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Handlers;
using Castle.MicroKernel.Lifestyle;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System;
using System.Linq;
using Lannoto.Store.Foundation.Providers.Azure.SasTokens;
using ISasTokenProvider = Lannoto.Store.Foundation.Providers.Azure.SasTokens.ISasTokenProvider;
namespace Lannoto.Store.Foundation.Providers.Azure.IOC
{
	/// <summary>
	/// The core installer.
	/// </summary>
	public class Installer : IWindsorInstaller
	{
		#region Install

		/// <summary>
		/// Installs the specified container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="store">The store.</param>
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			//Install Store Stuff
			container.Register(Component.For<IAzureConfigurationProvider>().ImplementedBy<AzureAppConfigurationProvider>()
				.LifestyleSingleton()
			   .OnCreate(cfg => ((AzureAppConfigurationProvider)cfg).Initialize()));

			container.Register(Component.For<IStore>().LifestyleTransient().ImplementedBy<AzureStore>().Named("Store-Azure"));
			// The same implementation is registered under two keys, so resolving either name
			// yields an AzureBackupLocationProvider.
			container.Register(Component.For<IBackupLocationProvider>().LifestyleTransient().ImplementedBy<AzureBackupLocationProvider>().Named("BackupLocationProvider-Cloud"));
			container.Register(Component.For<IBackupLocationProvider>().LifestyleTransient().ImplementedBy<AzureBackupLocationProvider>().Named("BackupLocationProvider-AzureSas"));
			container.Register(Component.For<ILifespanManager>().LifestyleTransient().ImplementedBy<LifespanManager<LifespanAzureDatabase>>().Named("LifespanManager-Azure"));
			container.Register(Component.For<IDataVerificationManager>().LifestyleTransient().ImplementedBy<AzureDataVerificationManager>().Named("DataVerificationManager-Azure"));
			// One scoped instance backs all three interfaces, so within a single scope
			// ILinkSoloManager, IBlockManager and IDeduplicationService resolve to the same
			// object. Windsor's scoped lifestyle fails when it is resolved outside any scope.
			container.Register(Component.For<ILinkSoloManager, IBlockManager, IDeduplicationService>().LifestyleScoped().ImplementedBy<AzureBlockManager>().Named("LinkSoloManager-Azure"));
			container.Register(Component.For<IRealmSelectionProvider>().LifestyleTransient().ImplementedBy<AzureRealmSelectionProvider>().Named("RealmSelectionProvider-Azure"));
			container.Register(Component.For<IOriginLocationProvider>().LifestyleTransient().ImplementedBy<AzureOriginLocationOperation>().Named("OriginLocationProvider-Azure"));
			container.Register(Component.For<IStoreStartFromScratchProvider>().LifestyleTransient().ImplementedBy<AzureStoreStartFromScratchProvider>().Named("StoreStartFromScratchProvider-Azure")
				.DynamicParameters((kernel, args) =>
				{
					// A new scope is opened on every resolve. The returned releasing delegate
					// disposes it only when this provider is released, so a provider that is never
					// released leaves its scope open.
					var scope = container.BeginScope();

					return new ComponentReleasingDelegate(kernel_ => scope.Dispose());
				})
			);
			container.Register(Component.For<IDeleteEntity>().LifestyleTransient().ImplementedBy<AzureDeleteEntity>().Named("DeleteEntity-Azure").DynamicParameters(
					   (kernel, args) =>
					   {
						   var scope = container.BeginScope();

						   // The resolve arguments must hold exactly one BackupLocation, one
						   // BackupTargetTypes and one Guid. Single throws if any of them is
						   // missing or appears twice, so no other Guid argument may be passed
						   // alongside the realm id.
						   var dpObjects = args.Select(kvp => kvp.Value).ToArray();
						   var backupLocation = dpObjects.OfType<BackupLocation>().Single();
						   var targetType = dpObjects.OfType<BackupTargetTypes>().Single();
              var realmId = dpObjects.OfType<Guid>().Single();
						   //dispose locally
						   var storeFactory = kernel.Resolve<IStoreFactory>();
						   // The store is built from the caller's arguments and injected as the
						   // constructor argument named store, in place of normal resolution of
						   // that dependency.
						   var azureStore = storeFactory.GetStore(backupLocation, targetType.IsPrimaryBackup(), realmId);

						   args.Add("store", azureStore);

						   // Release order matters: the store goes back to the factory that
						   // created it before the factory itself is released, and the scope is
						   // disposed last.
						   return new ComponentReleasingDelegate(kernel_ =>
						   {
							   storeFactory.Release(azureStore);
							   kernel_.ReleaseComponent(storeFactory);
							   scope.Dispose();
						   });
					   }));

			//core dependencies
			container.Register(Component.For<AzureCommon>().LifestyleSingleton());
			// Transient, so each resolve builds a new provider with its own storage session.
			container.Register(Component.For<ISasTokenProvider>().ImplementedBy<SasTokenProvider>().LifestyleTransient()
				.Named("SasTokenProvider"));
			// AsFactory makes Windsor generate the factory implementation, which needs the typed
			// factory facility on the container. Providers it creates are transient and are
			// released through the factory.
			container.Register(Component.For<ISasTokenProviderFactory>().LifestyleSingleton().AsFactory());

			Loader.Load();
		}

		#endregion
	}
}
