/*
 * Registers with Castle Windsor the folder-medium implementations of the store's session services,
 * together with the typed factories that choose among them. Most components are scoped, and many
 * carry a StorageMedium extended property set to Folder. The typed factories choose a component
 * using the StorageMedium that IOCUtils.ForBackupLocationMedium derives from their BackupLocation
 * argument. Per-session input reaches constructors through DynamicParameters callbacks. Each
 * callback resolves the IBasket, reads the SessionContext from it, casts its SessionDescriptor to
 * the descriptor type the component needs and adds arguments. The basket must therefore hold a
 * SessionContext of the matching descriptor type before any of these components is resolved.
 */
using Lannoto.Common.Castle.Facilities.TypedFactory;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Factories;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Backup;
using Lannoto.Store.Foundation.Contracts.Factories;
using Lannoto.Store.Foundation.Contracts.HealthMonitor;
using Lannoto.Store.Foundation.Contracts.RealmSelection;
using Lannoto.Store.Foundation.Providers.Common.Backup;
using Lannoto.Store.Foundation.Providers.Common.DedupRebuild;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Kernel;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Store.Foundation.Providers.IOC
{
	/// <summary>
	/// Install puts every component into the container with a single Register call.
	/// </summary>
	public class FactoryInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			// Singleton typed factory for IStore: Windsor implements the interface itself, and the
			// selector derives a StorageMedium from the BackupLocation argument to decide which
			// component to return.
			container.Register(Component.For<IStoreFactory>()
				.AsFactory(x => x.SelectedWith(IOCUtils.ForBackupLocationMedium()))
				.LifestyleSingleton(),

			// IStore provider
				Component
					.For<IStore>()
					.ImplementedBy<FolderStore>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						// Each basket resolved here is paired with the delegate returned at the
						// end, which Windsor runs when the FolderStore is released, so the basket
						// is held until then.
						var basket = kernel.Resolve<IBasket>();
						var sessionContext = basket.GetItem<SessionContext>();
						// The cast throws InvalidCastException unless the session descriptor is a
						// RealmSessionOperationDescriptor or derives from it, so a FolderStore can
						// only be built inside a realm session.
						var descriptor = (RealmSessionOperationDescriptor)sessionContext.SessionDescriptor;
						args[typeof(RealmSessionOperationDescriptor)] = descriptor;
						// The storageMedium constructor argument is derived from the descriptor's
						// location type rather than fixed by this registration.
						args.AddNamed("storageMedium", descriptor.Location.BackupLocationType.GetStorageMedium());
						return k => k.ReleaseComponent(basket);
					})
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),

			// IOriginLocationProvider: the factory picks the provider by the storage medium of the
			// BackupLocation it is given ("OriginLocationProvider-Folder"); it is resolved within a
			// session, whose descriptor gives the root folder.
				Component.For<IOriginLocationProviderFactory>()
					.AsFactory(x => x.SelectedWith(IOCUtils.ForBackupLocationMedium()))
					.LifestyleSingleton(),
				Component
					.For<IOriginLocationProvider>()
					.ImplementedBy<FolderOriginLocationOperation>()
					.LifestyleTransient()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						var basket = kernel.Resolve<IBasket>();
						// Only the root folder name is needed; the cast accepts
						// LocationOperationDescriptor or any type derived from it and throws for
						// other descriptors.
						var descriptor = (LocationOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
						args.AddNamed("rootFolderName", descriptor.RootFolderName);
						return k => k.ReleaseComponent(basket);
					})
					.Named("OriginLocationProvider-" + StorageMedium.Folder),

			// IBackupLocationManager: paths are taken relative to the location's folder, under the
			// session's root folder.
				Component
					.For<IBackupLocationManager>()
					.ImplementedBy<FolderBackupLocationManager>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						var basket = kernel.Resolve<IBasket>();
						var descriptor = (LocationOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
						// The location is cast to FolderBackupLocation, so the manager can only be
						// built when the session's location is a folder location; the location is
						// matched to its constructor parameter by type and rootDir by name.
						args[typeof(FolderBackupLocation)] = (FolderBackupLocation)descriptor.Location;
						args.AddNamed("rootDir", descriptor.RootFolderName);
						return k => k.ReleaseComponent(basket);
					})
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),

			// Realm paths (relative to the location) and the PPF paths that the page stores open
			// directly (absolute).
				Component
					.For<IRealmPathProvider, IPPFPathProvider>()
					.ImplementedBy<RealmFolderPathProvider>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						var basket = kernel.Resolve<IBasket>();
						// Realm paths are built from the session descriptor with
						// BackupLocationFilenameProvider, unlike LocalRealmPathProvider's
						// working-folder paths, which use the uncompressed filename provider.
						args[typeof(RealmSessionOperationDescriptor)] = (RealmSessionOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
						args[typeof(IFilenameProvider)] = BackupLocationFilenameProvider.Instance;
						return k => k.ReleaseComponent(basket);
					})
					.Named("RealmFolderPathProvider-" + StorageMedium.Folder)
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),
				Component
					.For<IFolderPPFPathProvider>()
					.ImplementedBy<FolderPPFPathProvider>()
					.LifestyleScoped(),

				Component
					.For<IRootInfoProvider>()
					.ImplementedBy<FolderRootInfoProvider>()
					.LifestyleScoped()
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),
				Component
					.For<IRealmLimitsProvider>()
					.ImplementedBy<FolderRealmLimitsProvider>()
					.LifestyleScoped()
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),

				Component
					.For<IWorkingFolderIntegrityManager>()
					.ImplementedBy<WorkingFolderIntegrityManager>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						var basket = kernel.Resolve<IBasket>();
						// The integrity manager receives the whole SessionContext and reads its
						// user-abort cancellation token; its IStore and ILocalFolderProvider are
						// resolved normally within the same scope.
						args[typeof(SessionContext)] = basket.GetItem<SessionContext>();
						return k => k.ReleaseComponent(basket);
					}),

				Component
					.For<IFailedBackupRecoveryManager>()
					.ImplementedBy<RobustFailedBackupRecoveryManager>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						var basket = kernel.Resolve<IBasket>();
						var sessionContext = basket.GetItem<SessionContext>();
						args[typeof(SessionContext)] = sessionContext;
						// The session descriptor must be an EntitySessionOperationDescriptor or
						// the cast throws, and the BackupOperationDescriptor comes from its own
						// basket item, not from the session.
						args[typeof(EntitySessionOperationDescriptor)] = (EntitySessionOperationDescriptor)sessionContext.SessionDescriptor;
						args[typeof(BackupOperationDescriptor)] = basket.GetItem<BackupOperationDescriptor>();
						return k => k.ReleaseComponent(basket);
					})
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),
				Component
					.For<IDedupRebuildProvider>()
					.ImplementedBy<DedupNoRebuildProvider>()
					.LifestyleScoped()
					.Named("DedupNoRebuildProvider-" + StorageMedium.Folder)
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),

				// ILocalFolderProvider
				Component
					.For<ILocalFolderProvider>()
					.ImplementedBy<LocalFolderProvider>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
						{
							// Unnamed registration, made before the named one below, so plain
							// dependencies on ILocalFolderProvider receive this one under
							// Windsor's default of the first registration winning.
							var basket = kernel.Resolve<IBasket>();
							var sessionContext = basket.GetItem<SessionContext>();
							var descriptor = (RealmSessionOperationDescriptor)sessionContext.SessionDescriptor;
							args.AddNamed("realmId", descriptor.RealmId);
							return k => k.ReleaseComponent(basket);
						}),
				Component
					.For<ILocalFolderProvider>()
					.ImplementedBy<LocalFolderProvider>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
						{
							// Same implementation and arguments again, named
							// HealthMonitorLocalFolder, so the IHealthMonitor component can depend
							// on its own instance within the scope instead of the default one.
							var basket = kernel.Resolve<IBasket>();
							var sessionContext = basket.GetItem<SessionContext>();
							var descriptor = (RealmSessionOperationDescriptor)sessionContext.SessionDescriptor;
							args.AddNamed("realmId", descriptor.RealmId);
							return k => k.ReleaseComponent(basket);
						})
					.Named("HealthMonitorLocalFolder"),

			// ILocalFolderManager
				Component
					.For<ILocalFolderManager, ILocalFolderCache>()
					.LifestyleScoped()
					.ImplementedBy<LocalFolderManager>()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						// Instead of returning a release delegate, this callback releases the
						// options and the basket in the finally block right after reading them,
						// even when a read or cast throws.
						var backupOptions = kernel.Resolve<IBackupOptions>();
						var basket = kernel.Resolve<IBasket>();
						try
						{
							// Passed under the constructor parameter name
							// mergeInterimsSuppressCheckValidBoundaries, so that name must match
							// the constructor of LocalFolderManager.
							args.AddNamed("mergeInterimsSuppressCheckValidBoundaries", backupOptions.MergeInterimsSuppressCheckValidBoundaries);

							var sessionContext = basket.GetItem<SessionContext>();
							var descriptor = (EntitySessionOperationDescriptor)sessionContext.SessionDescriptor;

							args[typeof(SessionContext)] = sessionContext;
							// The manager is bound to the entity of an entity session; for other
							// descriptor types the cast above throws.
							args[typeof(EntityIdentifier)] = descriptor.Entity;
						}
						finally
						{
							kernel.ReleaseComponent(basket);
							kernel.ReleaseComponent(backupOptions);
						}
					})
					.Named("LocalFolderManager"),

			// IBlockManager
				Component
				.For<IBlockManager>()
				.LifestyleScoped()
				.ImplementedBy<FolderBlockManager>()
				.DependsOn(Dependency.OnComponent(typeof(ILockProvider), "LockProvider"))
				.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),

			// IDataVerificationManager
				Component
					.For<IDataVerificationManager>()
					.LifestyleScoped()
					.ImplementedBy<FolderDataVerificationManager>()
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder)),

				Component
					.For<IHealthMonitor>()
					.LifestyleScoped()
					.ImplementedBy<FolderDataVerificationManager>()
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder))
					.DependsOn(Dependency.OnComponent(typeof(ILocalFolderProvider), "HealthMonitorLocalFolder"))
					.Named(string.Format("HealthMonitor-{0}", StorageMedium.Folder)),

			// ITestConnection: the location and the session's root folder from the basket, as the
			// cloud locations' connection tests take them.
				Component
					.For<ITestConnection>()
					.ImplementedBy<FolderTestConnection>()
					.LifestyleScoped()
					.DynamicParameters((IKernel kernel, Arguments args) =>
					{
						var basket = kernel.Resolve<IBasket>();
						// Unlike the other components, the location comes straight from a
						// BackupLocation basket item rather than from the session descriptor.
						args[typeof(BackupLocation)] = basket.GetItem<BackupLocation>();
						// The path provider is built here from the descriptor instead of being
						// resolved from the container.
						args[typeof(TestConnectionPathProvider)] = new TestConnectionPathProvider((LocationOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor);
						return k => k.ReleaseComponent(basket);
					})
					.ExtendedProperties(Property.ForKey(typeof(StorageMedium)).Eq(StorageMedium.Folder))
				);
		}
	}
}
