/*
 * Declares the local working folder of an entity on top of IRealmPathProvider: paths for mapping,
 * interim and lifespan databases, typed saving, loading and deleting of entity-folder files, and
 * transfers of those databases and files to and from the backup location.
 * EndWorkingFolderSuccessfulOperation takes the version and a milestone flag and returns a Guid.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface ILocalFolderManager : IRealmPathProvider
    {
        /// <summary>
        /// Mapping and interim database paths are keyed by a backup timestamp, while the lifespan
        /// database path takes none.
        /// </summary>
        string GetMappingDbPath(DateTime timestamp);

        string GetInterimDbPath(DateTime timestamp);

        string GetLifespanDBPath();

        void SaveDataToEntityFolder<T>(T data, string filename);

        T LoadDataFromEntityFolder<T>(string filename);

        void DeleteDataFromEntityFolder(string filename);

        bool CheckWorkingFolderIntegrity();

        bool CheckInSyncWithBackupLocation();

        void StartWorkingFolderOperation();

        Guid EndWorkingFolderSuccessfulOperation(DateTime version, bool isMilestone);

        /// <summary>
        /// The optional currentBackupVersion and updateLifespan come after the cancellation token,
        /// so positional callers must pass the token third.
        /// </summary>
        void FetchOrCreateLifespanDatabase(CdpBackupType cdpBackupType, DateTime? previousBackupVersion, CancellationToken cancellationToken, DateTime? currentBackupVersion = null, bool updateLifespan = false);

        void PutLifespanDatabase(CancellationToken cancellationToken);

        void PutMappingDatabase(DateTime version, CancellationToken cancellationToken);

        void PutInterimDatabase(DateTime version, CancellationToken cancellationToken);

        void UploadFileToBackupLocation(FileSite fileSite, CancellationToken cancellationToken);

        void NullifyLifespanBackupLocationChecksum();

        void DeleteEntityFolder();

        void SaveVmDetails(string vmName, string vmClusterId, string vmHostId, string vmHostName);

        /// <summary>
        /// pathProvider is optional and defaults to null.
        /// </summary>
        string FetchMappingDatabaseIfNotFound(DateTime version, CancellationToken cancellationToken,
            IRealmPathProvider pathProvider = null);

        /// <summary>
        /// Takes the version's file metadata instead of a timestamp and has no path provider
        /// parameter.
        /// </summary>
        string FetchMappingDatabase(FileMetadata versionMetadata, CancellationToken cancellationToken);

        void LogEntityFolder(string additionalLogInfo);
    }
}
