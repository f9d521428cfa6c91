namespace Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces
{
    #region Namespaces

    using Lannoto.Common.Database.Contract;
    using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    ///     Defines the <see cref="IResults" />.
    /// </summary>
    public interface IResults
    {
        #region Methods

        /// <summary>
        ///     Inserts the storage entry to the database.
        /// </summary>
        /// <param name="timestamp">The timestamp when the storage entry was taken.</param>
        /// <param name="locationPath">The filesystem path of the storage location.</param>
        /// <param name="locationType">The storage location type.</param>
        /// <param name="actualSize">The actual size used on disk.</param>
        /// <param name="originalSize">The total size of the raw data.</param>
        void InsertStorageEntry(
            DateTime timestamp,
            string locationPath,
            BackupLocationTypeBrief locationType,
            long actualSize,
            long originalSize);

        /// <summary>
        /// Gets the storage location Id for a mathcing location path and location type.
        /// </summary>
        /// <param name="locationPath"></param>
        /// <param name="locationType"></param>
        /// <returns></returns>
        Guid GetStorageLocationId(
            string locationPath,
            BackupLocationTypeBrief locationType);

        /// <summary>
        ///     Gets the latest storage entry details for local and offsite storage.
        /// </summary>
        List<PhysicalServerStorageStatisticBrief> GetLatestStorageEntries();

        #endregion
    }
}
