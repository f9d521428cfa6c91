/*
 * Registers the S3 implementations of the store's services in a Castle Windsor container. Most are
 * scoped, and their constructor arguments are filled in at resolution time. Each DynamicParameters
 * callback resolves the current IBasket, takes the BackupLocation or the SessionContext descriptor
 * from it, casts that to the concrete type the implementation's constructor asks for, and passes
 * it as an argument keyed by type. The callback returns a delegate that releases the basket and
 * any other resolved helpers when the component itself is released. IBlockManager,
 * IBackupLocationManager and ITestConnection get two registrations each, told apart only by the
 * BackupLocationType extended property (S3 or S3Immutable), while most other services carry
 * StorageMedium.S3. Once everything is registered, the singleton renderer lease is resolved and
 * given this assembly's renderers.
 */
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Backup;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.HealthMonitor;
using Lannoto.Store.Foundation.Contracts.RealmSelection;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Backup;
using Lannoto.Store.Foundation.Providers.Common.Blocks;
using Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Common.Info;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Common.DedupRebuild;
using Lannoto.Store.Kernel;
using Amazon.Runtime;

using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Store.Foundation.Providers.S3.IOC
{
  /// <summary>
  /// Registers the S3 provider components, keyed by StorageMedium.S3 or by BackupLocationType,
  /// so mutable and object-locked locations each resolve their own block manager, location manager
  /// and connection test.
  /// </summary>
  public class ProvidersInstaller : IWindsorInstaller
  {
    /// <summary>
    /// All registrations go into one Register call, and the renderer lease is resolved only
    /// afterwards, because that resolution needs its registration to be present already.
    /// </summary>
    public void Install( IWindsorContainer container, IConfigurationStore store )
    {
      // The S3 client is built per scope from the current backup location's endpoint and keys plus
      // the global S3 options, so two scopes with different locations get differently configured
      // clients.
      container.Register( Component
                            .For<ExtendedAmazonS3Client>()
                            .ImplementedBy<RobustAmazonS3Client>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The basket is resolved at resolution time rather
                                                  // than injected, so each client sees the basket of
                                                  // the scope it is created in; the released delegate
                                                  // below hands it back to the kernel.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  // The cast throws InvalidCastException when the
                                                  // basket holds a BackupLocation of another type. If
                                                  // the item is null, the cast yields null and the
                                                  // ServiceURL access below throws
                                                  // NullReferenceException.
                                                  S3BackupLocation backupLocation =
                                                    ( S3BackupLocation )basket.GetItem<BackupLocation>();

                                                  // Supplying the location by type satisfies a
                                                  // constructor parameter of type S3BackupLocation on
                                                  // RobustAmazonS3Client.
                                                  args[typeof( S3BackupLocation )] = backupLocation;


                                                  // Timeout, read/write timeout, retry mode and retry
                                                  // count for every client come from this resolved
                                                  // options component, which must be released with the
                                                  // client.
                                                  IS3Options s3Options = kernel.Resolve<IS3Options>();

                                                  bool isImpossibleCloud = backupLocation.ServiceURL.Contains( ".storage.impossibleapi.net" );

                                                  // Credentials are plain access key and secret pairs
                                                  // taken from the location; no session token is
                                                  // involved.
                                                  BasicAWSCredentials awsCredentials =
                                                    new BasicAWSCredentials( backupLocation.AccessKey, backupLocation.Secret );

                                                  // ForcePathStyle set to false makes the AWS SDK use
                                                  // virtual-hosted-style addressing, with the bucket
                                                  // in the host name, against the location's
                                                  // ServiceURL.
                                                  ExtendedAmazonS3Config extendedAmazonS3Config =
                                                    new ExtendedAmazonS3Config( isImpossibleCloud )
                                                    {
                                                      ServiceURL = backupLocation.ServiceURL,
                                                      ForcePathStyle = false,
                                                      Timeout = s3Options.Timeout,
                                                      ReadWriteTimeout = s3Options.ReadWriteTimeout,
                                                      RetryMode = s3Options.RetryMode,
                                                      MaxErrorRetry = s3Options.MaxErrorRetry
                                                    };

                                                  // Both arguments are keyed by the declared parameter
                                                  // types the client's constructor asks for
                                                  // (AWSCredentials, ExtendedAmazonS3Config), not by
                                                  // their runtime types.
                                                  args[typeof( AWSCredentials )] = awsCredentials;
                                                  args[typeof( ExtendedAmazonS3Config )] = extendedAmazonS3Config;

                                                  // Windsor calls this delegate when the client is
                                                  // released, so the options and basket resolved above
                                                  // live exactly as long as the client.
                                                  return k =>
                                                         {
                                                           k.ReleaseComponent( s3Options );
                                                           k.ReleaseComponent( basket );
                                                         };
                                                } ),
                          Component
                            .For<IBackupLocationApi>()
                            .ImplementedBy<S3Api>()
                            .DependsOn( Dependency.OnComponent( "defaultSignatureProvider",
                                                                "DefaultObjectSignatureProvider" ) )
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The S3 API receives the same S3BackupLocation cast
                                                  // as the client above, with the same
                                                  // InvalidCastException when the basket holds a
                                                  // different location type.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( S3BackupLocation )] = ( S3BackupLocation )basket
                                                    .GetItem<BackupLocation>();

                                                  // Only the basket was resolved here, so only the
                                                  // basket needs releasing.
                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties( Property.ForKey<StorageMedium>()
                                                         .Eq( StorageMedium.S3 ) ),
                          Component
                            .For<IRealmPathProvider, IPPFPathProvider>()
                            .ImplementedBy<CloudRealmPathProvider>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The path provider is registered for both
                                                  // IRealmPathProvider and IPPFPathProvider, so within
                                                  // a scope both services share one
                                                  // CloudRealmPathProvider instance.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  RealmSessionOperationDescriptor sessionDescriptor =
                                                    ( RealmSessionOperationDescriptor )basket.GetItem<SessionContext>()
                                                      .SessionDescriptor;

                                                  // The cast requires the session's descriptor to be a
                                                  // RealmSessionOperationDescriptor; any other
                                                  // descriptor type throws InvalidCastException at
                                                  // resolution.
                                                  args[typeof( RealmSessionOperationDescriptor )] = sessionDescriptor;
                                                  // The filename provider is a shared static instance,
                                                  // so it is not resolved from the kernel and is not
                                                  // released.
                                                  args[typeof( IFilenameProvider )] =
                                                    BackupLocationFilenameProvider.Instance;

                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties( Property.ForKey<StorageMedium>()
                                                         .Eq( StorageMedium.S3 ) ),
                          Component
                            .For<IBlockManager>()
                            .ImplementedBy<MutableCloudBlockManager>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The mutable and immutable block managers receive
                                                  // identical arguments. Only the BackupLocationType
                                                  // property on each registration decides which one a
                                                  // lookup matches.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( LocationOperationDescriptor )] =
                                                    ( LocationOperationDescriptor )basket
                                                      .GetItem<SessionContext>().SessionDescriptor;

                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties( Property.ForKey<BackupLocationType>()
                                                         .Eq( BackupLocationType.S3 ) ),
                          Component
                            .For<IBlockManager>()
                            .ImplementedBy<ImmutableCloudBlockManager>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // Same descriptor cast as for the mutable block
                                                  // manager; this registration is marked with
                                                  // BackupLocationType.S3Immutable instead of S3.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( LocationOperationDescriptor )] =
                                                    ( LocationOperationDescriptor )basket
                                                      .GetItem<SessionContext>().SessionDescriptor;

                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties(
                              Property.ForKey<BackupLocationType>()
                                      .Eq( BackupLocationType.S3Immutable ) ),
                          Component
                            .For<IBackupLocationManager>()
                            .ImplementedBy<MutableCloudBackupLocationManager>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // Location managers take the session descriptor as a
                                                  // LocationOperationDescriptor, a looser cast than
                                                  // the realm descriptor used by the store and path
                                                  // provider.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( LocationOperationDescriptor )] =
                                                    ( LocationOperationDescriptor )basket
                                                      .GetItem<SessionContext>().SessionDescriptor;

                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties( Property.ForKey<BackupLocationType>()
                                                         .Eq( BackupLocationType.S3 ) ),
                          Component
                            .For<IBackupLocationManager>()
                            .ImplementedBy<S3ImmutableBackupLocationManager>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The immutable location manager mirrors the mutable
                                                  // one; its extended property value S3Immutable is
                                                  // its only difference in registration.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( LocationOperationDescriptor )] =
                                                    ( LocationOperationDescriptor )basket
                                                      .GetItem<SessionContext>().SessionDescriptor;

                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties(
                              Property.ForKey<BackupLocationType>()
                                      .Eq( BackupLocationType.S3Immutable ) ),
                          Component
                            .For<IStore>()
                            .ImplementedBy<S3Store>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The store reads the descriptor through the
                                                  // SessionContext it fetched and casts it to
                                                  // RealmSessionOperationDescriptor, so it works only
                                                  // in realm sessions.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  SessionContext sessionContext = basket.GetItem<SessionContext>();
                                                  args[typeof( RealmSessionOperationDescriptor )] =
                                                    ( RealmSessionOperationDescriptor )sessionContext
                                                      .SessionDescriptor;

                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties(
                              Property.ForKey<StorageMedium>()
                                      .Eq( StorageMedium.S3 ) ),
                          Component
                            .For<IDataVerificationManager>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // Data verification is built by one class for both
                                                  // mutability kinds; the mutability argument below
                                                  // selects the behaviour at construction.
                                                  IBasket basket = kernel.Resolve<IBasket>();

                                                  RealmSessionOperationDescriptor operationManager =
                                                    ( RealmSessionOperationDescriptor )basket.GetItem<SessionContext>()
                                                      .SessionDescriptor;

                                                  // Mutability is derived from the type of the
                                                  // location the session targets, so an S3Immutable
                                                  // location and an S3 location each pass their own
                                                  // value from GetMutability.
                                                  args[typeof( BackupLocationMutability )] =
                                                    operationManager.Location.BackupLocationType.GetMutability();
                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ImplementedBy<CloudDataVerificationManager>()
                            .ExtendedProperties(
                              Property.ForKey<StorageMedium>()
                                      .Eq( StorageMedium.S3 ) ),
                          Component
                            .For<IHealthMonitor>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The health monitor reuses
                                                  // CloudDataVerificationManager with the same
                                                  // mutability argument as data verification, but it
                                                  // is a separate registration with its own name and
                                                  // folder dependency.
                                                  IBasket basket = kernel.Resolve<IBasket>();

                                                  RealmSessionOperationDescriptor operationManager =
                                                    ( RealmSessionOperationDescriptor )basket.GetItem<SessionContext>()
                                                      .SessionDescriptor;

                                                  // The name set below formats the enum member, so
                                                  // this registration is named "HealthMonitor-S3" and
                                                  // can be looked up by that string.
                                                  args[typeof( BackupLocationMutability )] =
                                                    operationManager.Location.BackupLocationType.GetMutability();
                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ImplementedBy<CloudDataVerificationManager>()
                            .ExtendedProperties(
                              Property.ForKey<StorageMedium>()
                                      .Eq( StorageMedium.S3 ) )
                            .DependsOn( Dependency.OnComponent( typeof( ILocalFolderProvider ),
                                                                "HealthMonitorLocalFolder" ) )
                            .Named( string.Format( "HealthMonitor-{0}", StorageMedium.S3 ) ),
                          Component
                            .For<ITestConnection>()
                            .ImplementedBy<S3TestConnection>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // The mutable connection test gets the raw
                                                  // BackupLocation without the S3 cast, plus a path
                                                  // provider built for this session.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( BackupLocation )] = basket.GetItem<BackupLocation>();
                                                  // A new TestConnectionPathProvider is created on
                                                  // every resolution, outside the container, so
                                                  // nothing for it is released. The descriptor cast
                                                  // throws when the session is not location-based.
                                                  args[typeof( TestConnectionPathProvider )] = new TestConnectionPathProvider( ( LocationOperationDescriptor )basket.GetItem<SessionContext>().SessionDescriptor );
                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties(
                              Property.ForKey<BackupLocationType>()
                                      .Eq( BackupLocationType.S3 ) ),
                          Component
                            .For<ITestConnection>()
                            .ImplementedBy<S3ImmutableTestConnection>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // Unlike the mutable test, the immutable connection
                                                  // test receives only the backup location and no path
                                                  // provider.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( BackupLocation )] = basket.GetItem<BackupLocation>();
                                                  return k => k.ReleaseComponent( basket );
                                                } )
                            .ExtendedProperties(
                              Property.ForKey<BackupLocationType>()
                                      .Eq( BackupLocationType.S3Immutable ) ),
                          Component
                            .For<IBackupLocationInfo>()
                            .ImplementedBy<S3BackupLocationInfo>()
                            .LifestyleScoped()
                            .DynamicParameters( ( kernel, args ) =>
                                                {
                                                  // Location info carries no StorageMedium property,
                                                  // unlike most registrations here, and it needs only
                                                  // the basket's BackupLocation.
                                                  IBasket basket = kernel.Resolve<IBasket>();
                                                  args[typeof( BackupLocation )] = basket.GetItem<BackupLocation>();
                                                  return k => k.ReleaseComponent( basket );
                                                } ),
                          Component.For<ILease<IRendererContainer>>()
                                   .Instance( FactoryManager.Instance.RendererContainerFactory.Create() )
                                   .LifestyleSingleton(),
                          Component
                            .For<IRootInfoProvider>()
                            .ImplementedBy<CloudRootInfoProvider>()
                            .LifestyleScoped()
                            .ExtendedProperties( Property.ForKey<StorageMedium>()
                                                         .Eq( StorageMedium.S3 ) ),
                          Component
                            .For<IRealmLimitsProvider>()
                            .ImplementedBy<CloudRealmLimitsProvider>()
                            .LifestyleScoped()
                            .ExtendedProperties( Property.ForKey<StorageMedium>()
                                                         .Eq( StorageMedium.S3 ) ),
                          Component
                            .For<IFailedBackupRecoveryManager>()
                            .ImplementedBy<SimpleFailedBackupRecoveryManager>()
                            .LifestyleScoped()
                            .DynamicParameters( ( k, a ) =>
                                                {
                                                  // The session and the backup it recovers, as the folder location's
                                                  // manager takes them.
                                                  IBasket basket = k.Resolve<IBasket>();
                                                  // The session context is passed both whole and as
                                                  // its descriptor, and the descriptor is cast to
                                                  // EntitySessionOperationDescriptor, so recovery
                                                  // resolves only in entity sessions.
                                                  SessionContext sessionContext = basket.GetItem<SessionContext>();
                                                  a[typeof( SessionContext )] = sessionContext;
                                                  a[typeof( EntitySessionOperationDescriptor )] =
                                                    ( EntitySessionOperationDescriptor )sessionContext.SessionDescriptor;
                                                  // The backup being recovered is taken from the
                                                  // basket as its own item, separate from the session
                                                  // descriptor.
                                                  a[typeof( BackupOperationDescriptor )] = basket.GetItem<BackupOperationDescriptor>();
                                                  // No type of this generation holds the stream mutation the older code scoped into
                                                  // the basket (a write-once basket here), and the location managers take none, so
                                                  // the manager is resolved without it.
                                                  IBackupLocationManager viaManager =
                                                    k.Resolve<IBackupLocationManager>();
                                                  // The location manager resolved above stays alive
                                                  // until the recovery manager is released, and it is
                                                  // released before the basket it was resolved
                                                  // against.
                                                  return ki =>
                                                         {
                                                           ki.ReleaseComponent( viaManager ); // when using a non-immutable manager, this delayed release is necessary to avoid disposal before the recovery took place
                                                           ki.ReleaseComponent( basket );
                                                         };
                                                } )
                            .ExtendedProperties( Property.ForKey<StorageMedium>()
                                                         .Eq( StorageMedium.S3 ) ),
                          Component
                            .For<IDedupRebuildProvider>()
                            .ImplementedBy<DedupNoRebuildProvider>()
                            .LifestyleScoped()
                            .ExtendedProperties( Property.ForKey<StorageMedium>()
                                                         .Eq( StorageMedium.S3 ) ) );

      // The lease registered above is a singleton created when Install runs, so this call
      // registers this assembly's renderers once for the whole container.
      container.Resolve<ILease<IRendererContainer>>().Instance.AddRenderersForAssembly( GetType().Assembly );
    }
  }
}
