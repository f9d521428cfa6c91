/*
 * Declares the storage history operations: record a size entry for a location, look up a
 * location's identifier, and fetch the most recent entries.
 */
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces
{
    public interface IResults
    {
        void InsertStorageEntry(DateTime timestamp, string locationPath, BackupLocationTypeBrief locationType, long actualSize, long originalSize);
        Guid GetStorageLocationId(string locationPath, BackupLocationTypeBrief locationType);
        List<EndpointStorageStatisticBrief> GetLatestStorageEntries();
    }
}
