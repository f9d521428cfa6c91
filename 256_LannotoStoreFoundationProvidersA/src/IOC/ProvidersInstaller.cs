/*
 * Registers the Azure storage providers with a Castle Windsor container and then calls
 * Loader.Load. Almost every component is scoped and uses DynamicParameters: at resolve time it
 * resolves the IBasket, reads the SessionContext (and for some components other items) from it,
 * casts the session descriptor to the type the component needs, and passes the values as typed or
 * named arguments. The delegate each one returns releases the basket when Windsor releases the
 * component. When several implementations share one service, a StorageMedium or BackupLocationType
 * extended property tells them apart, so resolving needs an active scope and a basket already
 * filled for the session.
 */
namespace Lannoto.Store.Foundation.Providers.Azure.IOC {

    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.Interfaces;
    using Lannoto.Store.Contracts.Locations;
    using Lannoto.Store.Foundation.Contracts;
    using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
    using Lannoto.Store.Foundation.Contracts.HealthMonitor;
    using Lannoto.Store.Foundation.Providers.Azure.Config;
    using Lannoto.Store.Foundation.Providers.Azure.Options;
    using Lannoto.Store.Foundation.Providers.Common;
    using Lannoto.Store.Foundation.Providers.Common.Blocks;
    using Lannoto.Store.Foundation.Providers.Common.Paths;
    using Lannoto.Store.Kernel;

    using global::Azure.Core;
    using global::Azure.Core.Pipeline;
    using global::Azure.Storage.Blobs;

    using Castle.MicroKernel;
    using Castle.MicroKernel.Registration;
    using Castle.MicroKernel.SubSystems.Configuration;
    using Castle.Windsor;

    /// <summary>
    /// Windsor installer that the container runs when it is passed to container.Install; it keeps
    /// no state of its own.
    /// </summary>
    public class ProvidersInstaller : IWindsorInstaller {


        #region IWindsorInstaller Members

