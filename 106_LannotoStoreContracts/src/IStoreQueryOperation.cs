using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Encryption;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Interface for query operations that is not tied to a specific entity or realm
    /// </summary>
    public interface IStoreQueryOperation
    {
        /// <summary>
        /// Returns the ID of the realm
        /// </summary>
        Guid RealmId { get; }

        /// <summary>
        /// Returns a list with all the entities present in the realm (any version)
        /// </summary>
        IEnumerable<EntityIdentifier> GetAllEntitesWithinRealm();
        /// <summary>
        /// Checks if the given entity exists
        /// </summary>
        bool EntityExists(EntityIdentifier entity);
        /// <summary>
        /// Provides a list of cfgIds known at entity-version level
        /// </summary>
        IEnumerable<string> GetAllCfgIdsForEntityVersion(EntityIdentifier entity, DateTime version);

        /// <summary>
        /// Download the given custom file from an entity of the given backup version
        /// </summary>
        /// <param name="customFile">CustomFileDescriptor to be downloaded</param>
        byte[] DownloadEntityCustomFileFromBackupLocation(EntityIdentifier entity, CustomFileDescriptor customFile, CancellationToken cancellationToken);
        
        /// <summary>
        /// Upload the given custom file to an entity of the given backup version
        /// </summary>
        /// <param name="customFile">CustomFileDescriptor to be uploaded</param>
        void SaveEntityCustomFileToBackupLocation(EntityIdentifier entity, CustomFileDescriptor customFile, CancellationToken cancellationToken);
        
        /// <summary>
        /// Check if the given custom file of the given version of an entity exists
        /// </summary>
        /// <param name="customFile">CustomFileDescriptor to be checked</param>
        bool EntityCustomFileExists(EntityIdentifier entity, CustomFileDescriptor customFile);
        /// <summary>
        /// Download the given config file from an entity of the given backup version
        /// </summary>
        void DownloadConfigFileFromBackupLocation(EntityIdentifier entity, Stream destinationStream, DateTime version, string cfgId, CancellationToken cancellationToken, EncryptionKey encryptionKey = null);
        
        /// <summary>
        /// Get the last successful backup's information for the given entity
        /// </summary>
        LastSuccessfulBackupInfo GetLastSuccessfulBackupInfo(EntityIdentifier entity, CancellationToken cancellationToken);
        /// <summary>
        /// Download the mapping file of the given backup version of the given entity (optionally with or without history merging)
        /// </summary>
        void DownloadMappingFileForVersion(EntityIdentifier entity, DateTime version, Stream destination, bool fullyMergeMapping, CancellationToken cancellationToken);
        /// <summary>
        /// Upload the given misc file to an entity of the given backup version
        /// </summary>
        /// <param name="customFile">CustomFileDescriptor to be uploaded</param>
        void SaveMiscFileToBackupLocation(EntityIdentifier entity, CustomFileDescriptor customFile, CancellationToken cancellationToken);
    }
}
