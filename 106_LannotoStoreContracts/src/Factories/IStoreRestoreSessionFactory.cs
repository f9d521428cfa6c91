using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.Factories
{
    /// <summary>
    /// This interface describes a StoreRestoreSession factory
    /// </summary>
    public interface IStoreRestoreSessionFactory : IReleaseComponent<IStoreRestoreSession>
    {
        /// <summary>
        /// Creates a newly configured instance.
        /// </summary>
        /// <param name="backupLocation">The backup location to work with</param>
        /// <param name="isPrimaryBackup">If the release set is primary or secondary.</param>
        /// <param name="realmId">The realm id if the realm is in release set</param>
        IStoreRestoreSession GetStoreRestoreSession(BackupLocation backupLocation, bool isPrimaryBackup, System.Guid realmId);

        /// <summary>
        /// Creates a newly unconfigured instance
        /// </summary>
        /// <param name="realmFolder">Full realm path</param>
        IStoreRestoreSession GetUnconfiguredStoreRestoreSession(string realmFolder);
    }
}
