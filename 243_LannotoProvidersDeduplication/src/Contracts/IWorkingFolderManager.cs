/*
 * Describes the local working folder kept for one VM. Setup takes either a repository backup
 * context or the customer, cluster and VM ids. The rest exposes folder and database paths, typed
 * save, load and delete of VM data, integrity and sync checks, and transfer of the lifetime,
 * mapping and interim databases to and from the backup location.
 */
namespace Lannoto.Providers.Deduplication.Contracts {
    using System;

    public interface IWorkingFolderManager {
        void Setup(IRepositoryBackupContext repoBackupContext);
        void Setup(
            string customerId,
            string clusterId,
            string vmId);

        string CustomerFolder { get; }
        string ClusterFolder { get; }
        string VmFolder { get; }

        string LifetimeDbPath { get; }
        string IntegrityCheckFilePath { get; }

        /// <summary>
        /// Mapping and interim databases are addressed by a version timestamp, while the lifetime
        /// database has a single fixed path.
        /// </summary>
        string GetMappingDbPath(DateTime timestamp);
        string GetInterimDbPath(DateTime timestamp);

        void SaveDataToVmFolder<T> (T data, string filename);

        T LoadDataFromVmFolder<T>(string filename);

        void DeleteDataFromVmFolder(string filename);
        bool CheckWorkingFolderIntegrity();

        bool CheckInSyncWithBackupLocation();

        void StartOperation();

        Guid EndSuccessfulOperation();

        void FetchOrCreateLifetimeDatabase(bool updateLifetime = false);

        void PutLifetimeDatabase();


        void FetchMappingDatabase(DateTime version);

        void PutMappingDatabase(DateTime version);

        void PutInterimDatabase(DateTime version);
        void DeleteVmFolder();

        void SaveVmDetails(string vmName, string clusterId, string hostId, string hostName);

        void DeleteRepositoryLastSuccessfulBackupInfo();
    }
}
