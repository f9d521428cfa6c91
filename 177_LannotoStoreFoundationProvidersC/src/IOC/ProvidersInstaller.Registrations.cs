using Castle.MicroKernel;
using Castle.MicroKernel.Handlers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.Backup;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.DeleteEntity;
using Lannoto.Store.Foundation.Contracts.HealthMonitor;
using Lannoto.Store.Foundation.Contracts.Integrity;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.Contracts.LifespanRecovery;
using Lannoto.Store.Foundation.Contracts.RealmSelection;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Foundation.Providers.Common.Backup;
using Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Common.BRR;
using Lannoto.Store.Foundation.Providers.Common.DedupRebuild;
using Lannoto.Store.Foundation.Providers.Common.DeleteEntity;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Foundation.Providers.Common.FileCleanup;
using Lannoto.Store.Foundation.Providers.Common.Info;
using Lannoto.Store.Foundation.Providers.Common.Integrity;
using Lannoto.Store.Foundation.Providers.Common.IO;
using Lannoto.Store.Foundation.Providers.Common.LifespanRecovery;
using Lannoto.Store.Foundation.Providers.Common.Locking;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Common.PPF;
using Lannoto.Store.Foundation.Providers.Common.Retention;
using Lannoto.Store.Foundation.Providers.Common.Retention.ObjectLifetime;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.IOC;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.IOC
{
    public partial class ProvidersInstaller
    {
        /// <summary>
        /// Registers the storage-independent providers of this assembly, most of which are
        /// internal and so can only be registered here. Storage-specific parts register the
        /// stores, block managers and backup location managers.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<TimestampedFileManager>().LifestyleScoped(),
                // One lock provider per scope, named as FolderBlockManager asks for it. A
                // disconnected session has no locking service, so it gets the dummy provider.
                Component.For<ILockProvider>().Named("LockProvider").LifestyleScoped()
                    .UsingFactoryMethod(kernel =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        try
                        {
                            var descriptor = basket.GetItem<SessionContext>().SessionDescriptor;
                            if (descriptor.DisconnectedOperation)
                            {
                                return (ILockProvider)new DummyLockProvider();
                            }
                            var lockProvider = new LockProvider(kernel.Resolve<ILockingService>(),
                                descriptor.GetServiceAuthDetails(), LockingServiceHelpers.GetLockGroupId(basket));
                            lockProvider.StartTerm();
                            return lockProvider;
                        }
                        finally
                        {
                            kernel.ReleaseComponent(basket);
                        }
                    }),
                Component.For<BaseRootPathProvider>().LifestyleScoped(),
                Component.For<DynamicAbortableSessionContext>().LifestyleScoped(),
                Component.For<PPFStatisticsManager>().LifestyleScoped(),
                Component.For<IBackupLocationIntegrityManager>().ImplementedBy<BackupLocationIntegrityManager>().LifestyleScoped(),
                Component.For<ILifespanManager>().ImplementedBy<LifespanManager>().LifestyleScoped(),
                Component.For<ILinkSoloManager>().ImplementedBy<LinkSoloManager>().LifestyleScoped()
                    .DynamicParameters(AddSessionContext),
                Component.For<LifespanBuilder>().LifestyleScoped().DynamicParameters(AddSessionContext),
                Component.For<ILifespanRebuildFromScratch>().ImplementedBy<LifespanRebuildFromScratch>().LifestyleScoped()
                    .DynamicParameters(AddSessionContext),
                Component.For<IBlockReferenceRecovery>().ImplementedBy<BlockReferenceRecovery>().LifestyleScoped()
                    .DynamicParameters(AddSessionContext),
                Component.For<RealmRebuildLogicProvider>().LifestyleScoped().DynamicParameters(AddSessionContext),
                Component.For<IRealmInfoProvider>().ImplementedBy<RealmInfoProvider>().LifestyleScoped()
                    .DynamicParameters((kernel, args) =>
                    {
                        var basket = kernel.Resolve<IBasket>();
                        args[typeof(RealmSessionOperationDescriptor)] = (RealmSessionOperationDescriptor)basket.GetItem<SessionContext>().SessionDescriptor;
                        return k => k.ReleaseComponent(basket);
                    }),
                Component.For<ISmartStreamFactory>().ImplementedBy<SmartStreamFactory>().LifestyleScoped(),
                Component.For<IDeleteEntityProvider>().ImplementedBy<DeleteEntityProvider>().LifestyleScoped()
                    .DynamicParameters(AddSessionContext),
                Component.For<IRealmCleanupProvider>().ImplementedBy<RealmCleanupProvider>().LifestyleScoped(),
                Component.For<IInstallationManager>().ImplementedBy<InstallationManager>().LifestyleScoped(),
                Component.For<IBackupHistoryProvider>().ImplementedBy<NaiveBackupHistoryProvider>().LifestyleScoped(),
                Component.For<IObjectLifetimeProvider>().ImplementedBy<DefaultObjectLifetimeProvider>().LifestyleScoped(),
                Component.For<IObjectRetentionPolicy>().ImplementedBy<MutableObjectRetentionPolicy>().LifestyleScoped(),
                Component.For<IObjectSignatureProvider>().ImplementedBy<DefaultObjectSignatureProvider>().LifestyleScoped()
                    .Named("DefaultObjectSignatureProvider"));

            // Each storage medium (folder, Azure, S3) registers its own implementation of these,
            // told apart by StorageMedium or BackupLocationType; the session's backup location
            // picks one.
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IBackupLocationManager>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IBlockManager>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IStore>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IRealmPathProvider>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IPPFPathProvider>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IRootInfoProvider>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IRealmLimitsProvider>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IDataVerificationManager>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IFailedBackupRecoveryManager>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IDedupRebuildProvider>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<ITestConnection>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IBackupLocationApi>(container));
            container.Kernel.AddHandlerSelector(new StorageHandlerSelector<IHealthMonitor>(container));
        }

        /// <summary>
        /// Hands the component the session context of the scope it is resolved in.
        /// </summary>
        private static ComponentReleasingDelegate AddSessionContext(IKernel kernel, Arguments args)
        {
            var basket = kernel.Resolve<IBasket>();
            args[typeof(SessionContext)] = basket.GetItem<SessionContext>();
            return k => k.ReleaseComponent(basket);
        }
    }
}
