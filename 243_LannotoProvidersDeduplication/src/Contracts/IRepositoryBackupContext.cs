/*
 * Defines the lockable, disposable context a backup uses to work with one repository. It covers
 * writing and checking blocks, and choosing and flushing the raw data file. It also covers
 * fetching, putting and merging the free space, mapping, interim and lifetime databases, and
 * locking the tracking file. Sanity and paranoid checks of stored blocks, and storing, fetching or
 * deleting the last successful backup info, are part of it too. The caller supplies local paths,
 * sometimes as delegates that turn a version timestamp into a file path.
 */
using Lannoto.Providers.Deduplication.Stores.RecordBased;
using Lannoto.Providers.Deduplication.Providers;
namespace Lannoto.Providers.Deduplication.Contracts {
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Lannoto.Base;
    using Lannoto.Base.Streams;

    using Lannoto.Contracts.Data;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;

    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.OffsiteServer.Data;

    using Lannoto.Providers.Deduplication.Data;

    using Stores.Databases;
    using Utils;
    using Contracts.Retention.Data;

    
public interface IRepositoryBackupContext : ILocked, IDisposable {
        BackupDescriptor BackupDescriptor { get; }
        IConfigurationProvider ConfigurationProvider { get; }
        RealmPathProvider SelectedRealmPathProvider { get; }
        string TempFolder { get; }
        string FreeSpaceFilePath { get; }

        bool WriteBlock(BlockSource block);
        void CheckBlock(BlockShared block);
        void SelectRawDataFile(bool firstBackup, long estimatedSizeRequired);
        void FlushRawDataFile();

        void FetchFreeSpaceDatabase();

        void PutFreeSpaceDatabase(long fileSize, long dataInUse);

        MappingType FetchMappingDatabase(DateTime version, string destPath = null);

        void UpdateMappingFromLifetime(string workingMappingPath);

        void PutMappingDatabase(Stream source);


        /// <summary>
        /// Takes delegates that turn a version timestamp into the path of that version's mapping or
        /// interim database, and returns a path string; mergeUptoVersion is optional.
        /// </summary>
        string MergeFollowingInterimsIntoMapping(string mappingDbPath,
             Func<DateTime, string> getPathForMapping,
             Func<DateTime, string> getPathForInterim, DateTime? mergeUptoVersion = null);

        void PutInterimDatabase(Stream source);

        void FetchTrackedLifetimeDatabase(Stream outStream);

        void PutLifetimeDatabase(Stream source);

        void FetchOrCreateLifetimeDatabase(string lifetimeDbPath);

        /// <summary>
        /// Uses the same timestamp-to-path delegate as the mapping merge, but returns a bool
        /// instead of a path.
        /// </summary>
        bool MergeFollowingInterimsIntoLifetime(string lifetimeDbPath, Func<DateTime, string> getPathForInterim);

        FileLocker CreateFileLocker(string filePath);

        Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile.Locker LockAndOpenTrackingFile(FileMode fileMode, FileAccess fileAccess);

        /// <summary>
        /// Returns the file size and data in use through out parameters alongside its bool result;
        /// these are the same two values PutFreeSpaceDatabase takes.
        /// </summary>
        bool StopFreeSpaceDbManager(out long fileSize, out long dataInUse);

        void GetFreeSpaceMetaData(out long fileSize, out long dataInUse);

        void SetBlockRdfOffset(BlockSource block);

        /// <summary>
        /// Returns CorruptedBlockDetail entries, each pairing a shared block with an exception. The
        /// abort check and progress callback come from the caller, along with the paranoid flag and
        /// the total block count.
        /// </summary>
        IList<CorruptedBlockDetail> PerformSanityAndParanoid(
            IEnumerable<BlockDedup> blocks,
            IDedupService dedupSvc,
            Func<bool> abortCheck,
            Action<SecondaryProgressEventArgs> raiseProgressEvent,
            bool paranoid,
            long totalSanityCheckBlocks);

        LastSuccessfulBackupInfo FetchLastSuccessfulBackupInfo();

        void PutLastSuccessfulBackupInfo(LastSuccessfulBackupInfo lastSuccessfulBackupInfo);

        void DeleteLastSuccessfulBackupInfo();

        void ArchiveAndUntrackFiles(IList<Record> records);

        void DeleteVmFolder();

        DateTime GetLatestMilestoneVersion(string customerId, string clusterId, string vmId, DateTime version);
    }


}
