/*
 * Selects handlers of TService by the backup location in the basket. It checks each of storage
 * medium, location type and mutability that the handler was registered with, and every one given
 * must match the location.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Castle.MicroKernel;
using Castle.Windsor;
namespace Lannoto.Store.Kernel.IOC
{
    public class StorageHandlerSelector<TService> : ContextHandlerSelector<TService, IBasket>
    {
        public StorageHandlerSelector(IWindsorContainer container) : base(container)
        {
        }

        protected override bool Predicate(IBasket basket, Arguments properties)
        {
            var backupLocationType = (BackupLocationType?)properties[typeof(BackupLocationType)];
            var storageMedium = (StorageMedium?)properties[typeof(StorageMedium)];
            var mutability = (BackupLocationMutability?)properties[typeof(BackupLocationMutability)];
            // The location is read from the basket at most once, and only when some property is
            // set.
            BackupLocation backupLocation = null;
            if (storageMedium != null)
            {
                backupLocation = basket.GetItem<BackupLocation>();
                if (storageMedium != backupLocation.BackupLocationType.GetStorageMedium())
                    return false;
            }
            if (backupLocationType != null)
            {
                backupLocation = backupLocation ?? basket.GetItem<BackupLocation>();
                if (backupLocationType != backupLocation.BackupLocationType)
                    return false;
            }
            if (mutability != null)
            {
                backupLocation = backupLocation ?? basket.GetItem<BackupLocation>();
                if (mutability != backupLocation.BackupLocationType.GetMutability())
                    return false;
            }
            // A handler with none of the three properties never matches, as the location stays
            // null. For example, a handler registered only with a medium equal to the location's
            // medium matches whatever the location type.
            return backupLocation != null;
        }
    }
}
