/*
 * Declares one factory for three providers that each take a backup location and target type: realm
 * selection, start-from-scratch checking and realm enumeration. It inherits a separate
 * IReleaseComponent for each provider type, so one implementation must be able to release all
 * three kinds.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.Factories
{
    public interface IRootLocationProviderFactory : IReleaseComponent<IRealmSelectionProvider>,
                                                    IReleaseComponent<IStoreStartFromScratchProvider>,
                                                    IReleaseComponent<IRealmEnumeratorProvider>
    {
        IRealmSelectionProvider GetRealmSelectionProvider(BackupLocation backupLocation,
                                                          BackupTargetTypes backupTargetType);

        IStoreStartFromScratchProvider GetStoreStartFromScratchProvider(BackupLocation backupLocation,
                                                                        BackupTargetTypes backupTargetType);

        IRealmEnumeratorProvider GetRealmEnumeratorProvider(BackupLocation backupLocation,
                                                            BackupTargetTypes backupTargetType);
    }
}