        /// <summary>
        /// All components go into a single Register call, so Loader.Load only runs once every
        /// registration below is in place.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store) {
            // The configuration provider is a singleton, so Initialize runs once, on first
            // creation; the cast is needed because OnCreate sees the service interface. Each scope
            // gets its own ExtendedBlobClientOptions with AzureRetryPolicy added at the per-call
            // position of the Azure pipeline, so the policy runs once per operation rather than
            // once per retry.
            container.Register(
                Component
                    .For<IAzureConfigurationProvider>()
                    .ImplementedBy<AzureAppConfigurationProvider>()
                    .LifestyleSingleton()
                    .OnCreate(cfg => ((AzureAppConfigurationProvider)cfg).Initialize()),
                Component
                    .For<BlobClientOptions>()
                    .ImplementedBy<ExtendedBlobClientOptions>()
                    .OnCreate(options =>  options.AddPolicy(new AzureRetryPolicy(), HttpPipelinePosition.PerCall))
                    .LifestyleScoped(),
                Component
                    .For<BlobServiceClient>()
                    .LifestyleScoped()
                    .DynamicParameters(
                        (kernel, args) => {
                            // BlobServiceClient has no ImplementedBy, so Windsor builds the SDK
                            // class itself, filling the parameter named connectionString from the
                            // argument below and taking any other constructor parameters from the
                            // container.
                            var basket = kernel.Resolve<IBasket>();
                            // Both casts throw InvalidCastException unless the session descriptor
                            // is a LocationOperationDescriptor and its location is an
                            // AzureBackupLocation.
                            var location = ((AzureBackupLocation)((LocationOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor).Location);
                            args.AddNamed("connectionString", location.ConnectionString);

                            // The returned delegate runs when the client is released, so the
                            // basket resolved above is handed back then instead of staying tracked
                            // by the kernel.
                            return k => k.ReleaseComponent(basket);
                        }),
                Component.For<Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.IBackupLocationApi>()
                    .ImplementedBy<AzureApi>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // Typed arguments are matched by parameter type, so AzureApi gets both the
                        // session context and the location as ICloudBackupLocation; its
                        // defaultSignatureProvider parameter is bound to the component named
                        // DefaultObjectSignatureProvider.
                        var basket = kernel.Resolve<IBasket>();
                        var context = basket.GetItem<SessionContext>();
                        // This cast needs only ICloudBackupLocation, not the concrete
                        // AzureBackupLocation the blob client requires.
                        var location = (ICloudBackupLocation)((LocationOperationDescriptor)context.SessionDescriptor).Location;
                        args[typeof(SessionContext)] = context;
                        args[typeof(ICloudBackupLocation)] = location;

                        return k => k.ReleaseComponent(basket);
                    })
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure))
                    .DependsOn(Dependency.OnComponent("defaultSignatureProvider", "DefaultObjectSignatureProvider")),

                Component.For<Lannoto.Store.Foundation.Contracts.IRealmPathProvider, Lannoto.Store.Foundation.Contracts.IPPFPathProvider>()
                    .ImplementedBy<CloudRealmPathProvider>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // One CloudRealmPathProvider per scope serves both IRealmPathProvider and
                        // IPPFPathProvider, because both services share this single registration.
                        var basket = kernel.Resolve<IBasket>();
                        // The cast throws unless the session is a realm session; the filename
                        // provider is the shared BackupLocationFilenameProvider.Instance, not a
                        // new object per resolve.
                        var sessionDescriptor = (RealmSessionOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
                        args[typeof(RealmSessionOperationDescriptor)] = sessionDescriptor;
                        args[typeof(IFilenameProvider)] = BackupLocationFilenameProvider.Instance;

                        return k => k.ReleaseComponent(basket);
                    })
                    .Named($"{nameof(CloudRealmPathProvider)}-{StorageMedium.Azure}")
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure)),

                //blockmanager
                Component.For<IBlockManager>()
                    .ImplementedBy<MutableCloudBlockManager>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // The descriptor is passed under the LocationOperationDescriptor key; the
                        // component's name joins the type name and enum member, giving
                        // "MutableCloudBlockManager-Azure", and the BackupLocationType property
                        // separates it from the immutable manager.
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(LocationOperationDescriptor)] = basket.GetItem<SessionContext>().SessionDescriptor;

                        return k => k.ReleaseComponent(basket);
                    })
                    .Named($"{nameof(MutableCloudBlockManager)}-{BackupLocationType.Azure}")
                    .ExtendedProperties(Property.ForKey<BackupLocationType>().Eq(BackupLocationType.Azure)),
                Component.For<IBlockManager>()
                    .ImplementedBy<ImmutableCloudBlockManager>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // Same arguments as the mutable block manager; only the property value
                        // AzureImmutable and the name "ImmutableCloudBlockManager-AzureImmutable"
                        // differ.
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(LocationOperationDescriptor)] = basket.GetItem<SessionContext>().SessionDescriptor;

                        return k => k.ReleaseComponent(basket);
                    })
                    .Named($"{nameof(ImmutableCloudBlockManager)}-{BackupLocationType.AzureImmutable}")
                    .ExtendedProperties(Property.ForKey<BackupLocationType>().Eq(BackupLocationType.AzureImmutable)),

                //backup location manager
                Component.For<IBackupLocationManager>()
                    .ImplementedBy<Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement.MutableCloudBackupLocationManager>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // The shared mutable cloud backup location manager from the common
                        // providers is bound here to the Azure location type.
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(LocationOperationDescriptor)] = basket.GetItem<SessionContext>().SessionDescriptor;

                        return k => k.ReleaseComponent(basket);
                    })
                    .Named($"{nameof(Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement.MutableCloudBackupLocationManager)}-{BackupLocationType.Azure}")
                    .ExtendedProperties(Property.ForKey<BackupLocationType>().Eq(BackupLocationType.Azure)),
                Component.For<IBackupLocationManager>()
                    .ImplementedBy<AzureImmutableBackupLocationManager>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // This registration sets no Named, so it keeps Windsor's default component
                        // name; the BackupLocationType property AzureImmutable is what separates
                        // it from the mutable manager.
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(LocationOperationDescriptor)] = basket.GetItem<SessionContext>().SessionDescriptor;

                        return k => k.ReleaseComponent(basket);
                    })
                    .ExtendedProperties(Property.ForKey<BackupLocationType>().Eq(BackupLocationType.AzureImmutable)),

                //store
                Component.For<IStore>()
                    .ImplementedBy<AzureStore>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // AzureStore takes the descriptor under the
                        // RealmSessionOperationDescriptor key, with no cast here.
                        var basket = kernel.Resolve<IBasket>();
                        var context = basket.GetItem<SessionContext>();
                        args[typeof(RealmSessionOperationDescriptor)] = context.SessionDescriptor;

                        return k => k.ReleaseComponent(basket);
                    })
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure)),

                //data verification manager
                Component.For<IDataVerificationManager>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // Mutability is derived from the location's BackupLocationType through
                        // GetMutability, so the same CloudDataVerificationManager behaves
                        // according to whether the location is mutable or immutable.
                        var basket = kernel.Resolve<IBasket>();
                        var sessionDescriptor = (RealmSessionOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
                        args[typeof(BackupLocationMutability)] = sessionDescriptor.Location.BackupLocationType.GetMutability();

                        return k => k.ReleaseComponent(basket);
                    })
                    .ImplementedBy<CloudDataVerificationManager>()
                    .Named($"{nameof(CloudDataVerificationManager)}-{StorageMedium.Azure}")
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure)),
                Component.For<IHealthMonitor>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // The same class is registered again for IHealthMonitor as a separate
                        // component, so within one scope it is a different instance from the
                        // IDataVerificationManager one, and its ILocalFolderProvider is bound to
                        // the component named "HealthMonitorLocalFolder".
                        var basket = kernel.Resolve<IBasket>();
                        var sessionDescriptor = (RealmSessionOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
                        args[typeof(BackupLocationMutability)] = sessionDescriptor.Location.BackupLocationType.GetMutability();

                        return k => k.ReleaseComponent(basket);
                    })
                    .ImplementedBy<CloudDataVerificationManager>()
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure))
                    .DependsOn(Dependency.OnComponent(typeof(ILocalFolderProvider), $"HealthMonitorLocalFolder"))
                    .Named($"HealthMonitor-{StorageMedium.Azure}"),

                Component.For<ITestConnection>()
                    .ImplementedBy<AzureTestConnection>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        var basket = kernel.Resolve<IBasket>();
                        // Connection tests take the BackupLocation placed straight in the basket
                        // rather than one taken from a session, and the test folder under the
                        // session's root folder.
                        args[typeof(Lannoto.Store.Contracts.Locations.BackupLocation)] = basket.GetItem<Lannoto.Store.Contracts.Locations.BackupLocation>();
                        // A new TestConnectionPathProvider is built on each resolve from the
                        // session's location descriptor; the cast throws if the session has no
                        // LocationOperationDescriptor.
                        args[typeof(TestConnectionPathProvider)] = new TestConnectionPathProvider((LocationOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor);
                        return k => k.ReleaseComponent(basket);
                    })
                    .ExtendedProperties(Property.ForKey<BackupLocationType>().Eq(BackupLocationType.Azure)),
                Component.For<ITestConnection>()
                    .ImplementedBy<AzureImmutableTestConnection>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        // Same arguments as the Azure connection test; only the BackupLocationType
                        // property AzureImmutable selects this implementation.
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(Lannoto.Store.Contracts.Locations.BackupLocation)] = basket.GetItem<Lannoto.Store.Contracts.Locations.BackupLocation>();
                        args[typeof(TestConnectionPathProvider)] = new TestConnectionPathProvider((LocationOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor);
                        return k => k.ReleaseComponent(basket);
                    })
                    .ExtendedProperties(Property.ForKey<BackupLocationType>().Eq(BackupLocationType.AzureImmutable)),
                Component.For<Lannoto.Store.Foundation.Contracts.IRootInfoProvider>()
                    .ImplementedBy<Lannoto.Store.Foundation.Providers.Common.Info.CloudRootInfoProvider>()
                    .LifestyleScoped()
                    .Named($"{nameof(Lannoto.Store.Foundation.Providers.Common.Info.CloudRootInfoProvider)}-{StorageMedium.Azure}")
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure)),
                Component.For<Lannoto.Store.Foundation.Contracts.RealmSelection.IRealmLimitsProvider>()
                    .ImplementedBy<Lannoto.Store.Foundation.Providers.Common.CloudRealmLimitsProvider>()
                    .LifestyleScoped()
                    .Named($"{nameof(Lannoto.Store.Foundation.Providers.Common.CloudRealmLimitsProvider)}-{StorageMedium.Azure}")
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure)),
                Component.For<Lannoto.Store.Foundation.Contracts.Backup.IFailedBackupRecoveryManager>()
                    .ImplementedBy<Lannoto.Store.Foundation.Providers.Common.Backup.SimpleFailedBackupRecoveryManager>()
                    .LifestyleScoped()
                    .DynamicParameters((kernel, args) => {
                        var basket = kernel.Resolve<IBasket>();
                        var context = basket.GetItem<SessionContext>();
                        // The manager takes the session context, its entity session and the
                        // backup's descriptor, as the folder location's recovery manager does.
                        args[typeof(SessionContext)] = context;
                        // The session descriptor is passed under the
                        // EntitySessionOperationDescriptor key, and the backup descriptor is read
                        // from the basket itself rather than from the session context.
                        args[typeof(EntitySessionOperationDescriptor)] = context.SessionDescriptor;
                        args[typeof(BackupOperationDescriptor)] = basket.GetItem<BackupOperationDescriptor>();

                        return k => k.ReleaseComponent(basket);
                    })
                    .Named($"{nameof(Lannoto.Store.Foundation.Providers.Common.Backup.SimpleFailedBackupRecoveryManager)}-{StorageMedium.Azure}")
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure)),
                Component.For<Lannoto.Store.Foundation.Contracts.IDedupRebuildProvider>()
                    .ImplementedBy<Lannoto.Store.Foundation.Providers.Common.DedupRebuild.DedupNoRebuildProvider>()
                    .LifestyleScoped()
                    .Named($"{nameof(Lannoto.Store.Foundation.Providers.Common.DedupRebuild.DedupNoRebuildProvider)}-{StorageMedium.Azure}")
                    .ExtendedProperties(Property.ForKey<StorageMedium>().Eq(StorageMedium.Azure))
                );

            // Runs after the Register call, so whatever Loader.Load does can already resolve the
            // components above.
            Loader.Load();
        }
        
        #endregion

    }

}
