/*
 * Declares the per-realm store, which reports its RealmId and StorageMedium. It moves files
 * between a FileSite and the backup location and answers queries over milestones, interims,
 * versions, entities, configuration ids and PPFs. Transfers take a CancellationToken, and PutFile
 * and FetchFile also take an optional EncryptionKey and a flag to skip compression or
 * decompression. Instances come from IStoreFactory, which takes them back through Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface IStore
    {
        Guid RealmId { get; }
        StorageMedium StorageMedium { get; }
        FileMetadata GetLatestMilestone(EntityIdentifier entity, DateTime? version = null);
        IEnumerable<FileMetadata> GetEntityInterimsFollowingMilestone(
            EntityTimestampPayload milestonePayload,
            DateTime? mergeUptoVersion = null);
        bool FileExistsInBackupLocation(FileMetadata fileMetadata);
        bool EnsureConsolidateFile(FileMetadata fileMetadata);
        IEnumerable<int> GetAllPPFIDs();
        bool DeleteBackupVersionFiles(EntityIdentifier entity, IEnumerable<DateTime> backupVersions);
        IEnumerable<FileMetadata> GetLastVersionMappingForAllEntities();
        IEnumerable<EntityIdentifier> GetAllEntityDetails();
        IEnumerable<string> GetAllCfgIdsForEntityVersion(EntityIdentifier entity, DateTime version);
        IEnumerable<FileMetadata> GetAllVersionsForEntity(EntityIdentifier entity);
        /// <summary>
        /// With the optional arguments left out, compression stays on and no callback or encryption
        /// key is passed. actionWithinLock lets a caller run work inside the put's lock.
        /// </summary>
        byte[] PutFile(
            FileSite fileSite,
            Stream sourceStream,
            CancellationToken cancellationToken,
            bool suppressCompression = false,
            Action actionWithinLock = null,
            EncryptionKey encryptionKey = null);
        bool FetchFile(
            FileSite fileSite,
            CancellationToken cancellationToken,
            bool suppressDecompress = false,
            EncryptionKey encryptionKey = null);
        /// <summary>
        /// Unlike the overload above, writes into a Stream supplied by the caller rather than only
        /// taking a FileSite.
        /// </summary>
        bool FetchFile(
            Stream destination,
            FileSite fileSite,
            CancellationToken cancellationToken,
            bool suppressDecompress = false,
            EncryptionKey encryptionKey = null);
        /// <summary>
        /// Takes both the old and the new FileSite and a migrationLogic factory that yields a
        /// Stream. The bool reports the outcome.
        /// </summary>
        bool TryFetchOrMigrateFile(
            FileSite oldFileSite,
            FileSite newFileSite,
            Func<Stream> migrationLogic,
            CancellationToken cancellationToken);
        void TransferFilePut(FileMetadata fileInfo, string sourcePath);
        void TransferFileFetch(Stream destination, FileMetadata fileInfo, CancellationToken cancellationToken);
        void LogConfiguration();
        void LogDataFolderFileList();
        void LogEntityFolderFileList(EntityIdentifier entity);
        IEnumerable<EntityTimestampPayload> GetSortedInterimsForVersion(
            EntityIdentifier entity,
            DateTime milestoneVersion,
            DateTime? until = null);
        bool DeleteFile(FileMetadata fileInfo);
        void TryAddAppendixFile();
    }
}
