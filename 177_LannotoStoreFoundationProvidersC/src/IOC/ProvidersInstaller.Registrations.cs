using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Contracts.DeleteEntity;
using Lannoto.Store.Foundation.Contracts.Integrity;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Foundation.Providers.Common.Backup;
using Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Common.DeleteEntity;
using Lannoto.Store.Foundation.Providers.Common.Integrity;
using Lannoto.Store.Foundation.Providers.Common.IO;
using Lannoto.Store.Foundation.Providers.Common.Locking;
using Lannoto.Store.Foundation.Providers.Common.Retention;
using Lannoto.Store.Foundation.Providers.Common.Retention.ObjectLifetime;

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
                Component.For<ILockProvider>().ImplementedBy<LockProvider>().LifestyleScoped(),
                Component.For<ISmartStreamFactory>().ImplementedBy<SmartStreamFactory>().LifestyleScoped(),
                Component.For<IDeleteEntityProvider>().ImplementedBy<DeleteEntityProvider>().LifestyleScoped(),
                Component.For<IInstallationManager>().ImplementedBy<InstallationManager>().LifestyleScoped(),
                Component.For<IBackupHistoryProvider>().ImplementedBy<NaiveBackupHistoryProvider>().LifestyleScoped(),
                Component.For<IObjectLifetimeProvider>().ImplementedBy<DefaultObjectLifetimeProvider>().LifestyleScoped(),
                Component.For<IObjectRetentionPolicy>().ImplementedBy<MutableObjectRetentionPolicy>().LifestyleScoped(),
                Component.For<IObjectSignatureProvider>().ImplementedBy<DefaultObjectSignatureProvider>().LifestyleScoped());
        }
    }
}
